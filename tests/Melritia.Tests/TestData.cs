/*
 * Creates meetings, cadres and materials by calling the admin routes through an HttpClient, and
 * builds the payloads those routes accept: LRMX XML, multipart forms, a minimal DOCX and a minimal
 * PDF. Name draws on a shared counter so that tests running in parallel get distinct cadre names.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Melritia.Tests;

/// <summary>Builds test data through the program's own routes.</summary>
public static class TestData
{
    /// <summary>
    /// This is the shared counter behind Name. Interlocked.Increment gives each caller its own
    /// value across threads.
    /// </summary>
    private static int _seq;
    /// <summary>
    /// Ten characters that Name uses as the digits 0 to 9.
    /// </summary>
    private const string Digits = "甲乙丙丁戊己庚辛壬癸";

    /// <summary>A unique 3-character Chinese name, e.g. 王甲乙.</summary>
    public static string Name(string surname = "王")
    {
        var n = Interlocked.Increment(ref _seq);
        // Name writes tens, then units, then hundreds. For example, n = 7 gives 王甲辛, and n = 123
        // gives 王丙丁乙 (tens 2, units 3, hundreds 1).
        return surname + Digits[n / 10 % 10] + Digits[n % 10] + (n >= 100 ? Digits[n / 100 % 10].ToString() : "");
    }

    /// <summary>
    /// Reads any response body as a JsonElement, whatever the status code.
    /// </summary>
    public static async Task<JsonElement> Json(this HttpResponseMessage r) => await r.Content.ReadFromJsonAsync<JsonElement>();

    public static async Task<int> CreateMeetingAsync(HttpClient c, string type = "shuji", int? sessionNo = null)
    {
        // An 8-character random suffix keeps meeting names distinct. The meeting is held three
        // days ahead and marked 机密.
        var j = await (await c.PostAsJsonAsync("/api/admin/meetings", new { type, sessionNo, name = "会议" + Guid.NewGuid().ToString("N")[..8], heldAt = DateTime.Now.AddDays(3), secret = "机密" })).Json();
        return j.GetProperty("meetingId").GetInt32();
    }

    /// <summary>
    /// The default resume has two lines. Passing an empty resume gives a cadre with no resume
    /// records, and a null idCard leaves ShenFenZheng empty.
    /// </summary>
    public static string LrmxXml(string name, string? idCard = null, string resume = "2001.09--2005.07  某大学学习\n2005.07--至今  某单位工作", string birth = "198001") =>
        $"""
        <?xml version="1.0" encoding="utf-8"?>
        <Person><XingMing>{name}</XingMing><XingBie>男</XingBie><ChuShengNianYue>{birth}</ChuShengNianYue><MinZu>汉族</MinZu>
        <XianRenZhiWu>某局副局长</XianRenZhiWu><NiRenZhiWu>某局局长</NiRenZhiWu><JianLi>{resume}</JianLi>
        <JiaTingChengYuan><Item><ChengWei>妻子</ChengWei><XingMing>李某</XingMing><ChuShengRiQi>198203</ChuShengRiQi><ZhengZhiMianMao>群众</ZhengZhiMianMao><GongZuoDanWeiJiZhiWu>某校教师</GongZuoDanWeiJiZhiWu></Item></JiaTingChengYuan>
        <ShenFenZheng>{idCard}</ShenFenZheng><Version>3.2.1.16</Version></Person>
        """;

    public static MultipartFormDataContent Form(string fileName, byte[] content, params (string key, string value)[] fields)
    {
        // The file goes in the form field "file", and each extra pair becomes a text field.
        var form = new MultipartFormDataContent { { new ByteArrayContent(content), "file", fileName } };
        foreach (var (k, v) in fields) form.Add(new StringContent(v), k);
        return form;
    }

    public static async Task<JsonElement> ImportLrmxAsync(HttpClient c, int meetingId, string xml, int dryRun = 0) =>
        await (await c.PostAsync("/api/admin/lrmx/import", Form("任免审批表.lrmx", Encoding.UTF8.GetBytes(xml), ("meetingId", meetingId.ToString()), ("dryRun", dryRun.ToString())))).Json();

    /// <summary>Imports a new cadre onto the meeting's roster (with a resume and a t30 material); returns its id.</summary>
    public static async Task<int> AddCadreAsync(HttpClient c, int meetingId, string? name = null) =>
        (await ImportLrmxAsync(c, meetingId, LrmxXml(name ?? Name()))).GetProperty("cadreId").GetInt32();

    public static async Task<JsonElement> UploadMaterialAsync(HttpClient c, int meetingId, int cadreId, string type, string fileName = "考察材料.pdf", byte[]? content = null) =>
        await (await c.PostAsync("/api/admin/materials/upload", Form(fileName, content ?? Pdf("考察材料"), ("meetingId", meetingId.ToString()), ("cadreId", cadreId.ToString()), ("type", type)))).Json();

    /// <summary>A minimal Word document whose body is the given paragraphs.</summary>
    public static byte[] Docx(params string[] paragraphs)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the archive is disposed. Disposing writes the zip
        // directory, so ToArray has to come after this block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            // Writes each part as UTF-8 without a byte-order mark.
            void Add(string path, string text) { using var w = new StreamWriter(zip.CreateEntry(path).Open(), new UTF8Encoding(false)); w.Write(text); }
            Add("[Content_Types].xml", """<?xml version="1.0" encoding="UTF-8"?><Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/word/document.xml" ContentType="application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"/></Types>""");
            Add("_rels/.rels", """<?xml version="1.0" encoding="UTF-8"?><Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="word/document.xml"/></Relationships>""");
            // Escape turns markup characters into entities so paragraph text cannot break
            // document.xml.
            var body = string.Concat(paragraphs.Select(p => $"<w:p><w:r><w:t>{System.Security.SecurityElement.Escape(p)}</w:t></w:r></w:p>"));
            Add("word/document.xml", $"""<?xml version="1.0" encoding="UTF-8"?><w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body>{body}</w:body></w:document>""");
        }
        return ms.ToArray();
    }

    /// <summary>A one-page PDF whose text layer holds <paramref name="text"/> (ASCII only; pdftotext reads it back).</summary>
    public static byte[] Pdf(string text)
    {
        // Non-ASCII characters are dropped because the whole file is encoded as ASCII at the end.
        var ascii = new string(text.Where(ch => ch < 128).ToArray());
        // The content stream selects font F1 at 12 points, moves to (72, 720) and shows the text.
        var stream = $"BT /F1 12 Tf 72 720 Td ({ascii}) Tj ET";
        var objs = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {stream.Length} >>\nstream\n{stream}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        // Each object's offset is recorded before the object is written. Since the text is ASCII,
        // the builder's length equals the byte position.
        for (var i = 0; i < objs.Length; i++) { offsets.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
        var xref = sb.Length;
        // Entry 0 is the head of the free list, followed by one fixed-width line per object
        // holding its 10-digit offset.
        sb.Append($"xref\n0 {objs.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) sb.Append($"{o:D10} 00000 n \n");
        // /Size counts the free entry plus the five objects, and startxref gives the byte offset
        // of the xref table.
        sb.Append($"trailer\n<< /Size {objs.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }
}
