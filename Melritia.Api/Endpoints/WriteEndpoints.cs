/*
 * Minimal-API endpoints that write admin data: meetings, meeting status, per-cadre notes, recorded
 * meeting results, speaking order, cadre-record merging, appointment-document deletion,
 * departments, and PAD package settings. Each handler loads its entity through the injected
 * MelritiaDbContext and rejects bad input with HTTP 200 and ok=false. Where a meeting is involved,
 * MeetingGuard rules turn a locked meeting into a 409. After a handler saves its own changes, it
 * calls Audit, which adds a log row and saves the context again. Every route requires
 * authorization.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Melritia.Infrastructure;
using Melritia.Domain.Entities;

namespace Melritia.Api.Endpoints;

/// <summary>后台录入/维护接口（需登录 JWT；路径在受保护的 /api/admin/* 下）。</summary>
public static class WriteEndpoints
{
    /// <summary>
    /// Registers every write route on the app; it must run during startup, before the app starts
    /// serving. Handlers take the ClaimsPrincipal only to fill in audit and author fields, and none
    /// of them checks roles.
    /// </summary>
    public static void MapWriteEndpoints(this WebApplication app)
    {
        // ===== 会议 =====
        app.MapPost("/api/admin/meetings", async (MeetingReq req, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db) =>
        {
            // Validation failures come back as HTTP 200 with ok=false and a message, so callers
            // must check the ok flag rather than the status code.
            if (string.IsNullOrWhiteSpace(req.name)) return Results.Ok(new { ok = false, message = "会议名称不能为空" });
            // A null type is checked as the empty string, so a missing type reaches the same
            // rejection as an unknown one.
            if (!Domain.MeetingType.All.Contains(req.type ?? "")) return Results.Ok(new { ok = false, message = "会议类型非法" });

            // 常委会 / 党组会：必须有届次
            if (Domain.MeetingType.HasSessionNo(req.type))
                if (req.sessionNo == null) return Results.Ok(new { ok = false, message = "请填写届次号（如 192 表示第192次）" });
            // Types that do not require a session number may omit it, but any number that is
            // supplied must be at least 1. For example, 0 and -3 are rejected here, while null
            // passes.
            if (req.sessionNo != null && req.sessionNo <= 0) return Results.Ok(new { ok = false, message = "届次号必须是大于 0 的整数" });

            // Only live meetings (IsDeleted == 0) count for the name check. A name held by a
            // soft-deleted meeting can therefore be reused, and the incoming name is trimmed
            // before it is compared.
            if (await db.Meetings.AnyAsync(x => x.IsDeleted == 0 && x.Name == req.name.Trim()))
                return Results.Ok(new { ok = false, message = "会议名称已存在，请勿重复创建" });

            // 「类型+届次」唯一
            if (req.sessionNo != null)
            {
                // The value and type are copied into locals that the following AnyAsync predicate
                // uses. The uniqueness key is the pair, so session 192 may exist once per type.
                var no = req.sessionNo.Value; var ty = req.type;
                if (await db.Meetings.AnyAsync(x => x.IsDeleted == 0 && x.Type == ty && x.SessionNo == no))
                    return Results.Ok(new { ok = false, message = $"该类型下已有第 {no} 次会议，请核对届次号" });
            }

            // A blank secret level defaults to "机密", and SecretStars is derived from the same
            // resolved value so the two never disagree. A blank password level defaults to "B级",
            // and every new meeting starts in "draft".
            var m = new Meeting
            {
                Type = req.type, SessionNo = req.sessionNo, Name = req.name.Trim(), HeldAt = req.heldAt,
                Place = req.place, Host = req.host, Secret = string.IsNullOrWhiteSpace(req.secret) ? "机密" : req.secret,
                SecretStars = StarsFor(string.IsNullOrWhiteSpace(req.secret) ? "机密" : req.secret), PwdLevel = string.IsNullOrWhiteSpace(req.pwdLevel) ? "B级" : req.pwdLevel,
                Status = "draft", BatchNo = req.batchNo, CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now
            };
            // SaveChangesAsync must run before Audit so that m.Id is populated for the response.
            db.Meetings.Add(m);
            await db.SaveChangesAsync();
            // The audit detail prints SessionNo as-is, so a meeting without a session number shows
            // an empty value after "届次=".
            await Audit(db, p, "新建会议", m.Name, $"类型={m.Type} 届次={m.SessionNo}");
            return Results.Ok(new { ok = true, meetingId = m.Id, message = "会议已创建" });
        }).RequireAuthorization();

        // A partial update: null or blank request fields leave the stored values unchanged.
        app.MapPut("/api/admin/meetings/{id:int}", async (int id, MeetingReq req, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db) =>
        {
            // This lookup does not filter on IsDeleted. A soft-deleted meeting can still be found
            // here and then passes through CheckWritable.
            var m = await db.Meetings.FirstOrDefaultAsync(x => x.Id == id);
            if (m is null) return Results.Ok(new { ok = false, message = "会议不存在" });
            // 统一写拦截：会议不可写时拒绝
            var deny = Auth.MeetingGuard.CheckWritable(m);
            // Lock violations use HTTP 409, unlike the validation failures, which use 200 with
            // ok=false.
            if (deny != null) return Results.Json(new { ok = false, message = deny }, statusCode: 409);
            // A blank name means "keep the current name", not "clear it".
            if (!string.IsNullOrWhiteSpace(req.name))
            {
                var newName = req.name.Trim();
                // The duplicate query runs only when the name actually changes, and it excludes
                // this meeting's own row and deleted meetings.
                if (newName != m.Name && await db.Meetings.AnyAsync(x => x.IsDeleted == 0 && x.Name == newName && x.Id != id))
                    return Results.Ok(new { ok = false, message = "会议名称已存在" });
                m.Name = newName;
            }
            // On edit, a session number gets the checks of create: positive, and unique within the
            // meeting's (new) type.
            if (req.sessionNo != null)
            {
                // This mirrors the create-time rule: zero or a negative number is rejected before
                // anything is written.
                if (req.sessionNo <= 0) return Results.Ok(new { ok = false, message = "届次号必须是大于 0 的整数" });
                // Uniqueness is checked against the type the meeting will have after this edit. If
                // the request carries a valid type, that type is used; otherwise the stored type
                // is used, because the type itself is assigned further below.
                var ty = !string.IsNullOrWhiteSpace(req.type) && Domain.MeetingType.All.Contains(req.type) ? req.type : m.Type;
                if (await db.Meetings.AnyAsync(x => x.IsDeleted == 0 && x.Type == ty && x.SessionNo == req.sessionNo && x.Id != id))
                    return Results.Ok(new { ok = false, message = $"该类型下已有第 {req.sessionNo} 次会议，请核对届次号" });
                // The session number can be set or changed here but never cleared, because a null
                // in the request skips this block.
                m.SessionNo = req.sessionNo;
            }
            if (req.heldAt != null) m.HeldAt = req.heldAt;
            if (req.place != null) m.Place = req.place;
            if (req.host != null) m.Host = req.host;
            // The star string is recomputed together with the secret level so that it stays
            // consistent. A blank secret leaves both fields unchanged.
            if (!string.IsNullOrWhiteSpace(req.secret)) { m.Secret = req.secret; m.SecretStars = StarsFor(req.secret); }
            if (!string.IsNullOrWhiteSpace(req.pwdLevel)) m.PwdLevel = req.pwdLevel;
            // An unrecognised type is ignored silently here, whereas create rejects it.
            if (!string.IsNullOrWhiteSpace(req.type) && Domain.MeetingType.All.Contains(req.type)) m.Type = req.type;
            // 状态：走状态机（专用端点 /status 也是同一套规则）
            if (!string.IsNullOrWhiteSpace(req.status) && req.status != m.Status)
            {
                // A status equal to the current one skips this whole block, so re-sending the same
                // status is accepted without an error.
                if (!Domain.MeetingStatus.All.Contains(req.status))
                    return Results.Ok(new { ok = false, message = "状态非法" });
                // The 409 response includes the statuses reachable from the current one, so the
                // client can offer valid choices.
                if (!Auth.MeetingGuard.CanTransition(m.Status, req.status))
                    return Results.Json(new { ok = false, message = Auth.MeetingGuard.TransitionDenied(m.Status, req.status), allowed = Auth.MeetingGuard.AllowedNext(m.Status) }, statusCode: 409);
                var oldSt = m.Status;
                m.Status = req.status;
                // Audit calls SaveChangesAsync on the shared context. The field and status edits
                // made above are therefore persisted at this point, before the "编辑会议" save below.
                await Audit(db, p, "变更会议状态", m.Name, $"{Domain.MeetingStatus.Label(oldSt)} → {Domain.MeetingStatus.Label(m.Status)}（随编辑保存）");
            }
            m.UpdatedAt = DateTime.Now;
            await db.SaveChangesAsync();
            // One edit can write two audit rows: a status-change row, if the status moved, and
            // this general edit row.
            await Audit(db, p, "编辑会议", m.Name, null);
            return Results.Ok(new { ok = true, message = "会议已保存" });
        }).RequireAuthorization();

        app.MapDelete("/api/admin/meetings/{id:int}", async (int id, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db) =>
        {
            var m = await db.Meetings.FirstOrDefaultAsync(x => x.Id == id && x.IsDeleted == 0);
            if (m is null) return Results.Ok(new { ok = false, message = "会议不存在或已删除" });
            // Meetings whose status is in the Held set cannot be deleted. Draft or otherwise
            // unheld meetings can be.
            if (Domain.MeetingStatus.Held.Contains(m.Status))
                return Results.Ok(new { ok = false, message = "已上会的会议不允许删除，请先归档确认" });
            m.IsDeleted = 1; m.UpdatedAt = DateTime.Now;
            await db.SaveChangesAsync();
            await Audit(db, p, "删除会议", m.Name, "已移入回收站");
            return Results.Ok(new { ok = true, message = "已删除（可在回收站恢复，操作已留痕）" });
        }).RequireAuthorization();

        // ===== 会议状态变更（走状态机） =====
        app.MapPut("/api/admin/meetings/{id:int}/status", async (int id, StatusReq req, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db) =>
        {
            var m = await db.Meetings.FirstOrDefaultAsync(x => x.Id == id);
            if (m is null) return Results.Ok(new { ok = false, message = "会议不存在" });
            // A null status is checked as the empty string and rejected as invalid before
            // CanTransition ever sees it.
            if (!Domain.MeetingStatus.All.Contains(req.status ?? "")) return Results.Ok(new { ok = false, message = "状态非法" });
            if (!Auth.MeetingGuard.CanTransition(m.Status, req.status))
                return Results.Json(new { ok = false, message = Auth.MeetingGuard.TransitionDenied(m.Status, req.status), allowed = Auth.MeetingGuard.AllowedNext(m.Status) }, statusCode: 409);
            // The old status is captured before it is overwritten so that the audit line can show
            // "old → new" labels.
            var old = m.Status; m.Status = req.status; m.UpdatedAt = DateTime.Now;
            await db.SaveChangesAsync();
            await Audit(db, p, "变更会议状态", m.Name, $"{Domain.MeetingStatus.Label(old)} → {Domain.MeetingStatus.Label(m.Status)}");
            return Results.Ok(new { ok = true, status = m.Status, label = Domain.MeetingStatus.Label(m.Status) });
        }).RequireAuthorization();

        // ===== 撤回归档：已归档 → 结果已登记 =====
        app.MapPost("/api/admin/meetings/{id:int}/unarchive", async (int id, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db) =>
        {
            // This endpoint assigns the status directly instead of going through CanTransition.
            // Its only gate is that the current status is exactly "archived", and it always moves
            // the meeting to "registered".
            var m = await db.Meetings.FirstOrDefaultAsync(x => x.Id == id && x.IsDeleted == 0);
            if (m is null) return Results.Ok(new { ok = false, message = "会议不存在" });
            if (m.Status != "archived") return Results.Ok(new { ok = false, message = "只有「已归档」的会议需要撤回归档，当前是「" + Domain.MeetingStatus.Label(m.Status) + "」" });
            m.Status = "registered"; m.UpdatedAt = DateTime.Now;
            await db.SaveChangesAsync();
            await Audit(db, p, "撤回归档", m.Name, "已归档 → 结果已登记");
            return Results.Ok(new { ok = true, status = m.Status, label = Domain.MeetingStatus.Label(m.Status), message = "已撤回归档" });
        }).RequireAuthorization();

        // ===== 批注（单条笔记） =====
        app.MapPost("/api/admin/cadres/{cadreId:int}/notes", async (int cadreId, NoteReq req, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db) =>
        {
            // Content is checked for blanks first and is stored trimmed below, so whitespace-only
            // notes never reach the database.
            if (string.IsNullOrWhiteSpace(req.content)) return Results.Ok(new { ok = false, message = "批注内容不能为空" });
            var cadre = await db.Cadres.FirstOrDefaultAsync(x => x.Id == cadreId);
            if (cadre is null) return Results.Ok(new { ok = false, message = "干部不存在" });
            // 批注跟随所属会议的写锁
            var deny = await MeetingWriteDeny(db, req.meetingId);
            if (deny != null) return Results.Json(new { ok = false, message = deny }, statusCode: 409);
            var n = new CadreNote
            {
                CadreId = cadreId, MeetingId = req.meetingId, FieldName = req.fieldName,
                Content = req.content.Trim(), Source = req.source ?? "admin",
                Author = p.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value ?? "—",
                CreatedAt = DateTime.Now
            };
            db.CadreNotes.Add(n);
            await db.SaveChangesAsync();
            await Audit(db, p, "新增批注", cadre.Name, n.Content);
            // The timestamp is returned pre-formatted to the minute, in the same format that the
            // list endpoint below uses.
            return Results.Ok(new { ok = true, id = n.Id, author = n.Author, at = n.CreatedAt.ToString("yyyy-MM-dd HH:mm"), message = "批注已保存" });
        }).RequireAuthorization();

        // This returns every note for the cadre, across all meetings, in insertion order by Id. A
        // cadre that does not exist produces an empty list rather than an error.
        app.MapGet("/api/admin/cadres/{cadreId:int}/notes", async (int cadreId, MelritiaDbContext db) =>
            Results.Ok(await db.CadreNotes.Where(x => x.CadreId == cadreId).OrderBy(x => x.Id)
                .Select(x => new { x.Id, x.FieldName, x.Content, x.Source, x.Author, at = x.CreatedAt.ToString("yyyy-MM-dd HH:mm") })
                .ToListAsync())).RequireAuthorization();

        app.MapDelete("/api/admin/notes/{id:int}", async (int id, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db) =>
        {
            var n = await db.CadreNotes.FirstOrDefaultAsync(x => x.Id == id);
            if (n is null) return Results.Ok(new { ok = false, message = "批注不存在" });
            // 批注流锁跟随它所属会议
            var deny = await MeetingWriteDeny(db, n.MeetingId);
            if (deny != null) return Results.Json(new { ok = false, message = deny }, statusCode: 409);
            db.CadreNotes.Remove(n);
            await db.SaveChangesAsync();
            // The audit target is "cadre#" plus the cadre's id, because the cadre entity is not
            // loaded here.
            await Audit(db, p, "删除批注", "cadre#" + n.CadreId, n.Content);
            return Results.Ok(new { ok = true, message = "批注已删除" });
        }).RequireAuthorization();

        // ===== 上会结果登记（写入 meeting_cadre 的 result/vote/remark） =====
        app.MapPut("/api/admin/meetings/{meetingId:int}/cadres/{cadreId:int}/result", async (int meetingId, int cadreId, ResultReq req, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db) =>
        {
            // A missing (meetingId, cadreId) row is reported before the lock check, so an unknown
            // pairing never reaches the meeting guard.
            var mc = await db.MeetingCadres.FirstOrDefaultAsync(x => x.MeetingId == meetingId && x.CadreId == cadreId);
            if (mc is null) return Results.Ok(new { ok = false, message = "该干部不在本次上会名单内" });
            // 上会结果是会议合规记录：会议不可写时不能改
            var dn = await MeetingWriteDeny(db, meetingId);
            if (dn != null) return Results.Json(new { ok = false, message = dn }, statusCode: 409);
            // These are the only result codes that are accepted; null is checked as the empty
            // string and rejected.
            var valid = new[] { "pending", "passed", "deferred", "rejected", "withdrawn" };
            if (!valid.Contains(req.result ?? "")) return Results.Ok(new { ok = false, message = "结果取值非法" });
            // Vote and remark are overwritten even when they are null, so omitting them from the
            // request clears them.
            mc.Result = req.result; mc.Vote = req.vote; mc.Remark = req.remark;
            // DecidedAt tracks the result. Going back to "pending" clears it, and any decided
            // result stamps the current time, including re-saving the same decision.
            mc.DecidedAt = req.result == "pending" ? null : DateTime.Now;
            await db.SaveChangesAsync();
            // FirstAsync throws if the cadre row is gone. The meeting_cadre row found above
            // implies the cadre normally exists.
            var who = await db.Cadres.Where(x => x.Id == cadreId).Select(x => x.Name).FirstAsync();
            await Audit(db, p, "登记上会结果", who, "结果=" + mc.Result + (mc.Vote != null ? " 表决=" + mc.Vote : ""));
            return Results.Ok(new { ok = true, result = mc.Result, vote = mc.Vote });
        }).RequireAuthorization();

        // ===== 上会顺序调整（保存前端拖拽后的人员顺序，回写 meeting_cadre.sort_no） =====
        app.MapPut("/api/admin/meetings/{id:int}/cadre-order", async (int id, CadreOrderReq req, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db) =>
        {
            var m = await db.Meetings.FirstOrDefaultAsync(x => x.Id == id && x.IsDeleted == 0);
            if (m is null) return Results.Ok(new { ok = false, message = "会议不存在" });
            // 顺序决定上会次序，会议不可写时不能拖
            if (Auth.MeetingGuard.CheckWritable(m) is { } deny) return Results.Json(new { ok = false, message = deny }, statusCode: 409);
            // A null list is treated as empty and rejected. An empty order is never saved.
            var ids = req.cadreIds ?? new List<int>();
            if (ids.Count == 0) return Results.Ok(new { ok = false, message = "顺序为空" });
            // 安全校验：提交的名单必须与库里这场会议的名单完全一致（防串改）
            var rows = await db.MeetingCadres.Where(x => x.MeetingId == id).ToListAsync();
            // The count check, the duplicate check and the per-id membership check together
            // require the submitted ids to match the meeting's roster exactly. All three run
            // before any SortNo is used, but rows earlier in the loop may already be renumbered
            // when a later id fails. Nothing is saved in that case, because the handler returns
            // before SaveChangesAsync.
            if (rows.Count != ids.Count) return Results.Ok(new { ok = false, message = $"名单人数不一致（库内 {rows.Count} 人，提交 {ids.Count} 人），请刷新后重试" });
            if (ids.Distinct().Count() != ids.Count) return Results.Ok(new { ok = false, message = "提交的顺序里有重复人员" });
            for (var i = 0; i < ids.Count; i++)
            {
                var row = rows.FirstOrDefault(x => x.CadreId == ids[i]);
                if (row is null) return Results.Ok(new { ok = false, message = "提交的干部不在本场会议名单内" });
                // Positions are 1-based and follow list order. For example, ids [7, 3, 9] give
                // cadre 7 SortNo 1, cadre 3 SortNo 2 and cadre 9 SortNo 3.
                row.SortNo = i + 1;
            }
            // Touching UpdatedAt on the meeting records that its roster order changed, even though
            // only meeting_cadre rows are edited.
            m.UpdatedAt = DateTime.Now;
            await db.SaveChangesAsync();
            await Audit(db, p, "调整上会顺序", m.Name, $"{ids.Count} 人");
            return Results.Ok(new { ok = true, message = "上会顺序已保存" });
        }).RequireAuthorization();

        // ===== 档案合并（同一人有两条档案时，把两条档案并成一条） =====
        app.MapPost("/api/admin/cadres/{id:int}/merge", async (int id, MergeReq req, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db) =>
        {
            // The route id is the record that is absorbed and removed, and intoId is the record
            // that survives.
            if (req.intoId == null) return Results.Ok(new { ok = false, message = "请选择要保留的档案" });
            int into = req.intoId.Value;
            if (into == id) return Results.Ok(new { ok = false, message = "保留档案与被合并档案不能是同一条" });
            var src = await db.Cadres.FirstOrDefaultAsync(x => x.Id == id);   // 被合并（将被删除）
            var dst = await db.Cadres.FirstOrDefaultAsync(x => x.Id == into); // 保留
            if (src is null || dst is null) return Results.Ok(new { ok = false, message = "档案不存在" });
            // The names are compared after trimming, so surrounding spaces do not block a merge,
            // but any other difference does.
            if (src.Name.Trim() != dst.Name.Trim()) return Results.Ok(new { ok = false, message = "只有姓名相同的档案可以合并" });
            // Counts of moved child rows per category, keyed by a Chinese label. Categories where
            // nothing moved never get a key and are left out of the summary.
            var moved = new Dictionary<string, int>();

            // 一人不该同一场会出现两次（PK 是 meeting_id+cadre_id）：
            // 两档案都在同一场会 → 去掉被合并这边那条，结果记录保留在保留档案上
            var srcRows = await db.MeetingCadres.Where(x => x.CadreId == id).ToListAsync();
            // drop counts source roster rows removed because the kept record is already on that
            // meeting. repoint counts rows moved to the kept record.
            int drop = 0, repoint = 0;
            foreach (var mc in srcRows)
            {
                // The check queries the database, so it sees the kept record's existing rows but
                // not source rows repointed earlier in this loop. Those are still unsaved.
                var dup = await db.MeetingCadres.FirstOrDefaultAsync(x => x.MeetingId == mc.MeetingId && x.CadreId == dst.Id);
                if (dup != null) { db.MeetingCadres.Remove(mc); drop++; }
                else { mc.CadreId = dst.Id; repoint++; }
            }
            // 简历去重（按简历文本判重；保留档案已有的版本丢弃，剩下的都划过去）
            var resumeKeys = new HashSet<string>(await db.CadreResumes.Where(x => x.CadreId == dst.Id).Select(x => x.Content).ToListAsync());
            foreach (var r in await db.CadreResumes.Where(x => x.CadreId == id).ToListAsync())
            {
                // Each moved resume's text is added to the key set, so two identical resumes on
                // the source record also collapse to one.
                if (resumeKeys.Contains(r.Content)) { db.CadreResumes.Remove(r); continue; }
                r.CadreId = dst.Id; resumeKeys.Add(r.Content); moved["简历"] = moved.GetValueOrDefault("简历") + 1;
            }
            // 家庭成员去重（按 关系|姓名）
            var famKeys = new HashSet<string>(await db.CadreFamilies.Where(x => x.CadreId == dst.Id).Select(x => x.Relation + "|" + x.Name).ToListAsync());
            foreach (var f in await db.CadreFamilies.Where(x => x.CadreId == id).ToListAsync())
            {
                var k = f.Relation + "|" + f.Name;
                if (famKeys.Contains(k)) { db.CadreFamilies.Remove(f); continue; }
                f.CadreId = dst.Id; famKeys.Add(k); moved["家庭成员"] = moved.GetValueOrDefault("家庭成员") + 1;
            }
            // Other relations use the same pattern, keyed on "relation|related name".
            var relKeys = new HashSet<string>(await db.CadreRelations.Where(x => x.CadreId == dst.Id).Select(x => x.Relation + "|" + x.RelatedName).ToListAsync());
            foreach (var r in await db.CadreRelations.Where(x => x.CadreId == id).ToListAsync())
            {
                var k = r.Relation + "|" + r.RelatedName;
                if (relKeys.Contains(k)) { db.CadreRelations.Remove(r); continue; }
                r.CadreId = dst.Id; relKeys.Add(k); moved["其他关系"] = moved.GetValueOrDefault("其他关系") + 1;
            }
            // 批注 / 任免文件关联（没有去重键，直接划过去）；已阅回执 / 材料按唯一键去重，保留档案已有的丢弃
            foreach (var n in await db.CadreNotes.Where(x => x.CadreId == id).ToListAsync()) { n.CadreId = dst.Id; moved["批注"] = moved.GetValueOrDefault("批注") + 1; }
            foreach (var rr in await db.ReadReceipts.Where(x => x.CadreId == id).ToListAsync())
            {
                // A read receipt is a duplicate when the kept record already has one for the same
                // meeting, material type and pad number. Only rows already in the database are
                // compared.
                if (await db.ReadReceipts.AnyAsync(x => x.CadreId == dst.Id && x.MeetingId == rr.MeetingId && x.MaterialType == rr.MaterialType && x.PadNo == rr.PadNo)) { db.ReadReceipts.Remove(rr); continue; }
                rr.CadreId = dst.Id; moved["已阅回执"] = moved.GetValueOrDefault("已阅回执") + 1;
            }
            foreach (var mat in await db.Materials.Where(x => x.CadreId == id).ToListAsync())
            {
                // Materials are deduplicated on (meeting, type). The kept record's existing
                // material wins, and the source copy is deleted.
                if (await db.Materials.AnyAsync(x => x.CadreId == dst.Id && x.MeetingId == mat.MeetingId && x.Type == mat.Type)) { db.Materials.Remove(mat); continue; }
                mat.CadreId = dst.Id; moved["材料"] = moved.GetValueOrDefault("材料") + 1;
            }
            // Links to appointment documents are moved without any dedup check.
            foreach (var ac in await db.AppointDocCadres.Where(x => x.CadreId == id).ToListAsync()) { ac.CadreId = dst.Id; moved["任免文件关联"] = moved.GetValueOrDefault("任免文件关联") + 1; }
            // 出生年月/民族按请求补；处室为空时用被合并档案的
            if (!string.IsNullOrWhiteSpace(req.birth)) dst.Birth = req.birth;
            if (!string.IsNullOrWhiteSpace(req.nation) && string.IsNullOrWhiteSpace(dst.Nation)) dst.Nation = req.nation;
            // The kept record's department wins; the source's department is used only when the
            // kept one is null.
            dst.DeptId = dst.DeptId ?? src.DeptId;
            dst.UpdatedAt = DateTime.Now;
            // The source row is removed in the same save as all the repointed and deleted
            // children, so one SaveChangesAsync commits the whole merge.
            db.Cadres.Remove(src);
            await db.SaveChangesAsync();
            // The summary is built from the counts. For example, two resumes and one note moved,
            // with three roster rows repointed, gives "简历2、批注1、名单改挂3".
            var movedTxt = string.Join("、", moved.Select(kv => kv.Key + kv.Value));
            var repointTxt = repoint > 0 ? $"、名单改挂{repoint}" : "";
            var dropTxt = drop > 0 ? $"、名单去重{drop}" : "";
            var mergeDesc = $"{movedTxt}{repointTxt}{dropTxt}";
            // Both births are read after the merge, so the kept record's birth shows the requested
            // value when one was supplied.
            await Audit(db, p, "合并档案", dst.Name, $"#{id}[出生{src.Birth ?? "-"}] 并入 #{into}[出生{dst.Birth ?? "-"}]（{mergeDesc}）");
            return Results.Ok(new { ok = true, intoId = into, message = "档案已合并", moved = mergeDesc });
        }).RequireAuthorization();

        // ===== 任免文件删除（软删除、保留留痕） =====
        app.MapDelete("/api/admin/docs/{id:int}", async (int id, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db) =>
        {
            // Like meeting delete, this is a soft delete, and it additionally stamps DeletedAt.
            var d = await db.AppointDocs.FirstOrDefaultAsync(x => x.Id == id && x.IsDeleted == 0);
            if (d is null) return Results.Ok(new { ok = false, message = "任免文件不存在或已删除" });
            d.IsDeleted = 1; d.DeletedAt = DateTime.Now;
            await db.SaveChangesAsync();
            // Untitled documents are labelled "文稿 " plus their id in the audit target.
            await Audit(db, p, "删除任免文件", d.Title ?? ("文稿 " + d.Id), $"文号={d.DocNo} 处室={d.DeptId}");
            return Results.Ok(new { ok = true, message = "任免文件已删除（可在回收站恢复）" });
        }).RequireAuthorization();

        // ===== 处室管理 =====
        app.MapPost("/api/admin/depts", async (DeptReq req, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db) =>
        {
            // A null name is normalised to "" and trimmed, so it is rejected by the emptiness
            // check on the next line.
            var name = (req.name ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name)) return Results.Ok(new { ok = false, message = "处室名称不能为空" });
            // Name uniqueness covers every department, enabled or not, because Depts has no
            // deleted flag filtered here.
            if (await db.Depts.AnyAsync(x => x.Name == name)) return Results.Ok(new { ok = false, message = "处室名称已存在" });
            var code = (req.code ?? "").Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                // 自动编单位代码
                code = "dept" + DateTime.Now.ToString("yyMMddHHmmss");
                while (await db.Depts.AnyAsync(x => x.Code == code)) code = "dept" + DateTime.Now.AddSeconds(1).ToString("yyMMddHHmmss");
            }
            // An explicitly supplied code is also checked; this recheck is what rejects a
            // duplicate given by the caller.
            if (await db.Depts.AnyAsync(x => x.Code == code)) return Results.Ok(new { ok = false, message = "处室编码已存在" });
            var d = new Dept
            {
                Code = code, Name = name, Duty = req.duty?.Trim(), Leader = req.leader?.Trim(),
                Sort = req.sort ?? 99, Enabled = req.enabled ?? 1, CreatedAt = DateTime.Now
            };
            db.Depts.Add(d);
            await db.SaveChangesAsync();
            await Audit(db, p, "新增处室", d.Name, d.Code);
            return Results.Ok(new { ok = true, id = d.Id, message = "处室已创建" });
        }).RequireAuthorization();

        app.MapPut("/api/admin/depts/{id:int}", async (int id, DeptReq req, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db) =>
        {
            var d = await db.Depts.FirstOrDefaultAsync(x => x.Id == id);
            if (d is null) return Results.Ok(new { ok = false, message = "处室不存在" });
            if (!string.IsNullOrWhiteSpace(req.name))
            {
                var nm = req.name.Trim();
                if (await db.Depts.AnyAsync(x => x.Name == nm && x.Id != id)) return Results.Ok(new { ok = false, message = "处室名称已存在" });
                d.Name = nm;
            }
            // duty and leader are stored untrimmed on edit (create trims them). An empty string
            // clears them, while null leaves them unchanged.
            if (req.duty != null) d.Duty = req.duty;
            if (req.leader != null) d.Leader = req.leader;
            if (req.sort != null) d.Sort = req.sort.Value;
            if (req.enabled != null) d.Enabled = req.enabled.Value;
            await db.SaveChangesAsync();
            await Audit(db, p, "编辑处室", d.Name, null);
            return Results.Ok(new { ok = true, message = "处室已保存" });
        }).RequireAuthorization();

        app.MapDelete("/api/admin/depts/{id:int}", async (int id, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db) =>
        {
            var d = await db.Depts.FirstOrDefaultAsync(x => x.Id == id);
            if (d is null) return Results.Ok(new { ok = false, message = "处室不存在" });
            // Deletion is blocked while any cadre references the department. This is a hard
            // delete, unlike meetings and documents.
            int cnt = await db.Cadres.CountAsync(x => x.DeptId == id);
            if (cnt > 0) return Results.Ok(new { ok = false, message = $"该处室下还有 {cnt} 名在册干部，不能删除；不再使用请改为「停用」" });
            db.Depts.Remove(d);
            await db.SaveChangesAsync();
            await Audit(db, p, "删除处室", d.Name, d.Code);
            return Results.Ok(new { ok = true, message = "处室已删除" });
        }).RequireAuthorization();

        // ===== PAD 端发放设置（有效期 / 水印字号 / 阅读材料 / 开关 / 清除策略；随数据包下发） =====
        app.MapPut("/api/admin/packages/{meetingId:int}/settings", async (int meetingId, PadSetReq req, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db) =>
        {
            // Settings are attached to the package with the highest Id for the meeting. That
            // package is looked up before the lock check, but nothing is written until the check
            // passes.
            var pkg = await db.DataPackages.Where(x => x.MeetingId == meetingId).OrderByDescending(x => x.Id).FirstOrDefaultAsync();
            // 状态门：会议不可写时发放设置被锁
            if (await MeetingWriteDeny(db, meetingId) is { } dn) return Results.Json(new { ok = false, message = dn }, statusCode: 409);
            if (pkg is null)
            {
                // When no package exists yet, one is created with a "PK" plus yyyyMMdd-HHmmss
                // number and the caller's name.
                pkg = new DataPackage { MeetingId = meetingId, PkgNo = "PK" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), CreatedAt = DateTime.Now,
                    CreatedBy = p.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value };
                db.DataPackages.Add(pkg);
            }
            if (req.expireAt != null) pkg.ExpireAt = req.expireAt;
            if (!string.IsNullOrWhiteSpace(req.watermark)) pkg.Watermark = req.watermark;
            if (!string.IsNullOrWhiteSpace(req.fontLevel)) pkg.FontLevel = req.fontLevel;
            if (req.allowFontChange != null) pkg.AllowFontChange = req.allowFontChange.Value;
            if (!string.IsNullOrWhiteSpace(req.clearPolicy)) pkg.ClearPolicy = req.clearPolicy;
            if (req.switchesJson != null) pkg.SwitchesJson = req.switchesJson;
            // This save must come first: a newly created package only gets its Id here, and the
            // PackageItem rows below need that Id.
            await db.SaveChangesAsync();
            // 阅读材料清单：整体替换
            if (req.matOrder != null && req.matOrder.Count > 0)
            {
                var old = await db.PackageItems.Where(x => x.PackageId == pkg.Id).ToListAsync();
                db.PackageItems.RemoveRange(old);
                for (var i = 0; i < req.matOrder.Count; i++)
                    db.PackageItems.Add(new PackageItem { PackageId = pkg.Id, MaterialType = req.matOrder[i], Enabled = 1, Sort = i + 1 });
                await db.SaveChangesAsync();
            }
            // A null ExpireAt formats as empty text in the audit detail.
            await Audit(db, p, "保存PAD端数据设置", pkg.PkgNo, $"有效期={pkg.ExpireAt:yyyy-MM-dd HH:mm} 字号={pkg.FontLevel}");
            return Results.Ok(new { ok = true, pkgNo = pkg.PkgNo, message = "设置已保存，重新导出数据包后生效" });
        }).RequireAuthorization();
    }

    /// <summary>
    /// All fields are nullable so that create and edit can share this shape; edit treats null as
    /// "leave as is".
    /// </summary>
    public record MeetingReq(string? type, int? sessionNo, string? name, DateTime? heldAt, string? place,
        string? host, string? secret, string? pwdLevel, string? batchNo, string? status);             // 含可选 status
    public record StatusReq(string? status);
    public record NoteReq(int? meetingId, string? fieldName, string? content, string? source);
    public record ResultReq(string? result, string? vote, string? remark);
    public record DeptReq(string? code, string? name, string? duty, string? leader, int? sort, int? enabled);
    public record CadreOrderReq(List<int>? cadreIds);                     // 按上会顺序排列的人员 id
    public record MergeReq(int? intoId, string? birth, string? nation);  // 要保留的那条档案 id；保留档补空的出生年月/民族
    public record PadSetReq(DateTime? expireAt, string? watermark, string? fontLevel, int? allowFontChange,
        string? clearPolicy, string? switchesJson, List<string>? matOrder);

    /// <summary>
    /// Maps the trimmed secret level to one, two or three stars for "秘密", "机密" and "绝密". Any other
    /// value, including null, gives an empty string.
    /// </summary>
    static string StarsFor(string? secret) => (secret ?? "").Trim() switch { "秘密" => "★", "机密" => "★★", "绝密" => "★★★", _ => "" };

    /// <summary>写接口合规闸门（跟着会议定）：会议不可写时返回拒绝原因。
    /// meetingId 为空时不设会议锁。</summary>
    static async Task<string?> MeetingWriteDeny(MelritiaDbContext db, int? meetingId)
    {
        // Returns null to allow a write, or a message to reject it. Notes with no meeting bypass
        // the lock entirely.
        if (meetingId is null) return null;
        // The meeting is read without tracking, so this check adds nothing to the context that the
        // handler later saves.
        var m = await db.Meetings.AsNoTracking().FirstOrDefaultAsync(x => x.Id == meetingId.Value);
        // A meetingId that points to no meeting is treated as a rejection, not as "no lock".
        if (m is null) return "会议不存在";
        return Auth.MeetingGuard.CheckWritable(m);      // 返回非空 = 拒绝修改
    }

    /// <summary>
    /// Writes one audit row for the current user and commits it with its own SaveChangesAsync,
    /// which also persists any other pending changes on the context.
    /// </summary>
    static async Task Audit(MelritiaDbContext db, System.Security.Claims.ClaimsPrincipal p, string action, string? target, string? detail)
    {
        db.AuditLogs.Add(new AuditLog
        {
            UserId = int.TryParse(p.FindFirst("uid")?.Value, out var u) ? u : null,
            UserName = p.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value,
            Role = p.FindFirst(System.Security.Claims.ClaimTypes.Role)?.Value,
            At = DateTime.Now, Action = action, Target = target, Detail = detail, Device = "API"
        });
        // Because callers run this after their own save, a failure here leaves the business change
        // committed without its audit row.
        await db.SaveChangesAsync();
    }
}
