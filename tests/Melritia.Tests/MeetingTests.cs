/*
 * Tests meetings, departments, notes, results, roster order and cadre merging through the HTTP
 * API, plus unit checks of MeetingGuard. Most calls go through Call, which sends an optional JSON
 * body with the admin client or a given one and returns the status and parsed JSON. J keeps only
 * the JSON, and Walk steps a meeting through statuses, asserting each step. Departments are set by
 * writing DeptId into the database, and own-department or all-department accounts come from
 * AccountTests.UserAsync. MeetingGuardTests checks the status chain itself: moves go only to an
 * adjacent status, and writes are allowed only in the first four statuses.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Melritia.Api.Auth;
using Melritia.Domain;
using Melritia.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Melritia.Tests;

[Collection("app")]
public class MeetingTests(AppFixture f)
{
    static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Put = HttpMethod.Put, Del = HttpMethod.Delete;
    static bool Ok(JsonElement j) => j.GetProperty("ok").GetBoolean();
    static string Msg(JsonElement j) => j.GetProperty("message").GetString()!;
    static int[] Ids(JsonElement rows) => rows.EnumerateArray().Select(x => x.GetProperty("id").GetInt32()).ToArray();

    async Task<(HttpStatusCode S, JsonElement J)> Call(HttpMethod m, string url, object? body = null, HttpClient? c = null)
    {
        // A null body sends no content at all, not a JSON null.
        var r = await (c ?? f.Admin).SendAsync(new HttpRequestMessage(m, url) { Content = body == null ? null : JsonContent.Create(body) });
        return (r.StatusCode, await r.Json());
    }
    async Task<JsonElement> J(HttpMethod m, string url, object? body = null) => (await Call(m, url, body)).J;
    /// <summary>
    /// Statuses must be listed in order, because each PUT may only move to a neighbouring status.
    /// </summary>
    async Task Walk(int id, params string[] to) { foreach (var s in to) Assert.True(Ok(await J(Put, $"/api/admin/meetings/{id}/status", new { status = s }))); }
    /// <summary>
    /// A null deptId clears the cadre's department.
    /// </summary>
    Task SetDept(int cadreId, int? deptId) => AccountTests.DbAsync(f, async db => (await db.Cadres.FirstAsync(x => x.Id == cadreId)).DeptId = deptId);
    /// <summary>
    /// Finds a department id by its code; First throws if no department has that code.
    /// </summary>
    async Task<int> DeptId(string code) => (await J(Get, "/api/depts")).EnumerateArray().First(d => d.GetProperty("code").GetString() == code).GetProperty("id").GetInt32();

    [Fact]
    public async Task Lists_DeptsMeetingsHealth()
    {
        var mid = await TestData.CreateMeetingAsync(f.Admin);
        await TestData.AddCadreAsync(f.Admin, mid);
        Assert.True(await DeptId("yichu") > 0);
        var m = (await J(Get, "/api/meetings")).EnumerateArray().Single(x => x.GetProperty("id").GetInt32() == mid);
        // A new meeting is draft with one cadre counted, and its default secret level shows as two
        // stars.
        Assert.Equal((1, "draft", "★★"), (m.GetProperty("cadreCount").GetInt32(), m.GetProperty("status").GetString(), m.GetProperty("secretStars").GetString()));
        var h = await J(Get, "/api/health");
        Assert.True(Ok(h) && h.GetProperty("nameCheckPass").GetBoolean());
        // Health must report charset utf8mb4 and zero badTables.
        Assert.Equal(("utf8mb4", 0), (h.GetProperty("charset").GetString(), h.GetProperty("badTables").GetInt32()));
        Assert.Equal(HttpStatusCode.NotFound, (await Call(Get, "/api/meetings/999999/cadres")).S);
        // Each of these read routes needs a login, so the anonymous client gets 401.
        foreach (var url in new[] { "/api/depts", "/api/meetings", "/api/health", $"/api/meetings/{mid}/cadres" })
            Assert.Equal(HttpStatusCode.Unauthorized, (await f.Client().GetAsync(url)).StatusCode);
    }

    [Fact]
    public async Task MeetingCadres_OwnDeptAccountSeesOwnDeptOnly()
    {
        var mid = await TestData.CreateMeetingAsync(f.Admin);
        var a = await TestData.AddCadreAsync(f.Admin, mid);
        var b = await TestData.AddCadreAsync(f.Admin, mid);
        // departments set as test data (an .lrmx import sets one from 呈报单位)
        await SetDept(a, await DeptId("yichu"));
        await SetDept(b, await DeptId("erchu"));
        var own = (await AccountTests.UserAsync(f, ScopeGuard.OwnDept)).C;
        var all = (await AccountTests.UserAsync(f, ScopeGuard.AllDepts)).C;
        // The roster keeps the order cadres were added, a then b. The own-department account sees
        // only a; the all-departments account sees both.
        Assert.Equal(new[] { a }, Ids((await Call(Get, $"/api/meetings/{mid}/cadres", null, own)).J));
        Assert.Equal(new[] { a, b }, Ids((await Call(Get, $"/api/meetings/{mid}/cadres", null, all)).J));
    }

    [Fact]
    public async Task Meetings_CreateEditDelete()
    {
        var name = "会议" + Guid.NewGuid().ToString("N")[..8];
        // A blank name is refused, and type changwei without its extra field is refused with a
        // message naming 届次. A valid shuji meeting with secret 绝密 then shows three stars.
        Assert.Contains("不能为空", Msg(await J(Post, "/api/admin/meetings", new { type = "shuji", name = " " })));
        Assert.Contains("届次", Msg(await J(Post, "/api/admin/meetings", new { type = "changwei", name })));
        var j = await J(Post, "/api/admin/meetings", new { type = "shuji", name, secret = "绝密" });
        var id = j.GetProperty("meetingId").GetInt32();
        // Names are unique across meeting types: the same name with type buwu is refused.
        Assert.Contains("已存在", Msg(await J(Post, "/api/admin/meetings", new { type = "buwu", name })));
        Assert.True(Ok(await J(Put, $"/api/admin/meetings/{id}", new { name = name + "改", place = "三楼" })));
        var m = (await J(Get, "/api/meetings")).EnumerateArray().Single(x => x.GetProperty("id").GetInt32() == id);
        Assert.Equal((name + "改", "三楼", "★★★"), (m.GetProperty("name").GetString(), m.GetProperty("place").GetString(), m.GetProperty("secretStars").GetString()));
        Assert.True(Ok(await J(Del, $"/api/admin/meetings/{id}")));
        Assert.DoesNotContain(id, Ids(await J(Get, "/api/meetings")));
        // Deleting the same meeting a second time reports ok false.
        Assert.False(Ok(await J(Del, $"/api/admin/meetings/{id}")));
    }

    [Fact]
    public async Task MeetingStatus_FollowsGuard_RegisteredAndArchivedLocked()
    {
        var id = await TestData.CreateMeetingAsync(f.Admin);
        var cid = await TestData.AddCadreAsync(f.Admin, id);
        // From draft only reviewing is allowed, and the 409 body lists it under allowed.
        var (s, j) = await Call(Put, $"/api/admin/meetings/{id}/status", new { status = "delivered" });
        Assert.Equal(HttpStatusCode.Conflict, s);
        Assert.Equal("reviewing", j.GetProperty("allowed")[0].GetString());
        Assert.Contains("状态非法", Msg(await J(Put, $"/api/admin/meetings/{id}/status", new { status = "done" })));
        // The general PUT can also change status under the same neighbour rule: ongoing is refused
        // from draft, reviewing is accepted.
        Assert.Equal(HttpStatusCode.Conflict, (await Call(Put, $"/api/admin/meetings/{id}", new { status = "ongoing" })).S);
        Assert.True(Ok(await J(Put, $"/api/admin/meetings/{id}", new { status = "reviewing" })));
        await Walk(id, "delivered", "ongoing");
        // An ongoing meeting cannot be deleted.
        Assert.Contains("已上会", Msg(await J(Del, $"/api/admin/meetings/{id}")));
        await Walk(id, "registered");
        // Four writes to a meeting's content. Each must give 409 once results are registered, and
        // succeed again after the meeting steps back to ongoing.
        var writes = new (HttpMethod, string, object)[]
        {
            (Put, $"/api/admin/meetings/{id}", new { place = "五楼" }),
            (Post, $"/api/admin/cadres/{cid}/notes", new { meetingId = id, content = "批注" }),
            (Put, $"/api/admin/meetings/{id}/cadres/{cid}/result", new { result = "passed" }),
            (Put, $"/api/admin/meetings/{id}/cadre-order", new { cadreIds = new[] { cid } }),
        };
        foreach (var (m, url, body) in writes) Assert.Equal(HttpStatusCode.Conflict, (await Call(m, url, body)).S);
        await Walk(id, "archived");
        // An archived meeting refuses edits with a message pointing to unarchive. Unarchive
        // returns it to registered, and a second unarchive is refused because the meeting is no
        // longer archived.
        Assert.Contains("撤回归档", Msg((await Call(Put, $"/api/admin/meetings/{id}", new { place = "五楼" })).J));
        Assert.Equal("registered", (await J(Post, $"/api/admin/meetings/{id}/unarchive")).GetProperty("status").GetString());
        Assert.Contains("只有", Msg(await J(Post, $"/api/admin/meetings/{id}/unarchive")));
        // Registered back to ongoing is a move to a neighbouring status, after which the same
        // writes succeed.
        await Walk(id, "ongoing");
        foreach (var (m, url, body) in writes) Assert.True(Ok((await Call(m, url, body)).J));
    }

    [Fact]
    public async Task Depts_CreateEditDelete_KeepsDeptWithCadres()
    {
        var name = "处室" + Guid.NewGuid().ToString("N")[..8];
        Assert.Contains("不能为空", Msg(await J(Post, "/api/admin/depts", new { name = " " })));
        // A random code as well as a random name keeps runs apart.
        var id = (await J(Post, "/api/admin/depts", new { name, code = "c" + Guid.NewGuid().ToString("N")[..8] })).GetProperty("id").GetInt32();
        Assert.Contains("已存在", Msg(await J(Post, "/api/admin/depts", new { name })));
        Assert.True(Ok(await J(Put, $"/api/admin/depts/{id}", new { leader = "孙某" })));
        Assert.Equal("孙某", (await J(Get, "/api/depts")).EnumerateArray().Single(d => d.GetProperty("id").GetInt32() == id).GetProperty("leader").GetString());
        var cid = await TestData.AddCadreAsync(f.Admin, await TestData.CreateMeetingAsync(f.Admin));
        await SetDept(cid, id);
        // A department with a cadre in it cannot be deleted; once the cadre's department is
        // cleared, the delete goes through.
        Assert.Contains("在册干部", Msg(await J(Del, $"/api/admin/depts/{id}")));
        await SetDept(cid, null);
        Assert.True(Ok(await J(Del, $"/api/admin/depts/{id}")));
        Assert.DoesNotContain(id, Ids(await J(Get, "/api/depts")));
    }

    [Fact]
    public async Task Notes_AddListDelete()
    {
        var mid = await TestData.CreateMeetingAsync(f.Admin);
        var url = $"/api/admin/cadres/{await TestData.AddCadreAsync(f.Admin, mid)}/notes";
        Assert.Contains("不能为空", Msg(await J(Post, url, new { content = " " })));
        // meetingId is optional for a note; an unknown cadre id is refused.
        Assert.Contains("干部不存在", Msg(await J(Post, "/api/admin/cadres/999999/notes", new { content = "x" })));
        // Content is trimmed when saved, and the author is the admin account's display name.
        var nid = (await J(Post, url, new { meetingId = mid, fieldName = "resume", content = " 需核实 " })).GetProperty("id").GetInt32();
        var n = (await J(Get, url)).EnumerateArray().Single();
        Assert.Equal((nid, "需核实", "系统管理员"), (n.GetProperty("id").GetInt32(), n.GetProperty("content").GetString(), n.GetProperty("author").GetString()));
        Assert.True(Ok(await J(Del, $"/api/admin/notes/{nid}")));
        Assert.Empty((await J(Get, url)).EnumerateArray());
        Assert.False(Ok(await J(Del, $"/api/admin/notes/{nid}")));
    }

    [Fact]
    public async Task Result_OnlyForRosterAndKnownValues()
    {
        var mid = await TestData.CreateMeetingAsync(f.Admin);
        var cid = await TestData.AddCadreAsync(f.Admin, mid);
        var other = await TestData.CreateMeetingAsync(f.Admin);
        // A result can only be set for a cadre on that meeting's roster and to a known value. The
        // vote is stored as given.
        Assert.Contains("名单内", Msg(await J(Put, $"/api/admin/meetings/{other}/cadres/{cid}/result", new { result = "passed" })));
        Assert.Contains("非法", Msg(await J(Put, $"/api/admin/meetings/{mid}/cadres/{cid}/result", new { result = "maybe" })));
        Assert.True(Ok(await J(Put, $"/api/admin/meetings/{mid}/cadres/{cid}/result", new { result = "passed", vote = "同意9" })));
        var row = (await J(Get, $"/api/meetings/{mid}/cadres")).EnumerateArray().Single();
        Assert.Equal(("passed", "同意9"), (row.GetProperty("result").GetString(), row.GetProperty("vote").GetString()));
    }

    [Fact]
    public async Task CadreOrder_MustMatchRoster()
    {
        var mid = await TestData.CreateMeetingAsync(f.Admin);
        int a = await TestData.AddCadreAsync(f.Admin, mid), b = await TestData.AddCadreAsync(f.Admin, mid);
        var x = await TestData.AddCadreAsync(f.Admin, await TestData.CreateMeetingAsync(f.Admin));
        var url = $"/api/admin/meetings/{mid}/cadre-order";
        // Checked in this order: empty list, wrong count, duplicate id, cadre from another
        // meeting. None of them changes the stored order.
        Assert.Contains("为空", Msg(await J(Put, url, new { cadreIds = Array.Empty<int>() })));
        Assert.Contains("人数不一致", Msg(await J(Put, url, new { cadreIds = new[] { a } })));
        Assert.Contains("重复", Msg(await J(Put, url, new { cadreIds = new[] { a, a } })));
        Assert.Contains("不在本场", Msg(await J(Put, url, new { cadreIds = new[] { a, x } })));
        Assert.Equal(new[] { a, b }, Ids(await J(Get, $"/api/meetings/{mid}/cadres")));
        // A full permutation of the roster is accepted, and the roster GET then follows it.
        Assert.True(Ok(await J(Put, url, new { cadreIds = new[] { b, a } })));
        Assert.Equal(new[] { b, a }, Ids(await J(Get, $"/api/meetings/{mid}/cadres")));
    }

    [Fact]
    public async Task Merge_SameNameCadres()
    {
        var name = TestData.Name("周");
        int m1 = await TestData.CreateMeetingAsync(f.Admin), m2 = await TestData.CreateMeetingAsync(f.Admin);
        // Two imports of one name with different births, on two meetings, give two cadres; other
        // has a different name.
        var keep = (await TestData.ImportLrmxAsync(f.Admin, m1, TestData.LrmxXml(name, birth: "198001"))).GetProperty("cadreId").GetInt32();
        var src = (await TestData.ImportLrmxAsync(f.Admin, m2, TestData.LrmxXml(name, birth: "198105"))).GetProperty("cadreId").GetInt32();
        var other = await TestData.AddCadreAsync(f.Admin, m1);
        var yichu = await DeptId("yichu");
        await SetDept(src, yichu);
        Assert.True(Ok(await J(Post, $"/api/admin/cadres/{src}/notes", new { meetingId = m2, content = "同一人" })));
        // Merging needs equal names and two different records.
        Assert.Contains("姓名相同", Msg(await J(Post, $"/api/admin/cadres/{other}/merge", new { intoId = keep })));
        Assert.Contains("同一条", Msg(await J(Post, $"/api/admin/cadres/{keep}/merge", new { intoId = keep })));
        // Birth and nation in the body choose the kept values. Afterwards the row shows birth
        // 198105 and nation 汉族.
        var j = await J(Post, $"/api/admin/cadres/{src}/merge", new { intoId = keep, birth = "198105", nation = "回族" });
        Assert.True(Ok(j));
        // moved summarises what was carried to keep, with counts: one note, one material and one
        // roster entry moved.
        var moved = j.GetProperty("moved").GetString()!;
        Assert.Contains("批注1", moved);
        Assert.Contains("材料1", moved);
        Assert.Contains("名单改挂1", moved);
        Assert.DoesNotContain("简历", moved);   // same resume text is not copied twice
        // On m2 the roster now shows keep where src was.
        var row = (await J(Get, $"/api/meetings/{m2}/cadres")).EnumerateArray().Single();
        Assert.Equal((keep, "198105", "汉族"), (row.GetProperty("id").GetInt32(), row.GetProperty("birth").GetString(), row.GetProperty("nation").GetString()));
        Assert.Single((await J(Get, $"/api/admin/cadres/{keep}/notes")).EnumerateArray());
        // src is gone after the merge, so merging it again reports that it does not exist.
        Assert.Contains("不存在", Msg(await J(Post, $"/api/admin/cadres/{src}/merge", new { intoId = keep })));
        var own = (await AccountTests.UserAsync(f, ScopeGuard.OwnDept)).C;
        Assert.Equal(new[] { keep }, Ids((await Call(Get, $"/api/meetings/{m1}/cadres", null, own)).J));   // department filled from the merged record
    }

    [Fact]
    public async Task Merge_BothOnOneMeeting_DropsSourceT30AndReceipt()
    {
        var name = TestData.Name("吴");
        var m = await TestData.CreateMeetingAsync(f.Admin);
        var keep = (await TestData.ImportLrmxAsync(f.Admin, m, TestData.LrmxXml(name, birth: "198001"))).GetProperty("cadreId").GetInt32();
        var src = (await TestData.ImportLrmxAsync(f.Admin, m, TestData.LrmxXml(name, birth: "198105"))).GetProperty("cadreId").GetInt32();
        // Adds a t30 read receipt on the same meeting for each record, besides the t30 material
        // each import creates.
        await AccountTests.DbAsync(f, db =>
        {
            foreach (var c in new[] { keep, src })
                db.ReadReceipts.Add(new ReadReceipt { MeetingId = m, CadreId = c, MaterialType = "t30", PadNo = "PAD-01", ReadAt = DateTime.Now, ImportedAt = DateTime.Now });
            return Task.CompletedTask;
        });
        var j = await J(Post, $"/api/admin/cadres/{src}/merge", new { intoId = keep });
        Assert.True(Ok(j));
        // keep already has its own t30 on this meeting, so no material is reported moved, and
        // src's duplicate roster entry is dropped.
        Assert.DoesNotContain("材料", j.GetProperty("moved").GetString());
        Assert.Contains("名单去重1", j.GetProperty("moved").GetString());
        Assert.Equal(new[] { keep }, Ids(await J(Get, $"/api/meetings/{m}/cadres")));
        await AccountTests.DbAsync(f, async db =>
        {
            // Exactly one t30 material and one receipt remain for the meeting, both on keep, so
            // src's were dropped rather than moved.
            Assert.Equal(keep, (await db.Materials.SingleAsync(x => x.MeetingId == m && x.Type == "t30")).CadreId);
            Assert.Equal(keep, (await db.ReadReceipts.SingleAsync(x => x.MeetingId == m)).CadreId);
        });
    }
}

public class MeetingGuardTests
{
    [Fact]
    public void Transitions_OnlyToNeighbouringStatus()
    {
        // For every pair in All, a transition is allowed exactly when the two are adjacent in the
        // array, in either direction. For example, index 1 to 2 or 2 to 1 is allowed, but 1 to 3
        // or 1 to 1 is not.
        var all = MeetingStatus.All;
        for (var i = 0; i < all.Length; i++)
            for (var k = 0; k < all.Length; k++)
                Assert.Equal(Math.Abs(i - k) == 1, MeetingGuard.CanTransition(all[i], all[k]));
        // An unknown status can go nowhere and has no allowed next steps.
        Assert.False(MeetingGuard.CanTransition("unknown", "draft"));
        Assert.Empty(MeetingGuard.AllowedNext("unknown"));
        // The denial message uses the display names of both statuses and lists the allowed next
        // step.
        Assert.Equal("不能从「筹备中」直接变更为「已下发」（允许的下一步：材料已审核）", MeetingGuard.TransitionDenied("draft", "delivered"));
    }

    [Fact]
    public void Writable_UntilResultsRegistered()
    {
        string? Deny(string s) => MeetingGuard.CheckWritable(new Meeting { Status = s });
        // CheckWritable returns null, meaning allowed, only for the first four statuses in All;
        // from index 4 on it returns a reason.
        foreach (var s in MeetingStatus.All) Assert.Equal(!MeetingStatus.All[4..].Contains(s), Deny(s) == null);
        Assert.Contains("会议召开中", Deny("registered"));
        Assert.Contains("撤回归档", Deny("archived"));
        // Status matching is case-sensitive: Draft is not draft, so it is denied with the raw
        // value in the message.
        Assert.Contains("Draft", Deny("Draft"));
    }
}
