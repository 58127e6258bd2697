/*
 * Finds which registered cadres are named in an uploaded appointment or removal document. Match
 * first turns the file into plain text through ExtractText, which picks a reader by file
 * extension. It then searches the text for each registered name, sorting names held by one cadre
 * from names shared by several. A second pass masks every registered name and scans for other
 * short Chinese words standing before 「同志」. ExtractTitle works apart from the rest: it takes text
 * that is already extracted and returns a likely title line.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Melritia.Infrastructure;

/// <summary>
/// 从干部任（免）职文件里自动识别姓名。
/// 在库姓名在正文中出现即为命中；同名多人的命中归为歧义，唯一命中按位置排序；
/// 另外上报「同志」前出现、但库里没有的姓名。
/// </summary>
public static class DocNameMatcher
{
    public class Result
    {
        public bool TextOk { get; set; }
        public string? Error { get; set; }
        public int TextLength { get; set; }
        /// <summary>唯一命中：(干部 Id, 姓名, 在全文中的首次位置)。</summary>
        public List<(int Id, string Name, int Pos)> InFile { get; set; } = new();
        /// <summary>在文中出现、但被多名在库干部共用的姓名 → 人工定夺。</summary>
        public List<(string Name, List<int> Ids)> Ambiguous { get; set; } = new();
        /// <summary>「同志」前出现、但库里没有的词 → 有人非绑定干部或填报有误。</summary>
        public List<string> UnknownNames { get; set; } = new();
    }

    /// <summary>
    /// If no text can be read, the result has TextOk false and only Error set. Otherwise all three
    /// lists are filled from the same text, and blank names are dropped before either pass.
    /// </summary>
    public static Result Match(string fileFullPath, IEnumerable<(int cadreId, string name)> cadres)
    {
        var r = new Result();
        string? text = ExtractText(fileFullPath, out string? err);
        if (text == null)
        {
            r.TextOk = false;
            r.Error = err;
            return r;
        }
        r.TextOk = true;
        r.TextLength = text.Length;

        var work = cadres.Where(x => !string.IsNullOrWhiteSpace(x.name)).ToList();

        foreach (var g in work.GroupBy(x => x.name).OrderByDescending(g => g.Key.Length))
        {
            string name = g.Key;
            var positions = new List<int>();
            // The search does not overlap and stops at 20 hits. For a two-character name found at
            // index 5, the next search starts at 7. Only the first position is kept in the result.
            int p = text.IndexOf(name, StringComparison.Ordinal);
            while (p >= 0 && positions.Count < 20)
            {
                positions.Add(p);
                p = text.IndexOf(name, p + name.Length, StringComparison.Ordinal);
            }
            if (positions.Count == 0) continue;

            // A name held by more than one cadre goes to Ambiguous with all of their Ids and never
            // reaches InFile, even though it was found.
            if (g.Count() > 1)
                r.Ambiguous.Add((name, g.Select(x => x.cadreId).ToList()));   // 姓名级歧义：两人都有这个名字
            else
                r.InFile.Add((g.First().cadreId, name, positions[0]));        // 唯一命中
        }
        // Grouping ran longest name first, so InFile is sorted again here into reading order by
        // first position.
        r.InFile = r.InFile.OrderBy(x => x.Pos).ToList();

        // 二次扫描：任意 2~4 字中文姓名后紧跟「同志」且不在库里 → 有人非绑定干部或填报有误。
        var known = new HashSet<string>(work.Select(x => x.name));
        var maskedText = text;
        // Masking must run longest name first. If 「张三」 were replaced first, 「张三丰」 would become
        // 「○○丰」 and no longer match, and its last character would still be left for the regex.
        foreach (var g in work.GroupBy(x => x.name).OrderByDescending(g => g.Key.Length))
            maskedText = maskedText.Replace(g.Key, new string('○', g.Key.Length));   // 库内姓名全部屏蔽
        var unknownMatches = Regex.Matches(maskedText, @"([\u4e00-\u9fa5]{2,4})(?=同志)");
        foreach (Match m in unknownMatches)
        {
            string raw = m.Groups[1].Value;
            // 姓名前常黏着「免去」「任命」等固定搭配，先剥掉再判断。
            string s = TrimLeading(raw);
            // Dropping results shorter than two characters, known names, stop words and repeats
            // keeps each unknown name once, in the order it first appears.
            if (s.Length >= 2 && !known.Contains(s) && !IsStopWord(s) && !r.UnknownNames.Contains(s))
                r.UnknownNames.Add(s);                                               // 库中没有，按出现顺序上报
        }

        return r;
    }

    /// <summary>从文件正文提取「文件名称」行（用于批准单据名称识别）。</summary>
    public static string? ExtractTitle(string text)
    {
        // 通常是正文里「关于XXX的通知/决定/批复」一行
        foreach (var line in text.Split('\n'))
        {
            var s = line.Trim();
            // Lines shorter than 6 or longer than 60 characters are skipped as unlikely titles.
            // Trimming first means '\r' from CRLF text does not count toward the length.
            if (s.Length < 6 || s.Length > 60) continue;
            if (s.Contains("号") && s.Contains("〔")) continue;   // 这是文号
            // The lazy quantifier ends the match at the first keyword. The returned value starts
            // at 「关于」, not at the start of the line.
            var mt = Regex.Match(s, @"关于.{2,40}?(通知|决定|批复|意见|任免)");
            if (mt.Success) return mt.Value;
        }
        return null;
    }

    /// <summary>
    /// At most one prefix is stripped, the first match in array order, and only if at least two
    /// characters remain. Two-character words come before single characters, so 「任命李四」 gives 「李四」
    /// and not 「命李四」.
    /// </summary>
    private static string TrimLeading(string s)
    {
        string[] kw = { "免去", "任命", "同意", "决定", "关于", "提名", "拟任", "拟免", "提请", "同志", "其中", "以及", "和", "及", "与", "为", "任", "免", "去", "于" };
        foreach (var k in kw)
            if (s.Length - k.Length >= 2 && s.StartsWith(k, StringComparison.Ordinal))
                return s[k.Length..];
        return s;
    }

    /// <summary>「全体同志」「各位同志」之类的称呼不当作姓名。</summary>
    private static bool IsStopWord(string s)
        => new[] { "全体", "各位", "有关", "上述", "以上", "各位同志", "领导班子", "干部群众", "会议", "研究", "决定", "通知", "文件" }.Contains(s);

    /// <summary>按文件类型抽取正文。无法抽取时返回 null 并写入原因。</summary>
    public static string? ExtractText(string fullPath, out string? error)
    {
        // The extension is lowercased, so ".DOCX" and ".docx" are handled the same. Any exception
        // from a reader becomes an error message and a null return.
        error = null;
        string ext = Path.GetExtension(fullPath).ToLowerInvariant();
        try
        {
            if (ext == ".docx")
            {
                var d = FromDocx(fullPath);
                if (d == null) error = "该 docx 文件缺少正文（word/document.xml），无法自动识别姓名，请在「人员」里手动勾选。";
                return d;
            }
            if (ext == ".txt") return File.ReadAllText(fullPath, Encoding.UTF8);
            if (ext == ".pdf")
            {
                // The final "-" makes pdftotext write to standard output, which RunTool captures.
                var t = RunTool("pdftotext", "-enc", "UTF-8", "-q", fullPath, "-");
                if (t != null) return t;
                error = "该文件是 PDF，服务器缺少 PDF 文本抽取组件，无法自动匹配姓名；可改用 Word 上传，或在「人员」里手动勾选。";
                return null;
            }
            if (ext == ".doc")
            {
                var t = RunTool("antiword", fullPath);
                if (t != null) return t;
                error = "该文件是老版 .doc，服务器无法读取文本；请另存为 .docx 后重新上传，或在「人员」里手动勾选。";
                return null;
            }
            error = $"暂不支持从 {ext} 文件自动识别姓名，请在「人员」里手动勾选。";
            return null;
        }
        catch (Exception ex) { error = "读取文件内容失败：" + ex.Message; return null; }
    }

    /// <summary>docx 本质是 ZIP，正文在 word/document.xml，逐段提取文字。</summary>
    private static string? FromDocx(string path)
    {
        // The order of replacements matters. Paragraph ends, line breaks and tabs are turned into
        // whitespace before the catch-all tag strip would erase them. Entity decoding comes last,
        // so an escaped "&lt;" in the text is not taken for a tag.
        using var zip = System.IO.Compression.ZipFile.OpenRead(path);
        var entry = zip.GetEntry("word/document.xml");
        // A docx without a body part returns null; ExtractText then gives the reason.
        if (entry == null) return null;
        using var sr = new StreamReader(entry.Open(), Encoding.UTF8);
        string xml = sr.ReadToEnd();
        string s = Regex.Replace(xml, @"</w:p>", "\n");
        s = Regex.Replace(s, @"<w:br[^>]*/>", "\n");
        s = Regex.Replace(s, @"<w:tab[^>]*/>", " ");
        s = Regex.Replace(s, @"<[^>]+>", "");
        return WebUtility.HtmlDecode(s);
    }

    /// <summary>
    /// Returns null if the process cannot start, runs past the timeout, exits with a nonzero code,
    /// prints nothing, or throws. Arguments go in one by one through ArgumentList, so paths with
    /// spaces need no quoting.
    /// </summary>
    private static string? RunTool(string exe, params string[] args)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(exe)
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = System.Diagnostics.Process.Start(psi);
            if (p == null) return null;
            // Both pipes are drained in the background, so a full pipe can't stall the child and
            // the 20 s wait bounds the whole run; a tool still running then is killed.
            var ot = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(20000)) { try { p.Kill(true); } catch { } return null; }
            string o = ot.Result;
            return p.ExitCode == 0 && o.Length > 0 ? o : null;
        }
        catch { return null; }
    }
}
