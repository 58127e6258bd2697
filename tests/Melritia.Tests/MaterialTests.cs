/*
 * Drives the material, appointment-document and read-receipt endpoints with the admin client,
 * checking both the JSON replies and the files under the fixture's AppData folder. Uploading the
 * same type again for one cadre and meeting keeps the material id and raises its version. A delete
 * moves the file into _trash/<today> and lists the row in the recycle bin; restore, hard delete
 * and the 30-day purge are checked from there. Db opens a scope on MelritiaDbContext to backdate
 * timestamps or rename stored files. The appointment-document tests feed .docx and .pdf files to
 * the name matcher and the package precheck.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Melritia.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Melritia.Tests;

[Collection("app")]
public class MaterialTests(AppFixture f)
{
    static string? S(JsonElement e, string p) => e.GetProperty(p).GetString();
    static int I(JsonElement e, string p) => e.GetProperty(p).GetInt32();
    /// <summary>
    /// Posts JSON and parses the reply. ContinueWith chains to the response's Json() task and
    /// Unwrap flattens the nested task; t.Result rethrows if the request failed.
    /// </summary>
    Task<JsonElement> Post(string url, object body) => f.Admin.PostAsJsonAsync(url, body).ContinueWith(t => t.Result.Json()).Unwrap();
    /// <summary>
    /// Each test gets a new meeting with one cadre, so rows from other tests on the shared app do
    /// not interfere.
    /// </summary>
    async Task<(int m, int c)> MeetingWithCadre(string? name = null) { var m = await TestData.CreateMeetingAsync(f.Admin); return (m, await TestData.AddCadreAsync(f.Admin, m, name)); }

    /// <summary>
    /// Creates its own DI scope because the DbContext is resolved per scope; disposing the scope
    /// ends the context once act has finished.
    /// </summary>
    async Task Db(Func<MelritiaDbContext, Task> act)
    {
        using var sc = f.Factory.Services.CreateScope();
        await act(sc.ServiceProvider.GetRequiredService<MelritiaDbContext>());
    }

    static async Task AssertPdf(HttpResponseMessage r)
    {
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.Equal("application/pdf", r.Content.Headers.ContentType?.MediaType);
        // Checks the leading bytes as well as the content type, so a body that is only labelled as
        // PDF still fails.
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString((await r.Content.ReadAsByteArrayAsync())[..4]));
    }

    [Fact]
    public async Task Material_UploadNewVersion_Get_Download_Preview()
    {
        var (m, c) = await MeetingWithCadre();
        // Two uploads of type exam for the same meeting and cadre land on one material id, as v1
        // and then v2.
        var v1 = await TestData.UploadMaterialAsync(f.Admin, m, c, "exam", content: TestData.Pdf("first"));
        var v2 = await TestData.UploadMaterialAsync(f.Admin, m, c, "exam", content: TestData.Pdf("second"));
        var id = I(v1, "id");
        Assert.True(v2.GetProperty("ok").GetBoolean());
        Assert.Equal((id, "v1", "v2"), (I(v2, "id"), S(v1, "version"), S(v2, "version")));
        var row = await f.Admin.GetFromJsonAsync<JsonElement>($"/api/admin/materials/{id}");
        Assert.Equal("v2", S(row, "version"));
        Assert.EndsWith("_考察材料", S(row, "title"));
        Assert.True(row.GetProperty("hasFile").GetBoolean());
        // Download returns the second file's bytes, so the new version replaces the old content.
        Assert.Equal(TestData.Pdf("second"), await f.Admin.GetByteArrayAsync($"/api/admin/materials/{id}/download"));
        await AssertPdf(await f.Admin.GetAsync($"/api/admin/materials/{id}/preview"));
    }

    [Fact]
    public async Task Material_UploadRefusals()
    {
        var (m, c) = await MeetingWithCadre();
        var (_, stranger) = await MeetingWithCadre();
        // Up asserts that the reply is a refusal (ok false) and returns the status and error text
        // for the caller to check.
        async Task<(HttpStatusCode, string?)> Up(int cadre, string type, string fn, byte[]? body = null)
        {
            var r = await f.Admin.PostAsync("/api/admin/materials/upload", TestData.Form(fn, body ?? TestData.Pdf("x"), ("meetingId", m.ToString()), ("cadreId", cadre.ToString()), ("type", type)));
            var j = await r.Json();
            Assert.False(j.GetProperty("ok").GetBoolean());
            return (r.StatusCode, S(j, "error"));
        }
        // Each call breaks one rule: empty body, .exe extension, unknown type, and then a cadre
        // from another meeting's roster, which gives 400.
        Assert.Contains("未收到文件", (await Up(c, "exam", "a.pdf", [])).Item2);
        Assert.Contains("不支持的文件类型", (await Up(c, "exam", "a.exe")).Item2);
        Assert.Contains("材料类型非法", (await Up(c, "bogus", "a.pdf")).Item2);
        var (code, err) = await Up(stranger, "exam", "a.pdf");
        Assert.Equal(HttpStatusCode.BadRequest, code);
        Assert.Contains("不在本次会议的上会名单内", err);
        // Steps the meeting to registered one status at a time, since only neighbouring moves are
        // allowed. After that the same valid upload is refused with 409.
        foreach (var s in new[] { "reviewing", "delivered", "ongoing", "registered" })
            Assert.True((await (await f.Admin.PutAsJsonAsync($"/api/admin/meetings/{m}/status", new { status = s })).Json()).GetProperty("ok").GetBoolean());
        (code, err) = await Up(c, "exam", "a.pdf");
        Assert.Equal(HttpStatusCode.Conflict, code);
        Assert.Contains("已登记", err);
    }

    [Fact]
    public async Task Material_DeleteToTrash_RecycleRestore_HardDelete_PurgeExpired()
    {
        var (m, c) = await MeetingWithCadre();
        var id = I(await TestData.UploadMaterialAsync(f.Admin, m, c, "report", content: TestData.Pdf("keep")), "id");
        // The stored file name starts with the material type.
        var orig = Directory.GetFiles(Path.Combine(f.AppData, "uploads", m.ToString(), c.ToString()), "report_*").Single();
        Assert.True((await (await f.Admin.DeleteAsync($"/api/admin/materials/{id}")).Json()).GetProperty("ok").GetBoolean());
        // Expected trash path: _trash/<local yyyyMMdd>/<material id>_<stored file name>. The id
        // prefix keeps files with the same stored name apart in one day folder.
        var trash = Path.Combine(f.AppData, "_trash", DateTime.Now.ToString("yyyyMMdd"), id + "_" + Path.GetFileName(orig));
        Assert.False(File.Exists(orig));
        Assert.True(File.Exists(trash));
        var bin = await f.Admin.GetFromJsonAsync<JsonElement>("/api/admin/recycle");
        Assert.Contains(bin.GetProperty("materials").EnumerateArray(), x => I(x, "id") == id);
        // While a material sits in the bin, its download returns 404.
        Assert.Equal(HttpStatusCode.NotFound, (await f.Admin.GetAsync($"/api/admin/materials/{id}/download")).StatusCode);

        // Restore answers with success rather than ok, serves the original bytes again and leaves
        // the material in status pending.
        Assert.True((await Post($"/api/admin/recycle/material/{id}/restore", new { })).GetProperty("success").GetBoolean());
        Assert.Equal(TestData.Pdf("keep"), await f.Admin.GetByteArrayAsync($"/api/admin/materials/{id}/download"));
        Assert.Equal("pending", S(await f.Admin.GetFromJsonAsync<JsonElement>($"/api/admin/materials/{id}"), "status"));

        await f.Admin.DeleteAsync($"/api/admin/materials/{id}");
        // Hard delete from the bin removes both the trash file and the row, so the material then
        // returns 404.
        Assert.True((await (await f.Admin.DeleteAsync($"/api/admin/recycle/material/{id}")).Json()).GetProperty("success").GetBoolean());
        Assert.False(File.Exists(trash));
        Assert.Equal(HttpStatusCode.NotFound, (await f.Admin.GetAsync($"/api/admin/materials/{id}")).StatusCode);

        // purge: only what went into the bin more than 30 days ago
        var old = I(await TestData.UploadMaterialAsync(f.Admin, m, c, "note"), "id");
        var recent = I(await TestData.UploadMaterialAsync(f.Admin, m, c, "att"), "id");
        await f.Admin.DeleteAsync($"/api/admin/materials/{old}");
        await f.Admin.DeleteAsync($"/api/admin/materials/{recent}");
        // ExecuteUpdateAsync writes straight to the table. 40 days back puts old past the cutoff,
        // while recent keeps today's deletion time.
        await Db(db => db.Materials.Where(x => x.Id == old).ExecuteUpdateAsync(s => s.SetProperty(x => x.DeletedAt, DateTime.Now.AddDays(-40))));
        var purge = await Post("/api/admin/recycle/purge-expired", new { });
        // The count is checked with >= 1 because other tests on the shared database may also have
        // expired items in the bin.
        Assert.True(I(purge, "cleared") >= 1);
        Assert.Equal(HttpStatusCode.NotFound, (await f.Admin.GetAsync($"/api/admin/materials/{old}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await f.Admin.GetAsync($"/api/admin/materials/{recent}")).StatusCode);
    }

    [Fact]
    public async Task Material_UploadAfterDelete_IsLiveWithNewFile()
    {
        var (m, c) = await MeetingWithCadre();
        var id = I(await TestData.UploadMaterialAsync(f.Admin, m, c, "exam", content: TestData.Pdf("old")), "id");
        await f.Admin.DeleteAsync($"/api/admin/materials/{id}");
        // Found by pattern, since the part of the stored name after exam_ is generated at upload.
        var trash = Directory.GetFiles(Path.Combine(f.AppData, "_trash", DateTime.Now.ToString("yyyyMMdd")), id + "_exam_*").Single();
        // Uploading the same type after a delete reuses the deleted row: same id at v2, gone from
        // the bin, old trash file removed, new content served.
        var up = await TestData.UploadMaterialAsync(f.Admin, m, c, "exam", content: TestData.Pdf("new"));
        Assert.Equal((id, "v2"), (I(up, "id"), S(up, "version")));
        Assert.DoesNotContain((await f.Admin.GetFromJsonAsync<JsonElement>("/api/admin/recycle")).GetProperty("materials").EnumerateArray(), x => I(x, "id") == id);
        Assert.False(File.Exists(trash));
        Assert.Equal(TestData.Pdf("new"), await f.Admin.GetByteArrayAsync($"/api/admin/materials/{id}/download"));
    }

    [Fact]
    public async Task Material_SameStoredName_EachRestoreGivesItsOwnFile()
    {
        var m = await TestData.CreateMeetingAsync(f.Admin);
        var ids = new List<int>();
        foreach (var text in new[] { "first", "second" })
        {
            var c = await TestData.AddCadreAsync(f.Admin, m);
            var id = I(await TestData.UploadMaterialAsync(f.Admin, m, c, "exam", content: TestData.Pdf(text)), "id");
            var rel = $"uploads/{m}/{c}/exam_20260101000000.pdf";   // the name two uploads in one second get
            // Moves each cadre's file to one fixed name inside that cadre's own folder and points
            // FilePath at it, so both rows share a file name. File.Move would throw if the target
            // existed; the separate folders prevent that.
            await Db(async db =>
            {
                var row = await db.Materials.SingleAsync(x => x.Id == id);
                File.Move(Path.Combine(f.AppData, row.FilePath!), Path.Combine(f.AppData, rel));
                row.FilePath = rel;
                await db.SaveChangesAsync();
            });
            ids.Add(id);
        }
        // Both deletes put a file with the same name into one day folder. Only the id prefix tells
        // them apart, so each restore must bring back its own content.
        foreach (var id in ids) await f.Admin.DeleteAsync($"/api/admin/materials/{id}");
        foreach (var id in ids) Assert.True((await Post($"/api/admin/recycle/material/{id}/restore", new { })).GetProperty("success").GetBoolean());
        Assert.Equal(TestData.Pdf("first"), await f.Admin.GetByteArrayAsync($"/api/admin/materials/{ids[0]}/download"));
        Assert.Equal(TestData.Pdf("second"), await f.Admin.GetByteArrayAsync($"/api/admin/materials/{ids[1]}/download"));
    }

    [Fact]
    public async Task AppointDoc_Upload_Cadres_Preview_Download_Delete_Restore()
    {
        string a = TestData.Name(), b = TestData.Name();
        var (m, ca) = await MeetingWithCadre(a);
        var cb = await TestData.AddCadreAsync(f.Admin, m, b);
        var title = $"关于{a}、{b}同志职务调整的通知";
        var docx = TestData.Docx("某委〔2026〕1号", title, $"任命{b}同志为某局局长；", $"免去{a}同志的某局副局长职务。");
        // The upload reads the .docx text and links roster cadres whose names appear in it; both a
        // and b do, hence 2 and 2.
        var up = await (await f.Admin.PostAsync("/api/admin/appointdocs/upload", TestData.Form("任免文件.docx", docx, ("meetingId", m.ToString())))).Json();
        Assert.True(up.GetProperty("ok").GetBoolean());
        Assert.Equal((2, 2), (I(up, "linkedCadres"), I(up, "matchedCount")));
        var id = I(up, "docId");

        var dl = await f.Admin.GetAsync($"/api/admin/appointdocs/{id}/download");
        // The download name is the title plus the original extension, carried in FileNameStar
        // because it is not ASCII.
        Assert.Equal(title + ".docx", dl.Content.Headers.ContentDisposition?.FileNameStar);
        Assert.Equal(docx, await dl.Content.ReadAsByteArrayAsync());

        // Sets the linked cadres explicitly. Id 999999 is not kept, leaving count 1, and the title
        // is rebuilt from the remaining cadre.
        var set = await Post($"/api/admin/appointdocs/{id}/cadres", new { cadreIds = new[] { cb, 999999 } });
        Assert.Equal(1, I(set, "count"));
        Assert.Equal($"关于{b}等1名同志任免职的通知", S(set, "title"));

        await AssertPdf(await f.Admin.GetAsync($"/api/admin/appointdocs/{id}/preview"));

        // Delete goes through /api/admin/docs, not appointdocs; afterwards the preview returns
        // 404.
        Assert.True((await (await f.Admin.DeleteAsync($"/api/admin/docs/{id}")).Json()).GetProperty("ok").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await f.Admin.GetAsync($"/api/admin/appointdocs/{id}/preview")).StatusCode);
        // uploaded long ago, deleted today: the purge keeps it for its 30 days
        await AccountTests.DbAsync(f, async db => (await db.AppointDocs.FirstAsync(x => x.Id == id)).UploadedAt = DateTime.Now.AddDays(-40));
        await Post("/api/admin/recycle/purge-expired", new { });
        var bin = await f.Admin.GetFromJsonAsync<JsonElement>("/api/admin/recycle");
        Assert.Contains(bin.GetProperty("docs").EnumerateArray(), x => I(x, "id") == id);
        // The restored document is usable again: its match report reads ok.
        Assert.True((await Post($"/api/admin/recycle/doc/{id}/restore", new { })).GetProperty("success").GetBoolean());
        Assert.True((await f.Admin.GetFromJsonAsync<JsonElement>($"/api/admin/appointdocs/{id}/match-report")).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task DocMatch_Pdf_MatchReport_AutoMatch_Precheck()
    {
        string a = TestData.Name(), shared = TestData.Name(), unknown = TestData.Name("赵");
        var (m, ca) = await MeetingWithCadre(a);
        // Different births stop the second import from matching the first, giving two cadres with
        // one name.
        var s1 = I(await TestData.ImportLrmxAsync(f.Admin, m, TestData.LrmxXml(shared, birth: "198001")), "cadreId");
        var s2 = I(await TestData.ImportLrmxAsync(f.Admin, m, TestData.LrmxXml(shared, birth: "198502")), "cadreId");
        // Gives a the first listed department, so the deptId in the match report can be checked.
        var dept = I((await f.Admin.GetFromJsonAsync<JsonElement>("/api/depts"))[0], "id");
        await Db(db => db.Cadres.Where(x => x.Id == ca).ExecuteUpdateAsync(s => s.SetProperty(x => x.DeptId, dept)));

        var tmp = Directory.CreateTempSubdirectory("h6doc").FullName;
        var src = Path.Combine(tmp, "d.docx");
        File.WriteAllBytes(src, TestData.Docx($"关于{a}等同志职务调整的通知", $"任命{a}同志为某局局长；", $"{shared}同志任某处处长；", $"免去{unknown}同志的某处处长职务。"));
        // Converts the .docx to a PDF on disk; a null result throws, so the test needs that
        // converter available.
        var pdf = File.ReadAllBytes(PdfConverter.ToPdf(src, tmp, "d") ?? throw new Exception("soffice"));
        // cadreIds links s1 and s2 by hand instead of leaving the choice to name matching.
        var up = await (await f.Admin.PostAsync("/api/admin/appointdocs/upload", TestData.Form("任免文件.pdf", pdf, ("meetingId", m.ToString()), ("cadreIds", $"{s1},{s2}")))).Json();
        var id = I(up, "docId");

        // The report shows a as the only match, shared as ambiguous with both ids and unknown as
        // unmatched. linkedCount still counts the two manual links.
        var rep = await f.Admin.GetFromJsonAsync<JsonElement>($"/api/admin/appointdocs/{id}/match-report");
        Assert.True(rep.GetProperty("textOk").GetBoolean());
        var hit = Assert.Single(rep.GetProperty("matched").EnumerateArray());
        Assert.Equal((ca, a, dept), (I(hit, "id"), S(hit, "name"), I(hit, "deptId")));
        var amb = Assert.Single(rep.GetProperty("ambiguous").EnumerateArray());
        Assert.Equal(shared, S(amb, "name"));
        Assert.Equal(new[] { s1, s2 }, amb.GetProperty("ids").EnumerateArray().Select(x => x.GetInt32()).Order());
        Assert.Equal(new[] { unknown }, rep.GetProperty("unmatchedNames").EnumerateArray().Select(x => x.GetString()));
        Assert.Equal(2, I(rep, "linkedCount"));

        // Auto-match keeps only the unambiguous match, a, so linkedCount falls from 2 to 1.
        var auto = await Post($"/api/admin/appointdocs/{id}/auto-match", new { });
        Assert.True(auto.GetProperty("ok").GetBoolean());
        Assert.Equal(ca, I(Assert.Single(auto.GetProperty("matched").EnumerateArray()), "id"));
        Assert.Equal(1, I(await f.Admin.GetFromJsonAsync<JsonElement>($"/api/admin/appointdocs/{id}/match-report"), "linkedCount"));

        // Precheck lists the ambiguous and unknown names as items. It reports none of the link or
        // missing-document kinds, since a is now linked and a document exists.
        var pre = await Post("/api/admin/packages/precheck", new { meetingId = m });
        Assert.True(pre.GetProperty("ok").GetBoolean());
        var items = pre.GetProperty("items").EnumerateArray().Select(x => (k: S(x, "kind"), msg: S(x, "msg")!)).ToList();
        Assert.Contains(items, x => x.k == "ambiguous" && x.msg.Contains(shared));
        Assert.Contains(items, x => x.k == "unknownName" && x.msg.Contains(unknown));
        Assert.DoesNotContain(items, x => x.k is "noMatch" or "notLinked" or "linkMismatch" or "noDoc");
    }

    [Fact]
    public async Task Receipts_Import_CountsDedup_AndList()
    {
        var m = await TestData.CreateMeetingAsync(f.Admin);
        // L builds one JSON receipt line for meeting m.
        string L(string type, string pad) => JsonSerializer.Serialize(new { meetingId = m, cadreId = 1, type, padNo = pad, readAt = "2026-01-02 10:00" });
        // Six lines: t30 and exam receipts on P1, a repeat of the t30 one, a malformed line, a t30
        // with empty padNo and a trailing empty line. The expected 2 added, 1 duplicate, 2 invalid
        // show that empty padNo is invalid and the empty last line is not counted.
        var file = Encoding.UTF8.GetBytes(string.Join("\n", L("t30", "P1"), L("exam", "P1"), L("t30", "P1"), "{not json", L("t30", ""), ""));
        async Task<(int, int, int)> Import()
        {
            var j = await (await f.Admin.PostAsync("/api/admin/receipts/import", TestData.Form("receipts.jsonl", file))).Json();
            Assert.True(j.GetProperty("ok").GetBoolean());
            return (I(j, "added"), I(j, "duplicate"), I(j, "invalid"));
        }
        Assert.Equal((2, 1, 2), await Import());
        // The second import finds all three well-formed lines already stored: 0 added, 3
        // duplicate, the same 2 invalid.
        Assert.Equal((0, 3, 2), await Import());
        var list = await f.Admin.GetFromJsonAsync<JsonElement>($"/api/admin/receipts?meetingId={m}");
        // Listing by meeting gives only the two stored receipts, with readAt returned in the same
        // text form.
        Assert.Equal(2, I(list, "total"));
        Assert.All(list.GetProperty("rows").EnumerateArray(), r => Assert.Equal(("P1", "2026-01-02 10:00"), (S(r, "padNo"), S(r, "readAt"))));
    }
}
