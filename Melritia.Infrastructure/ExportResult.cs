/*
 * Holds the outcome of one package export, including file path, package number, size, per-table
 * counts and encryption flag, and renders it as a multi-line Chinese summary for the operator.
 */
namespace Melritia.Infrastructure;

public class ExportResult
{
    public string Path { get; set; } = "";
    public string PkgNo { get; set; } = "";
    public long Bytes { get; set; }
    public int Cadres { get; set; }
    public int Resumes { get; set; }
    public int Families { get; set; }
    public int Notes { get; set; }
    public int Materials { get; set; }
    public int PdfFiles { get; set; }
    public int Docs { get; set; }
    public int PadBound { get; set; }
    public bool Encrypted { get; set; }

    /// <summary>
    /// Size is shown in KB with one decimal, e.g. 2048 bytes gives 2.0, and Encrypted only switches
    /// the label text.
    /// </summary>
    public string Human()
        => $"数据包 {PkgNo} 已生成：{Bytes / 1024.0:F1} KB" + (Encrypted ? "（国密SM4加密）" : "（明文）") + "\n" +
           $"  干部 {Cadres} 人 / 简历 {Resumes} 条 / 家庭成员 {Families} 条 / 批注 {Notes} 条\n" +
           $"  材料 {Materials} 条（其中 {PdfFiles} 份带 PDF 正文） / 任免文件 {Docs} 份 / 绑定设备 {PadBound} 台\n" +
           $"  文件：{Path}";
}
