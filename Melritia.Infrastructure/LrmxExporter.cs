/*
 * Writes one cadre, with their resume entries and family members, as a Person XML document for the
 * registration-form software. BuildXml adds elements in a fixed order to one StringBuilder through
 * two local helpers. Each helper trims and escapes its value, and date fields are first normalised
 * to yyyyMM by Date6ToLrmx. BuildBytes wraps that text as UTF-8 bytes with a byte-order mark.
 * LoadPhoto is separate and gives the photo bytes that BuildXml embeds as base64.
 */
using System.Text;
using System.Text.RegularExpressions;

// 实体在 Domain.Entities；类型名仍是 Cadre / CadreResume / CadreFamily，这里只是显式引用。
using Cadre = Melritia.Domain.Entities.Cadre;
using CadreFamily = Melritia.Domain.Entities.CadreFamily;
using CadreResume = Melritia.Domain.Entities.CadreResume;

namespace Melritia.Infrastructure;

/// <summary>
/// 导出领导干部选拔任用软件的推荐人员登记表 XML。
/// </summary>
public static class LrmxExporter
{
    /// <summary>默认保留格式，仅用于老调用方；有推荐人员登记表表头时应传入实际版本号。</summary>
    public const string DefaultVersion = "3.2.1.16";

    /// <summary>读取干部正式照片字节（相对 AppData 根目录的相对路径）。</summary>
    public static byte[]? LoadPhoto(string appDataRoot, string? photoPath)
    {
        // Returns null for a blank path, a missing file or any I/O error, so a bad photo path only
        // leaves the photo element empty.
        if (string.IsNullOrWhiteSpace(photoPath)) return null;
        try
        {
            var full = Path.Combine(appDataRoot, photoPath.Replace('/', Path.DirectorySeparatorChar));
            return File.Exists(full) ? File.ReadAllBytes(full) : null;
        }
        catch { return null; }
    }

    /// <summary>生成推荐人员登记表 XML 文本（UTF-8）。</summary>
    /// <param name="reportDept">推荐人员登记表表头「提名单位」；未给出时为空。</param>
    /// <param name="filler">填报人。</param>
    public static string BuildXml(Cadre c, IEnumerable<CadreResume> resumes, IEnumerable<CadreFamily> families, byte[]? photo,
        string? reportDept = null, string? filler = null, string? version = null)
    {
        // Elements are written in the order the calls appear. Moving a call moves its element in
        // the output. Null fields become empty elements and are never omitted.
        var sb = new StringBuilder(16 * 1024);
        sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n");
        sb.Append("<Person>\r\n");
        Tag("XingMing", c.Name);
        Tag("XingBie", c.Sex);
        Tag("ChuShengNianYue", c.Birth, date6: true);
        Tag("MinZu", c.Nation);
        Tag("JiGuan", c.NativePlace);
        Tag("ChuShengDi", c.BirthPlace);
        Tag("RuDangShiJian", c.PartyDate, date6: true);
        Tag("CanJiaGongZuoShiJian", c.WorkDate, date6: true);
        Tag("JianKangZhuangKuang", c.Health);
        Tag("ZhuanYeJiShuZhiWu", c.TechPost);
        Tag("ShuXiZhuanYeYouHeZhuanChang", c.Expertise);
        Tag("QuanRiZhiJiaoYu_XueLi", c.EduFullLevel);
        Tag("QuanRiZhiJiaoYu_XueWei", c.EduFullDegree);
        Tag("QuanRiZhiJiaoYu_XueLi_BiYeYuanXiaoXi", c.EduFullSchool);
        Tag("QuanRiZhiJiaoYu_XueWei_BiYeYuanXiaoXi", c.EduFullMajor);
        Tag("ZaiZhiJiaoYu_XueLi", c.EduInLevel);
        Tag("ZaiZhiJiaoYu_XueWei", c.EduInDegree);
        Tag("ZaiZhiJiaoYu_XueLi_BiYeYuanXiaoXi", c.EduInSchool);
        Tag("ZaiZhiJiaoYu_XueWei_BiYeYuanXiaoXi", c.EduInMajor);
        Tag("XianRenZhiWu", c.CurrentPost);
        Tag("NiRenZhiWu", c.ProposedPost);
        Tag("NiMianZhiWu", c.DismissPost);

        // 简历按 Sort 顺序拼成「时段  内容」，每条一行；全空的条目跳过。
        var resumeText = new List<string>();
        foreach (var r in resumes.OrderBy(x => x.Sort))
        {
            var p = (r.Period ?? "").Trim();
            var ct = (r.Content ?? "").Trim();
            if (p.Length == 0 && ct.Length == 0) continue;
            // An entry with only a period still gets the two-space separator, for example "1990.09
            // ". An entry with only content is written without a prefix.
            resumeText.Add(p.Length > 0 ? p + "  " + ct : ct);
        }
        Tag("JianLi", string.Join("\n", resumeText));
        Tag("JiangChengQingKuang", c.Rewards);
        Tag("NianDuKaoHeJieGuo", c.Exams);
        Tag("RenMianLiYou", c.AppointReason);

        // 家庭成员：每人一组 Item，共五项。出生日期用软件内建的 6 位格式。
        sb.Append("  <JiaTingChengYuan>\r\n");
        foreach (var f in families.OrderBy(x => x.Sort))
        {
            // A member is skipped only when both name and relation are blank. A member with just
            // one of them still gets a full five-field Item.
            if (string.IsNullOrWhiteSpace(f.Name) && string.IsNullOrWhiteSpace(f.Relation)) continue;
            sb.Append("    <Item>\r\n");
            TagF("ChengWei", f.Relation);
            TagF("XingMing", f.Name);
            TagF("ChuShengRiQi", Date6ToLrmx(f.Age));
            TagF("ZhengZhiMianMao", f.Political);
            TagF("GongZuoDanWeiJiZhiWu", f.WorkUnit);
            sb.Append("    </Item>\r\n");
        }
        sb.Append("  </JiaTingChengYuan>\r\n");

        // The time is read once, so the age-reference month and the fill month always match, even
        // at a month boundary.
        var now = DateTime.Now;
        Tag("ChengBaoDanWei", reportDept);
        Tag("JiSuanNianLingShiJian", now.ToString("yyyyMM"));
        Tag("TianBiaoShiJian", now.ToString("yyyyMM"));
        Tag("TianBiaoRen", filler);
        Tag("ShenFenZheng", c.IdCard);

        // 照片字节转 base64；无照片时为空标签。
        sb.Append("  <ZhaoPian>");
        if (photo != null && photo.Length > 0) sb.Append(Convert.ToBase64String(photo));
        sb.Append("</ZhaoPian>\r\n");

        // A blank or whitespace version falls back to DefaultVersion, not just a null one.
        Tag("Version", string.IsNullOrWhiteSpace(version) ? DefaultVersion : version);
        sb.Append("</Person>\r\n");
        return sb.ToString();

        // Every scalar element goes through Tag, so values are trimmed and escaped the same way.
        // Date fields with date6 set skip the plain trim, because Date6ToLrmx trims them itself.
        void Tag(string tag, string? val, bool date6 = false)
        {
            var x = date6 ? Date6ToLrmx(val) : (val ?? "").Trim();
            sb.Append("  <").Append(tag).Append('>');
            sb.Append(Esc(x));
            sb.Append("</").Append(tag).Append(">\r\n");
        }

        // 家庭成员项里的标签多缩进一级。
        void TagF(string tag, string? v) => sb.Append("      <").Append(tag).Append('>').Append(Esc((v ?? "").Trim())).Append("</").Append(tag).Append(">\r\n");
    }

    /// <summary>
    /// 把各种日期写法规整成软件内建的 6 位 yyyyMM。
    /// 支持 1980.6 / 1980-06 / 1980/6 / 198006 / 19800601，其余原样返回。
    /// </summary>
    static string Date6ToLrmx(string? s)
    {
        // Worked cases: "1980.6" → "198006", "1980/6" → "198006", "19800601" → "198006". "1980年6月"
        // does not match any pattern and is returned trimmed but unchanged.
        if (string.IsNullOrWhiteSpace(s)) return "";
        s = s.Trim();
        if (Regex.IsMatch(s, @"^\d{4}\.\d{1,2}$")) return s[..4] + s.Split('.')[1].PadLeft(2, '0');
        if (Regex.IsMatch(s, @"^\d{4}[/-]\d{1,2}$"))
        {
            var a = s.Split('/', '-');
            return a[0] + a[1].PadLeft(2, '0');
        }
        if (Regex.IsMatch(s, @"^\d{6}$")) return s;
        if (Regex.IsMatch(s, @"^\d{8}$")) return s[..6];
        return s;
    }

    /// <summary>
    /// The ampersand is replaced first, so the "&amp;" inside the entities added by the later
    /// replacements is not escaped a second time.
    /// </summary>
    static string Esc(string v) => string.IsNullOrEmpty(v) ? "" : v
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");

    /// <summary>返回带 UTF-8 BOM 的文件字节（软件按编码参数读取；带 BOM 兼容性最好）。</summary>
    public static byte[] BuildBytes(Cadre c, IEnumerable<CadreResume> resumes, IEnumerable<CadreFamily> families, byte[]? photo,
        string? reportDept = null, string? filler = null, string? version = null)
    {
        var xml = BuildXml(c, resumes, families, photo, reportDept, filler, version);
        // Passing true gives a three-byte preamble (EF BB BF). GetBytes never adds that itself, so
        // it is copied in front of the body by hand.
        var utf8 = new UTF8Encoding(true);
        var pre = utf8.GetPreamble();
        var body = utf8.GetBytes(xml);
        var rst = new byte[pre.Length + body.Length];
        Buffer.BlockCopy(pre, 0, rst, 0, pre.Length);
        Buffer.BlockCopy(body, 0, rst, pre.Length, body.Length);
        return rst;
    }
}
