/*
 * Turns LRMX XML into an LrmxPerson. Every child element of the Person root is read as trimmed
 * text, or null when it is empty, and date fields pass through Date6. The resume text is split
 * into period segments, family items are numbered in document order, and the base64 photo is
 * decoded. Describe renders a person as indented text lines and masks the ID card. PeriodRe is the
 * only regex shared between the splitting steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Melritia.Infrastructure;

/// <summary>
/// 解析干部信息管理系统 3.0 导出的「任免审批表」(*.lrmx = UTF-8 XML)。
///
/// 顶层是根，不是 &lt;Person&gt; 包一层。
/// </summary>
public static class LrmxImporter
{
    /// <summary>
    /// Builds one label/value line per field with the label padded to 12 characters, then the
    /// resume and family counts and one cropped line per entry.
    /// </summary>
    public static string Describe(LrmxPerson p)
    {
        var sb = new StringBuilder();
        void Line(string k, string? v) => sb.AppendLine($"  {k,-12}{v}");
        Line("姓名", p.Name);
        Line("性别", p.Sex);
        Line("出生年月", p.Birth);
        Line("民族", p.Nation);
        Line("籍贯", p.NativePlace);
        Line("出生地", p.BirthPlace);
        Line("入党时间", p.PartyDate);
        Line("参加工作", p.WorkDate);
        Line("健康状况", p.Health);
        Line("专业技术职务", p.TechPost);
        Line("熟悉专业专长", p.Expertise);
        Line("全日制", $"{p.EduFullLevel} / {p.EduFullDegree} / {p.EduFullSchool} / {p.EduFullDegreeSchool}");
        Line("在职教育", $"{p.EduInLevel} / {p.EduInDegree} / {p.EduInSchool} / {p.EduInDegreeSchool}");
        Line("现任职务", p.CurrentPost);
        Line("拟任职务", p.ProposedPost);
        Line("拟免职务", p.DismissPost);
        Line("奖惩情况", p.Rewards);
        Line("年度考核", p.Exams);
        Line("任免理由", p.AppointReason);
        Line("呈报单位", p.ReportDept);
        Line("填表人", p.Filler);
        Line("填表时间", p.FillDate);
        // Shows at most the first 6 ID characters followed by fixed asterisks; a 3-character value
        // shows all 3.
        Line("身份证", string.IsNullOrEmpty(p.IdCard) ? "(空)" : p.IdCard[..Math.Min(6, p.IdCard.Length)] + "********");
        Line("版本", p.Version);
        // Size uses integer division, so 5000 bytes prints as 4 KB.
        Line("照片", p.Photo == null ? "(无)" : $"{p.Photo.Length / 1024} KB {p.PhotoExt}");
        sb.AppendLine($"  简历 {p.Resumes.Count} 段 / 家庭主要成员 {p.Family.Count} 人");
        foreach (var r in p.Resumes)
            sb.AppendLine($"    {r.Sort}. {r.Period}  {Crop(r.Content, 40)}");
        foreach (var f in p.Family)
            sb.AppendLine($"    {f.Relation} {f.Name}（{f.Birth}）{f.Political} {Crop(f.WorkUnit, 30)}");
        return sb.ToString();
    }

    /// <summary>
    /// Cuts to n characters and appends an ellipsis. With n = 40, a 45-character string becomes 40
    /// characters plus the ellipsis.
    /// </summary>
    static string Crop(string? s, int n) => string.IsNullOrEmpty(s) ? "" : s.Length > n ? s[..n] + "…" : s;

    public static LrmxPerson ParseFile(string path) => ParseText(File.ReadAllText(path));

    /// <summary>
    /// Throws InvalidDataException when the root is not Person or the name is empty. Malformed XML
    /// throws from XDocument.Parse.
    /// </summary>
    public static LrmxPerson ParseText(string xml)
    {
        var doc = XDocument.Parse(xml);
        var root = doc.Root ?? throw new InvalidDataException("文件为空或不是有效 XML");
        // 3.0 的坑：根节点就是 Person；不要去找 Person/XingMing
        if (root.Name.LocalName != "Person")
            throw new InvalidDataException($"不是任免审批表 3.0 文件（根节点应为 Person，实际 {root.Name.LocalName}）");

        // A missing element, or one containing only whitespace, yields null rather than an empty
        // string.
        string? S(string tag) => root.Element(tag)?.Value?.Trim() is { Length: > 0 } v ? v : null;

        var p = new LrmxPerson
        {
            Name = S("XingMing"),
            Sex = S("XingBie"),
            Birth = Date6(S("ChuShengNianYue")),
            Nation = S("MinZu"),
            NativePlace = S("JiGuan"),
            BirthPlace = S("ChuShengDi"),
            PartyDate = Date6(S("RuDangShiJian")),
            WorkDate = Date6(S("CanJiaGongZuoShiJian")),
            Health = S("JianKangZhuangKuang"),
            TechPost = S("ZhuanYeJiShuZhiWu"),
            Expertise = S("ShuXiZhuanYeYouHeZhuanChang"),
            EduFullLevel = S("QuanRiZhiJiaoYu_XueLi"),
            EduFullDegree = S("QuanRiZhiJiaoYu_XueWei"),
            EduFullSchool = S("QuanRiZhiJiaoYu_XueLi_BiYeYuanXiaoXi"),
            EduFullDegreeSchool = S("QuanRiZhiJiaoYu_XueWei_BiYeYuanXiaoXi"),
            EduInLevel = S("ZaiZhiJiaoYu_XueLi"),
            EduInDegree = S("ZaiZhiJiaoYu_XueWei"),
            EduInSchool = S("ZaiZhiJiaoYu_XueLi_BiYeYuanXiaoXi"),
            EduInDegreeSchool = S("ZaiZhiJiaoYu_XueWei_BiYeYuanXiaoXi"),
            CurrentPost = S("XianRenZhiWu"),
            ProposedPost = S("NiRenZhiWu"),
            DismissPost = S("NiMianZhiWu"),
            Rewards = S("JiangChengQingKuang"),
            Exams = S("NianDuKaoHeJieGuo"),
            AppointReason = S("RenMianLiYou"),
            ReportDept = S("ChengBaoDanWei"),
            FillDate = Date6(S("TianBiaoShiJian")),
            Filler = S("TianBiaoRen"),
            IdCard = S("ShenFenZheng"),
            Version = S("Version"),
        };
        var jl = S("JianLi");
        // With no JianLi text, Resumes keeps whatever list LrmxPerson starts with.
        if (!string.IsNullOrEmpty(jl)) p.Resumes = SplitResume(jl);

        var jt = root.Element("JiaTingChengYuan");
        if (jt != null)
        {
            // Family Sort counts from 1 in the order of the Item elements.
            int i = 1;
            foreach (var it in jt.Elements("Item"))
            {
                string? G(string tag) => it.Element(tag)?.Value?.Trim() is { Length: > 0 } v ? v : null;
                p.Family.Add(new LrmxFamily
                {
                    Sort = i++,
                    Relation = G("ChengWei"),
                    Name = G("XingMing"),
                    Birth = Date6(G("ChuShengRiQi")),
                    Political = G("ZhengZhiMianMao"),
                    WorkUnit = G("GongZuoDanWeiJiZhiWu"),
                });
            }
        }

        var zp = S("ZhaoPian");
        if (!string.IsNullOrEmpty(zp))
        {
            try
            {
                // Whitespace is stripped first, because base64 in the XML may be wrapped across
                // lines.
                var bytes = Convert.FromBase64String(Regex.Replace(zp, @"\s", ""));
                // Decoded payloads of 200 bytes or fewer are ignored, and Photo stays null.
                if (bytes.Length > 200)
                {
                    p.Photo = bytes;
                    // The first bytes choose ".png" or ".jpg"; anything else gets ".bin".
                    p.PhotoExt = bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 0x50 ? ".png"
                               : bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 ? ".jpg" : ".bin";
                }
            }
            catch { /* 图片解不开不致命：姓名等文字已解出 */ }
        }

        // The name check runs after everything else is parsed, so a nameless file fails only at
        // this point.
        if (string.IsNullOrWhiteSpace(p.Name))
            throw new InvalidDataException("文件里没有姓名（XingMing），无法导入");
        return p;
    }

    /// <summary>000101 / 000000 / 空 → null；6 位或 8 位数字归一成「YYYY.MM」</summary>
    static string? Date6(string? s)
    {
        // Examples: "198507" becomes "1985.07", "19850712" becomes "1985.07", "000000" becomes
        // null, and any other text is returned trimmed and unchanged.
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        if (s == "000101" || s == "00000000" || s == "0" || s == "000000") return null;
        if (Regex.IsMatch(s, @"^\d{6}$")) return s[..4] + "." + s[4..];
        if (Regex.IsMatch(s, @"^\d{8}$")) return s[..4] + "." + s.Substring(4, 2); // 尾部日期不入库
        return s;
    }

    /// <summary>
    /// 把「简历」大段文字切成 [时间]+内容 的多段结构。
    ///
    /// 坑：简历正文里可能夹着「其间……」或括号里的时间区间，它们不是新的一段。
    /// 所以：区间前 12 字之内出现「其间」，或紧跟在左括号之后的，都丢掉。
    /// </summary>
    public static List<LrmxResume> SplitResume(string text)
    {
        // When no period is found, or every period is rejected, the whole text becomes one segment
        // with an empty Period.
        var list = new List<LrmxResume>();
        var ms = PeriodRe.Matches(text);
        if (ms.Count == 0)
        {
            list.Add(new LrmxResume { Sort = 1, Period = "", Content = text.Trim() });
            return list;
        }
        // 先挑出「真」区间：前面没有「其间」，也不在括号里
        var kept = new List<(int idx, int len)>();
        foreach (Match m in ms)
        {
            // Looks at up to 12 characters before the match, fewer near the start. At index 5,
            // only 5 characters are checked.
            var before = text.Substring(System.Math.Max(0, m.Index - 12), System.Math.Min(12, m.Index));
            // A period preceded by the 其间 marker or an opening bracket stays inside the previous
            // segment's content.
            if (before.Contains("其间") || before.TrimEnd().EndsWith("（") || before.TrimEnd().EndsWith("(")) continue;
            kept.Add((m.Index, m.Length));
        }
        if (kept.Count == 0)
        {
            list.Add(new LrmxResume { Sort = 1, Period = "", Content = text.Trim() });
            return list;
        }
        for (int i = 0; i < kept.Count; i++)
        {
            // Whitespace is removed from the period, so "2012.02 ---- 2015.09" becomes
            // "2012.02----2015.09".
            var period = Regex.Replace(text.Substring(kept[i].idx, kept[i].len), @"\s+", "");
            int start = kept[i].idx + kept[i].len;
            // Each body runs up to the next kept period, or to the end of the text for the last
            // one.
            int end = i + 1 < kept.Count ? kept[i + 1].idx : text.Length;
            // Leading and trailing commas and semicolons, in both ASCII and full-width forms, are
            // trimmed from the body.
            var body = text[start..end].Trim().Trim(',', '，', ';', '；');
            list.Add(new LrmxResume { Sort = i + 1, Period = period, Content = body });
        }
        return list;
    }

    // 匹配「2012.02 ---- 2015.09」「1973.03----1974.03」「2018.07—2024.10」「2025.01—至今」「2026.04 --现在」「2019.01至今」
    static readonly Regex PeriodRe = new(
        @"\d{4}[\.\-/]\d{1,2}\s*(?:(?:--|—|–|~|至(?!今))+\s*(?:\d{4}[\.\-/]\d{1,2}|至今|现在)?|至今)",
        RegexOptions.Compiled);
}
