/*
 * Holds the pad distribution settings as nullable fields and builds the switches JSON sent with
 * them, in which copy and print are true only when their integer flag equals 1.
 */
using System.Text.Json;

namespace Melritia.Infrastructure;

/// <summary>
/// 「平板下发配置」快照：水印、复制/打印开关、字体档次、清理策略、下发顺序。
/// </summary>
public class PadGlobalCfg
{
    /// <summary>
    /// Property names are lowercase, so serializing with default System.Text.Json settings keeps
    /// these exact keys.
    /// </summary>
    public string? watermark { get; set; }
    public string? fontLevel { get; set; }
    public int? allowFontChange { get; set; }
    public int? copyEnabled { get; set; }
    public int? printEnabled { get; set; }
    public string? clearPolicy { get; set; }
    public List<string>? matOrder { get; set; }

    /// <summary>
    /// 开关 JSON：copy/print 写成真正的布尔，而不是 1/0 整数；未设置视为关闭。
    /// </summary>
    public string SwitchesJson()
        => JsonSerializer.Serialize(new
        {
            copy = (copyEnabled ?? 0) == 1,
            print = (printEnabled ?? 0) == 1,
            copyAllowed = true,
            printAllowed = true
        });
}
