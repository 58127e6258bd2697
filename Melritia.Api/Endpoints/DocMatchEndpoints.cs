/*
 * Exposes three admin endpoints that compare the names found in appointment document files with a
 * meeting's cadre roster. The report and auto-match endpoints share one path: LoadAsync fetches
 * the document and the roster, DocNameMatcher reads the file and sorts names into matched,
 * ambiguous and unknown, and T30IdsAsync supplies the cadres who have a "t30" material. Auto-match
 * also replaces the document's stored cadre links and writes an audit entry. Precheck runs the
 * same matching over every document of one meeting and gathers a flat list of error and warn items
 * without changing any data.
 */
using System.IO;
using System.Linq.Expressions;
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;
using Melritia.Domain.Entities;
using Melritia.Infrastructure;

namespace Melritia.Api.Endpoints;

/// <summary>任免文件 ↔ 干部 的匹配 + 版本预检</summary>
public static class DocMatchEndpoints
{
    public static void MapDocMatchEndpoints(this WebApplication app)
    {
        // ---------------------------------------------------------------
        // 任免文件：读原文按姓名匹配
        //    返回三类结果，留给前端确认：
        //    · matched    名字唯一对上了的
        //    · ambiguous  同一个名字对上了好几个人（有人同名）
        //    · unmatched  文件里有、但本场会议名单里没有的姓名
        // ---------------------------------------------------------------
        app.MapGet("/api/admin/appointdocs/{id:int}/match-report", async (
            int id, MelritiaDbContext db, IWebHostEnvironment env) =>
        {
            // A non-null err means doc is null and the list is empty, so the null-forgiving uses
            // of doc below depend on this return coming first.
            var (doc, cads, err) = await LoadAsync(id, db, env);
            // Failures come back as HTTP 200 with ok = false and a message, not as an error status
            // code.
            if (err is not null) return Results.Ok(new { ok = false, msg = err });

            // Stored file paths are relative to the App_Data folder under the content root, the
            // same base that LoadAsync used to check that the file exists.
            var r = DocNameMatcher.Match(Path.Combine(env.ContentRootPath, "App_Data", doc!.FilePath!), cads.Select(c => (c.Id, c.Name)));
            // This set holds the cadres of the document's meeting who have a t30 material, and it
            // drives the linked, unlinked and absent fields below.
            var t30 = await T30IdsAsync(db, doc!.MeetingId);

            return Results.Ok(new
            {
                ok = true,
                textOk = r.TextOk,
                error = r.Error,
                textLength = r.TextLength,
                // 在文件里出现了的；linked = 该人是否已上传任免审批表
                matched = r.InFile.Select(x => new
                {
                    id = x.Id, name = x.Name, deptId = cads.First(c => c.Id == x.Id).DeptId, linked = t30.Contains(x.Id),
                }),
                ambiguous = r.Ambiguous.Select(x => new { name = x.Name, ids = x.Ids }),
                // 文件里出现、但不在名单上的姓名
                unmatchedNames = r.UnknownNames,
                // 有任免审批表，但名字没出现在文件里的人
                unlinked = cads.Where(c => t30.Contains(c.Id) && r.InFile.All(x => x.Id != c.Id))
                               .Select(c => new { id = c.Id, name = c.Name }).ToList(),
                // 文件里有，但还没有任免审批表的人
                absent = r.InFile.Where(x => !t30.Contains(x.Id))
                                 .Select(x => new { id = x.Id, name = x.Name }).ToList(),
                linkedCount = await db.AppointDocCadres.CountAsync(x => x.DocId == id),
            });
        }).RequireAuthorization();

        // 自动匹配：按姓名唯一对上的 → 直接建关联；同名、文件外有、名单外有 → 留给页面人工确认
        app.MapPost("/api/admin/appointdocs/{id:int}/auto-match", async (int id, ClaimsPrincipal p,
            MelritiaDbContext db, IWebHostEnvironment env) =>
        {
            // This uses the same loading and validation as the report endpoint, so both endpoints
            // reject the same missing records and missing files.
            var (doc, cads, err) = await LoadAsync(id, db, env);
            if (err is not null) return Results.Ok(new { ok = false, msg = err });

            var r = DocNameMatcher.Match(Path.Combine(env.ContentRootPath, "App_Data", doc!.FilePath!), cads.Select(c => (c.Id, c.Name)));
            // This check runs before any links are removed, so a file that cannot be read leaves
            // the document's existing links untouched.
            if (!r.TextOk) return Results.Ok(new { ok = false, msg = r.Error ?? "无法读取文件内容，请在「人员」里手动勾选" });

            // The existing links are replaced wholesale. Ambiguous and unknown names get no link,
            // so any manual choices made earlier for those names are dropped as well.
            var olds = await db.AppointDocCadres.Where(x => x.DocId == id).ToListAsync();
            db.AppointDocCadres.RemoveRange(olds);
            var sort = 1;
            // Sort numbers start at 1 and follow the order of r.InFile, so three matched cadres
            // get Sort 1, 2 and 3.
            foreach (var x in r.InFile) db.AppointDocCadres.Add(new AppointDocCadre { DocId = id, CadreId = x.Id, Sort = sort++ });

            var t30 = await T30IdsAsync(db, doc!.MeetingId);
            // Audit calls SaveChangesAsync, and that single save also commits the removals and
            // additions staged above. Without it the new links would never be stored.
            await Audit(db, p, "任免文件自动匹配", (doc.DocNo ?? "#" + id) + " " + doc.Title,
                $"匹配到 {r.InFile.Count} 人；同名待确认 {r.Ambiguous.Count}；文件内库外姓名 {r.UnknownNames.Count}");

            return Results.Ok(new
            {
                ok = true,
                msg = $"已按姓名自动匹配 {r.InFile.Count} 人",
                matched = r.InFile.Select(x => new { id = x.Id, name = x.Name, linked = t30.Contains(x.Id) }),
                ambiguous = r.Ambiguous.Select(x => new { name = x.Name, ids = x.Ids }),
                unmatchedNames = r.UnknownNames,
                unlinked = cads.Where(c => t30.Contains(c.Id) && r.InFile.All(x => x.Id != c.Id))
                               .Select(c => new { id = c.Id, name = c.Name }).ToList(),
                // 文件里有，但还没有任免审批表的人
                absent = r.InFile.Where(x => !t30.Contains(x.Id)).Select(x => new { id = x.Id, name = x.Name }).ToList(),
            });
        }).RequireAuthorization();

        // ---------------------------------------------------------------
        // 版本预检（只列清单让人改）
        // ---------------------------------------------------------------
        app.MapPost("/api/admin/packages/precheck", async (PrecheckReq req, MelritiaDbContext db, IWebHostEnvironment env) =>
        {
            // A soft-deleted meeting (IsDeleted not 0) is reported as not existing.
            var m = await db.Meetings.FirstOrDefaultAsync(x => x.Id == req.meetingId && x.IsDeleted == 0);
            if (m is null) return Results.Ok(new { ok = false, msg = "会议不存在" });

            // The roster is the meeting's MeetingCadres rows joined to Cadres, holding only each
            // cadre's id and name.
            var cads = await (from mc in db.MeetingCadres.Where(x => x.MeetingId == m.Id)
                              join c in db.Cadres on mc.CadreId equals c.Id
                              select new { c.Id, c.Name }).ToListAsync();
            var cadreTuples = cads.Select(x => (x.Id, x.Name)).ToList();

            // 干部和单位的对照
            var deptOfCadre = await db.Cadres.Where(c => cadreTuples.Select(t => t.Id).Contains(c.Id))
                                .Select(c => new { c.Id, c.DeptId })
                                .ToDictionaryAsync(x => x.Id, x => x.DeptId);

            var t30 = await T30IdsAsync(db, m.Id);

            // 本场会议的全部任免文件
            var docs = await db.AppointDocs.Where(x => x.MeetingId == m.Id && x.IsDeleted == 0).ToListAsync();
            // This holds every department, enabled or not. It is used only to label messages.
            var depts = await db.Depts.ToDictionaryAsync(x => x.Id, x => x.Name);

            var issues = new List<object>();
            // Ids are added only from documents whose text was readable, so an unreadable file's
            // people can later show up as t30NotInDoc.
            var covered = new HashSet<int>();           // 所有任免文件里提到过的人（判断「文件里有他但没有任免审批表」用）
            var fileBase = Path.Combine(env.ContentRootPath, "App_Data");

            foreach (var d in docs)
            {
                // The label falls back to "整会" when the document has no DeptId or the id is not in
                // depts. For example, DeptId 7 with no department 7 gives "整会".
                var unit = d.DeptId is int u && depts.ContainsKey(u) ? depts[u] : "整会";
                var who = unit + " " + (d.DocNo ?? d.Title ?? ("#" + d.Id));

                // A missing file is counted as an error and skips all further checks for that
                // document.
                if (string.IsNullOrWhiteSpace(d.FilePath) || !File.Exists(Path.Combine(fileBase, d.FilePath)))
                {
                    issues.Add(new { level = "error", kind = "fileMissing", msg = $"{who}：记录的任免文件在磁盘上找不到" });
                    continue;
                }

                // 只拿名单里、且属于这个单位的人来撞
                var pool = d.DeptId is int dd ? cadreTuples.Where(t => deptOfCadre.TryGetValue(t.Id, out var cd) && cd == dd).ToList() : cadreTuples;
                var r = DocNameMatcher.Match(Path.Combine(fileBase, d.FilePath), pool);

                if (!r.TextOk) { issues.Add(new { level = "warn", kind = "textUnreadable", msg = $"{who}：{r.Error}" }); continue; }
                foreach (var x in r.InFile) covered.Add(x.Id);

                if (r.InFile.Count == 0)
                    issues.Add(new { level = "error", kind = "noMatch", msg = $"{who}：文件里没有出现任何本场上会干部的姓名，可能传错文件" });
                if (r.UnknownNames.Count > 0)
                    issues.Add(new { level = "warn", kind = "unknownName", msg = $"{who}：文件里出现名单外姓名（{string.Join("、", r.UnknownNames)}），请核对" });
                foreach (var (name, ids) in r.Ambiguous)
                    issues.Add(new { level = "warn", kind = "ambiguous", msg = $"{who}：「{name}」在名单中有 {ids.Count} 人同名，需在「人员」里人工确认" });

                var linked = await db.AppointDocCadres.CountAsync(x => x.DocId == d.Id);
                // With 4 names found in the file, 0 stored links gives notLinked and 3 stored
                // links gives linkMismatch. When no names are found, neither warning is raised
                // because noMatch already covers that case.
                if (linked == 0 && r.InFile.Count > 0)
                    issues.Add(new { level = "warn", kind = "notLinked", msg = $"{who}：还没建立「文件↔人员」关联，点「自动匹配」即可" });
                else if (linked != r.InFile.Count && r.InFile.Count > 0)
                    issues.Add(new { level = "warn", kind = "linkMismatch", msg = $"{who}：已关联 {linked} 人，与文件中的 {r.InFile.Count} 人不一致" });
            }

            // 部务会：每个启用的单位都应有任免文件
            if (m.Type == "buwu")
            {
                // Ordering by Sort makes the deptNoDoc messages come out in department order.
                var enabledDepts = await (from d in db.Depts where d.Enabled == 1 orderby d.Sort select d).ToListAsync();
                // Documents without a DeptId count toward no department's coverage.
                var withDoc = docs.Where(d => d.DeptId != null).Select(d => d.DeptId!.Value).ToHashSet();
                foreach (var dept in enabledDepts.Where(x => !withDoc.Contains(x.Id)))
                    issues.Add(new { level = "error", kind = "deptNoDoc", msg = $"{dept.Name}：还没有上传任免文件" });
            }
            else if (docs.Count == 0)
                issues.Add(new { level = "error", kind = "noDoc", msg = "本场会议还没有上传任免文件" });

            // These two loops compare the t30 set with names found across all documents, in each
            // direction.
            foreach (var c in cadreTuples.Where(c => t30.Contains(c.Id) && !covered.Contains(c.Id)))
                issues.Add(new { level = "warn", kind = "t30NotInDoc", msg = $"{c.Name}：有任免审批表，但任何任免文件里都没提到他" });
            foreach (var c in cadreTuples.Where(c => !t30.Contains(c.Id) && covered.Contains(c.Id)))
                issues.Add(new { level = "warn", kind = "inDocNoT30", msg = $"{c.Name}：任免文件里有他，但没有上传任免审批表" });

            return Results.Ok(new
            {
                ok = true, meeting = m.Name, docs = docs.Count, cadres = cadreTuples.Count,
                count = issues.Count, errors = issues.Count(x => x.GetType().GetProperty("level")!.GetValue(x)!.ToString() == "error"),
                items = issues,
            });
        }).RequireAuthorization();
    }

    // 载入任免文件 + 本场参会人（文件属于某单位时只取该单位的人）；记录不存在 / 文件缺失就告诉调用方
    static async Task<(AppointDoc? doc, List<(int Id, string Name, int? DeptId)> cads, string? err)> LoadAsync(int id, MelritiaDbContext db, IWebHostEnvironment env)
    {
        var doc = await db.AppointDocs.FirstOrDefaultAsync(x => x.Id == id && x.IsDeleted == 0);
        if (doc is null) return (null, new(), "任免文件不存在");
        if (string.IsNullOrWhiteSpace(doc.FilePath)) return (null, new(), "这份任免文件没有文件本体");
        if (!File.Exists(Path.Combine(env.ContentRootPath, "App_Data", doc.FilePath))) return (null, new(), "文件在磁盘上找不到（可能已被替换或删除）");
        var q = from mc in db.MeetingCadres.Where(x => x.MeetingId == doc.MeetingId)
                join c in db.Cadres on mc.CadreId equals c.Id
                select new { c.Id, c.Name, c.DeptId };
        // The filter is added before ToListAsync, so it runs as part of the database query.
        if (doc.DeptId.HasValue) q = q.Where(x => x.DeptId == doc.DeptId.Value);
        var rows = await q.ToListAsync();
        return (doc, rows.Select(x => (x.Id, x.Name, x.DeptId)).ToList(), null);
    }

    /// <summary>
    /// Only materials that are not deleted, have a CadreId and have a non-empty FilePath count.
    /// Distinct followed by ToHashSet gives each cadre id once.
    /// </summary>
    static async Task<HashSet<int>> T30IdsAsync(MelritiaDbContext db, int meetingId) =>
        (await db.Materials.Where(m => m.MeetingId == meetingId && m.CadreId != null && m.Type == "t30" && m.IsDeleted == 0 && m.FilePath != null && m.FilePath != "")
                           .Select(m => m.CadreId!.Value).Distinct().ToListAsync()).ToHashSet();

    /// <summary>
    /// This adds one log row and saves the context. Any other pending changes on db are committed
    /// in the same call.
    /// </summary>
    static async Task Audit(MelritiaDbContext db, ClaimsPrincipal p, string action, string target, string detail)
    {
        // The user name falls back to "—" when the principal has no Name claim. Ip is left empty,
        // and Success is always 1.
        db.AuditLogs.Add(new AuditLog
        {
            At = DateTime.Now,
            UserName = p.FindFirst(ClaimTypes.Name)?.Value ?? "—",
            Action = action, Target = target, Detail = detail, Ip = "", Device = "PC-管理后台", Success = 1,
        });
        await db.SaveChangesAsync();
    }
}
