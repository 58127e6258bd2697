/*
 * Tests the admin guide endpoints. These are the bootstrap summary of a meeting's progress and the
 * caller's scope, the audit log search with its filters and paging, and the audit CSV export.
 * Meetings and users are created through the admin API with a random key in their names. A q
 * search on that key then matches only this test's records in the shared database. Bootstrap is
 * read before and after files are changed on disk, so it is checked against what is really
 * present.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Melritia.Tests;

[Collection("app")]
public class AdminGuideTests(AppFixture f)
{
    static int I(JsonElement j, string p) => j.GetProperty(p).GetInt32();
    /// <summary>
    /// Joins the codes of a candidate's missing materials with commas; an empty string means
    /// nothing is missing.
    /// </summary>
    static string Missing(JsonElement c) => string.Join(",", c.GetProperty("missing").EnumerateArray().Select(x => x.GetString()));
    static string Key() => "审" + Guid.NewGuid().ToString("N")[..8];

    static async Task<JsonElement> Get(HttpClient c, string url)
    {
        var r = await c.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        return await r.Json();
    }

    async Task<int> Meeting(string name)
    {
        // A shuji meeting held three days from now; returns its id.
        var j = await (await f.Admin.PostAsJsonAsync("/api/admin/meetings", new { type = "shuji", name, heldAt = DateTime.Now.AddDays(3) })).Json();
        Assert.True(j.GetProperty("ok").GetBoolean());
        return I(j, "meetingId");
    }

    async Task<string> User(string name, string? scope)
    {
        var acc = "ag" + Guid.NewGuid().ToString("N")[..10];
        var j = await (await f.Admin.PostAsJsonAsync("/api/admin/users", new { account = acc, name, role = "clerk", dept = "yichu", scope, password = "Abc@12345" })).Json();
        Assert.True(j.GetProperty("ok").GetBoolean());
        return acc;
    }

    [Fact]
    public async Task AdminGuide_Bootstrap_RosterOfTwo()
    {
        var m = await TestData.CreateMeetingAsync(f.Admin);
        var a = await TestData.AddCadreAsync(f.Admin, m);
        var b = await TestData.AddCadreAsync(f.Admin, m);
        // Only cadre a gets its exam material.
        Assert.True((await TestData.UploadMaterialAsync(f.Admin, m, a, "exam")).GetProperty("ok").GetBoolean());

        var j = await Get(f.Admin, $"/api/admin/bootstrap?meetingId={m}");
        Assert.Equal(m, I(j, "currentMeetingId"));
        Assert.True(j.GetProperty("syncDone").GetBoolean());
        // a misses nothing after the upload and b misses only exam. So 1 of 2 is included and one
        // file is waiting.
        Assert.Equal((1, 2, 4, 1, 3, 1), (I(j, "includedN"), I(j, "includedTotal"), I(j, "matRequired"), I(j, "waitingFiles"), I(j, "step"), I(j, "waitingArtifacts")));
        var c = j.GetProperty("candidates").EnumerateArray().ToList();
        // Candidates come back in the order they were added.
        Assert.Equal(new[] { a, b }, c.Select(x => I(x, "id")));
        Assert.Equal(("", "exam"), (Missing(c[0]), Missing(c[1])));
        Assert.True(j.GetProperty("tplDone").GetBoolean());
        Assert.False(j.GetProperty("tplDownloaded").GetBoolean());
        Assert.Contains(j.GetProperty("warnings").EnumerateArray(), w => w.GetString()!.Contains("1 份必备材料"));
        var s = j.GetProperty("scope");
        Assert.True(s.GetProperty("isAll").GetBoolean());
        Assert.Equal("全部处室", s.GetProperty("deptName").GetString());
        Assert.False(s.GetProperty("readOnly").GetBoolean());

        // a's 任免表 downloaded; b's t30 file gone from disk
        Assert.Equal(HttpStatusCode.OK, (await f.Admin.GetAsync($"/api/admin/cadres/{a}/lrmx")).StatusCode);
        // Each cadre's files live under uploads/{meeting}/{cadre} in the app data.
        var t30 = Directory.GetFiles(Path.Combine(f.AppData, "uploads", m.ToString(), b.ToString()), "t30_*");
        Assert.NotEmpty(t30);
        foreach (var p in t30) File.Delete(p);
        j = await Get(f.Admin, $"/api/admin/bootstrap?meetingId={m}");
        Assert.Equal((1, 2), (I(j, "includedN"), I(j, "waitingFiles")));
        // With b's t30 files deleted, t30 shows as missing again, so bootstrap checks the disk and
        // not only stored records. waitingFiles rises to 2.
        Assert.Equal("t30,exam", Missing(j.GetProperty("candidates")[1]));
        Assert.False(j.GetProperty("tplDone").GetBoolean());
        // Downloading a's lrmx above is what turns tplDownloaded on.
        Assert.True(j.GetProperty("tplDownloaded").GetBoolean());
    }

    [Fact]
    public async Task AdminGuide_Bootstrap_OwnDeptScope_NoMeeting()
    {
        var acc = await User(TestData.Name("周"), "本处室");
        var c = f.Client(await f.LoginAsync(acc, "Abc@12345") ?? throw new Exception("login failed"));
        // int.MaxValue is not an existing meeting id, so no current meeting is picked.
        var j = await Get(c, $"/api/admin/bootstrap?meetingId={int.MaxValue}");
        Assert.Equal((0, "", 0), (I(j, "currentMeetingId"), j.GetProperty("currentMeetingName").GetString(), I(j, "includedTotal")));
        Assert.Empty(j.GetProperty("candidates").EnumerateArray());
        // The step depends on whether sync is done, which is state left by other tests in the
        // collection.
        Assert.Equal(j.GetProperty("syncDone").GetBoolean() ? 2 : 1, I(j, "step"));
        Assert.Contains(j.GetProperty("warnings").EnumerateArray(), w => w.GetString()!.Contains("还没有会议"));
        var s = j.GetProperty("scope");
        Assert.False(s.GetProperty("isAll").GetBoolean());
        Assert.Equal(("yichu", "干部一处"), (s.GetProperty("deptCode").GetString(), s.GetProperty("deptName").GetString()));
        Assert.False(s.GetProperty("readOnly").GetBoolean());
    }

    [Fact]
    public async Task AdminGuide_AuditLogs_FiltersPagingUserStatus()
    {
        var k = Key();
        var m = await Meeting(k + "甲");
        await Meeting(k + "乙");
        var acc = await User(k + "丙", null);
        Assert.NotNull(await f.LoginAsync(acc, "Abc@12345"));
        Assert.True((await (await f.Admin.PutAsJsonAsync($"/api/admin/users/{acc}", new { enabled = 0 })).Json()).GetProperty("ok").GetBoolean());
        // stopped at the captcha: logged under a name no user has
        await f.Client().PostAsJsonAsync("/api/auth/login", new { account = k + "丁", password = "x", captchaId = "x", captchaCode = "x" });

        var q = "/api/admin/auditlogs?q=" + Uri.EscapeDataString(k);
        var all = await Get(f.Admin, q);
        Assert.Equal(4, I(all, "total"));
        var items = all.GetProperty("items").EnumerateArray().ToList();
        // Each entry becomes action + last character of the user name + _uSt, sorted. _uSt is -1
        // when no user has that name, 0 for the disabled 丙, and 1 for the enabled admin who
        // created both meetings.
        var st = items.Select(x => $"{x.GetProperty("action")}{x.GetProperty("user").GetString()![^1..]}{I(x, "_uSt")}").Order(StringComparer.Ordinal);
        Assert.Equal(new[] { "login丁-1", "login丙0", "新建会议员1", "新建会议员1" }, st);
        var mt = items.First(x => x.GetProperty("action").GetString() == "新建会议");
        // With no phone in the detail the column shows "—" and _sr is null.
        Assert.Equal("—", mt.GetProperty("phone").GetString());
        Assert.Equal(JsonValueKind.Null, mt.GetProperty("_sr").ValueKind);

        Assert.Equal(2, I(await Get(f.Admin, q + "&action=" + Uri.EscapeDataString("新建会议")), "total"));
        var day = DateTime.Parse(items[0].GetProperty("at").GetString()!).Date;
        string D(int n) => day.AddDays(n).ToString("yyyy-MM-dd");
        // from and to on the same day still find all four, so to takes in the whole day.
        Assert.Equal(4, I(await Get(f.Admin, $"{q}&from={D(0)}&to={D(0)}"), "total"));
        Assert.Equal(0, I(await Get(f.Admin, $"{q}&to={D(-1)}"), "total"));
        Assert.Equal(0, I(await Get(f.Admin, $"{q}&from={D(1)}"), "total"));
        // Page 2 with size 3 holds the fourth entry only, and total still counts all 4.
        var pg = await Get(f.Admin, q + "&size=3&page=2");
        Assert.Equal((4, 1), (I(pg, "total"), pg.GetProperty("items").GetArrayLength()));

        // key=value pairs of a detail: a note's content becomes the 新增批注 detail
        var name = TestData.Name("钱");
        var cadre = await TestData.AddCadreAsync(f.Admin, m, name);
        // key=value pairs in the note text fill the phone and _sr columns of its audit entry.
        Assert.True((await (await f.Admin.PostAsJsonAsync($"/api/admin/cadres/{cadre}/notes", new { content = "phone=13800001111 sr=本人" })).Json()).GetProperty("ok").GetBoolean());
        var n = (await Get(f.Admin, $"/api/admin/auditlogs?q={Uri.EscapeDataString(name)}&action={Uri.EscapeDataString("新增批注")}")).GetProperty("items")[0];
        Assert.Equal(("13800001111", "本人"), (n.GetProperty("phone").GetString(), n.GetProperty("_sr").GetString()));
    }

    [Fact]
    public async Task AdminGuide_AuditExport_CsvBomAndQuoting()
    {
        var k = Key();
        // One name with a comma and one with double quotes, to test CSV quoting.
        await Meeting(k + ",甲");
        await Meeting(k + "\"乙\"");
        var r = await f.Admin.GetAsync("/api/admin/auditlogs/export?q=" + Uri.EscapeDataString(k));
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.Equal("text/csv", r.Content.Headers.ContentType!.MediaType);
        var bytes = await r.Content.ReadAsByteArrayAsync();
        // The body starts with the UTF-8 BOM.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        var lines = Encoding.UTF8.GetString(bytes[3..]).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToList();
        // The header plus the two meetings.
        Assert.Equal(3, lines.Count);
        Assert.Equal("时间,操作人,角色,动作,对象,详情,IP,来源设备,结果", lines[0]);
        // A field with a comma is wrapped in quotes.
        Assert.Contains(lines, l => l.Contains($",新建会议,\"{k},甲\",类型=shuji 届次=,") && l.EndsWith(",成功"));
        // Embedded quotes are doubled inside the quoted field.
        Assert.Contains(lines, l => l.Contains($",新建会议,\"{k}\"\"乙\"\"\",类型=shuji 届次=,"));
    }
}
