/*
 * Serves authorized admin endpoints for a recycle bin that holds three kinds of soft-deleted
 * records: meetings, appointment documents and materials, each marked with IsDeleted == 1. The GET
 * lists up to 200 of each kind and counts those older than the retention window. Restore clears
 * the flag, and for materials it also moves the file back out of its trash location. The DELETE
 * route removes a row together with its dependent rows, and purge-expired hard-deletes materials
 * and documents that are past the window. Each successful change is saved first and then recorded
 * through Audit, and stored file paths are taken as relative to ContentRootPath/App_Data.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Melritia.Domain;
using Melritia.Domain.Entities;
using Melritia.Infrastructure;

namespace Melritia.Api.Endpoints;

public static class RecycleEndpoints
{
    /// <summary>
    /// Retention window in days. It sets the cutoff for the expiring counts and for purge-expired,
    /// and it is echoed back to the client as keepDays.
    /// </summary>
    const int KeepDays = 30;

    public static void MapRecycleEndpoints(this WebApplication app)
    {
        // 回收站总览（只读）
        app.MapGet("/api/admin/recycle", async (ClaimsPrincipal p, MelritiaDbContext db) =>
        {
            // The cutoff is in local time, which matches the DateTime.Now this file uses for
            // UpdatedAt. For example, if called at noon, anything stamped more than 30×24 hours
            // earlier is older than the cutoff.
            var cut = DateTime.Now.AddDays(-KeepDays);

            // Meetings carry no DeletedAt here, so UpdatedAt stands in as the deletion time for
            // sorting and display, and by stays empty. Each list is capped at 200, so the expiring
            // counts can be larger than what is listed.
            var meetings = await db.Meetings.Where(x => x.IsDeleted == 1)
                .OrderByDescending(x => x.UpdatedAt).Take(200)
                .Select(x => new
                {
                    id = x.Id,
                    title = x.Name,
                    sub = MeetingStatus.Label(x.Status) + " · " + (x.HeldAt == null ? "未定日期" : x.HeldAt.Value.ToString("yyyy-MM-dd HH:mm")),
                    by  = "",
                    deletedAt = x.UpdatedAt.ToString("yyyy-MM-dd HH:mm")
                }).ToListAsync();

            // A null Title falls back to a numbered label, and a null DeletedAt is shown as an
            // empty string.
            var docs = await db.AppointDocs.Where(x => x.IsDeleted == 1)
                .OrderByDescending(x => x.DeletedAt).Take(200)
                .Select(x => new
                {
                    id = x.Id,
                    title = x.Title ?? ("文稿 #" + x.Id),
                    sub = "文号 " + (x.DocNo ?? "—") + " · " + x.Pages + " 页",
                    by  = x.UploadedBy ?? "",
                    deletedAt = x.DeletedAt == null ? "" : x.DeletedAt.Value.ToString("yyyy-MM-dd HH:mm")
                }).ToListAsync();

            // The title prefers FileName, then Title, then a numbered label. sub pairs Type with
            // the status the material had before deletion.
            var mats = await db.Materials.Where(x => x.IsDeleted == 1)
                .OrderByDescending(x => x.DeletedAt).Take(200)
                .Select(x => new
                {
                    id = x.Id,
                    title = x.FileName ?? x.Title ?? ("材料 #" + x.Id),
                    sub = x.Type + " · " + (x.PrevStatus ?? ""),
                    by  = x.UploadedBy ?? "",
                    deletedAt = x.DeletedAt == null ? "" : x.DeletedAt.Value.ToString("yyyy-MM-dd HH:mm")
                }).ToListAsync();

            // 即将超 30 天被清理的数量
            var expMeetings = await db.Meetings.CountAsync(x => x.IsDeleted == 1 && x.UpdatedAt < cut);
            // Documents and materials count as expiring only if they have a non-null DeletedAt, so
            // rows without a deletion time are never counted. Purge-expired handles only these two
            // kinds, so meetings counted above go away only through the per-item delete.
            var expDocs = await db.AppointDocs.CountAsync(x => x.IsDeleted == 1 && x.DeletedAt != null && x.DeletedAt < cut);
            var expMats = await db.Materials.CountAsync(x => x.IsDeleted == 1 && x.DeletedAt != null && x.DeletedAt < cut);

            return Results.Ok(new
            {
                keepDays = KeepDays,
                meetings,
                docs,
                materials = mats,
                expiring = new { meetings = expMeetings, docs = expDocs, materials = expMats }
            });
        }).RequireAuthorization();

        // 恢复（统一入口）
        app.MapPost("/api/admin/recycle/{type}/{id:int}/restore",
            async (string type, int id, ClaimsPrincipal p, MelritiaDbContext db, IWebHostEnvironment env) =>
            {
                // The type is matched case-insensitively, and a null type becomes empty and ends
                // in the invalid-type reply. Every outcome returns 200, and failure is signalled
                // only by success = false.
                type = (type ?? "").ToLowerInvariant();

                if (type == "meeting")
                {
                    // Only rows still in the bin match, so a second restore of the same id reports
                    // not found.
                    var m = await db.Meetings.FirstOrDefaultAsync(x => x.Id == id && x.IsDeleted == 1);
                    if (m == null) return Results.Ok(new { success = false, message = "回收站里没有这场会议" });
                    m.IsDeleted = 0;
                    m.UpdatedAt = DateTime.Now;
                    await db.SaveChangesAsync();
                    // Audit runs after the restore is already saved, so a failed audit write does
                    // not undo the restore.
                    await Audit(db, p, "回收站-恢复会议", m.Name, $"#{id}");
                    return Results.Ok(new { success = true, message = "会议已恢复" });
                }

                if (type == "doc")
                {
                    var d = await db.AppointDocs.FirstOrDefaultAsync(x => x.Id == id && x.IsDeleted == 1);
                    if (d == null) return Results.Ok(new { success = false, message = "回收站里没有这份任免文件" });
                    // No file is moved for documents. Their FilePath is left as it is.
                    d.IsDeleted = 0; d.DeletedAt = null;
                    await db.SaveChangesAsync();
                    await Audit(db, p, "回收站-恢复任免文件", d.Title ?? ("#" + d.Id), d.DocNo);
                    return Results.Ok(new { success = true, message = "任免文件已恢复" });
                }

                if (type == "material")
                {
                    var m = await db.Materials.FirstOrDefaultAsync(x => x.Id == id && x.IsDeleted == 1);
                    if (m == null) return Results.Ok(new { success = false, message = "回收站里没有这份材料" });

                    // 把文件从 _trash 搬回 uploads 原位
                    if (!string.IsNullOrEmpty(m.TrashPath))
                    {
                        // If FilePath is empty, a new target is built under uploads/<MeetingId>.
                        // For example, Id 7, MeetingId 3 and trash file a.pdf give
                        // uploads/3/restored_7_a.pdf.
                        var trashAbs = Path.Combine(env.ContentRootPath, "App_Data", m.TrashPath);
                        var origAbs = string.IsNullOrEmpty(m.FilePath)
                            ? Path.Combine(env.ContentRootPath, "App_Data", "uploads", m.MeetingId.ToString(),
                                           $"restored_{m.Id}_{Path.GetFileName(trashAbs)}")
                            : Path.Combine(env.ContentRootPath, "App_Data", m.FilePath);
                        try
                        {
                            if (File.Exists(trashAbs))
                            {
                                // The target directory may no longer exist, so it is created
                                // before the move.
                                Directory.CreateDirectory(Path.GetDirectoryName(origAbs)!);
                                // Overwrite is true, so any file already sitting at the original
                                // location is replaced.
                                File.Move(trashAbs, origAbs, true);
                                // The new location is stored relative to App_Data with forward
                                // slashes, in the same form the other paths are combined from.
                                if (string.IsNullOrEmpty(m.FilePath))
                                    m.FilePath = Path.GetRelativePath(Path.Combine(env.ContentRootPath, "App_Data"), origAbs).Replace('\\','/');
                            }
                        }
                        // 文件不在就只恢复记录；搬不回来则不恢复，免得丢掉回收站里的文件位置
                        catch (Exception ex) { return Results.Ok(new { success = false, message = "材料文件搬回失败：" + ex.Message }); }
                    }

                    // These fields change only after the move has succeeded or been skipped.
                    // Status returns to PrevStatus, or to "pending" if none was kept.
                    m.IsDeleted = 0;
                    m.Status = string.IsNullOrEmpty(m.PrevStatus) ? "pending" : m.PrevStatus;
                    m.PrevStatus = null; m.TrashPath = null; m.DeletedAt = null;
                    await db.SaveChangesAsync();
                    await Audit(db, p, "回收站-恢复材料", m.FileName ?? ("#" + m.Id), m.Type);
                    return Results.Ok(new { success = true, message = "材料已恢复" });
                }

                return Results.Ok(new { success = false, message = "类型非法" });
            }).RequireAuthorization();

        // 彻底删除
        app.MapDelete("/api/admin/recycle/{type}/{id:int}",
            async (string type, int id, ClaimsPrincipal p, MelritiaDbContext db, IWebHostEnvironment env) =>
            {
                type = (type ?? "").ToLowerInvariant();

                // Errors from deleting the file are swallowed, so the row is removed even if the
                // trash file remains.
                if (type == "material")
                {
                    var m = await db.Materials.FirstOrDefaultAsync(x => x.Id == id && x.IsDeleted == 1);
                    if (m == null) return Results.Ok(new { success = false, message = "回收站里没有这份材料" });
                    // The name is captured before Remove so the audit entry can still show it.
                    var name = m.FileName ?? ("#" + m.Id);
                    if (!string.IsNullOrEmpty(m.TrashPath))
                    {
                        var abs = Path.Combine(env.ContentRootPath, "App_Data", m.TrashPath);
                        try { if (File.Exists(abs)) File.Delete(abs); } catch { }
                    }
                    db.Materials.Remove(m);
                    await db.SaveChangesAsync();
                    await Audit(db, p, "回收站-彻底删除材料", name, "不可恢复");
                    return Results.Ok(new { success = true, message = "已彻底删除" });
                }

                if (type == "doc")
                {
                    var d = await db.AppointDocs.FirstOrDefaultAsync(x => x.Id == id && x.IsDeleted == 1);
                    if (d == null) return Results.Ok(new { success = false, message = "回收站里没有这份任免文件" });
                    var name = d.Title ?? ("#" + d.Id);
                    // Documents have no trash copy, so the file at FilePath itself is deleted.
                    if (!string.IsNullOrEmpty(d.FilePath))
                    {
                        var abs = Path.Combine(env.ContentRootPath, "App_Data", d.FilePath);
                        try { if (File.Exists(abs)) File.Delete(abs); } catch { }
                    }
                    // 级联：这份文稿里的干部记录
                    var sub = await db.AppointDocCadres.Where(x => x.DocId == id).ToListAsync();
                    // The cadre rows are only marked for removal here. They are committed in the
                    // same SaveChanges as the document.
                    foreach (var s in sub) db.AppointDocCadres.Remove(s);
                    db.AppointDocs.Remove(d);
                    await db.SaveChangesAsync();
                    await Audit(db, p, "回收站-彻底删除任免文件", name, "不可恢复");
                    return Results.Ok(new { success = true, message = "已彻底删除" });
                }

                if (type == "meeting")
                {
                    var m = await db.Meetings.FirstOrDefaultAsync(x => x.Id == id && x.IsDeleted == 1);
                    if (m == null) return Results.Ok(new { success = false, message = "回收站里没有这场会议" });
                    var name = m.Name;

                    // 级联清理
                    var cs = await db.MeetingCadres.Where(x => x.MeetingId == id).ToListAsync();
                    foreach (var x in cs) db.MeetingCadres.Remove(x);

                    var mats = await db.Materials.Where(x => x.MeetingId == id).ToListAsync();
                    foreach (var x in mats) db.Materials.Remove(x);

                    var docs = await db.AppointDocs.Where(x => x.MeetingId == id).ToListAsync();
                    foreach (var d in docs)
                    {
                        // Each document's cadres, and below each package's items and devices, are
                        // loaded one query at a time before their parent is removed.
                        var sub = await db.AppointDocCadres.Where(x => x.DocId == d.Id).ToListAsync();
                        foreach (var s in sub) db.AppointDocCadres.Remove(s);
                        db.AppointDocs.Remove(d);
                    }

                    var pkgs = await db.DataPackages.Where(x => x.MeetingId == id).ToListAsync();
                    foreach (var pk in pkgs)
                    {
                        var items = await db.PackageItems.Where(x => x.PackageId == pk.Id).ToListAsync();
                        foreach (var it in items) db.PackageItems.Remove(it);
                        var devs = await db.PackageDevices.Where(x => x.PackageId == pk.Id).ToListAsync();
                        foreach (var dv in devs) db.PackageDevices.Remove(dv);
                        db.DataPackages.Remove(pk);
                    }

                    // All cascaded removals and the meeting itself are committed together in this
                    // one save.
                    db.Meetings.Remove(m);
                    await db.SaveChangesAsync();
                    await Audit(db, p, "回收站-彻底删除会议", name, "级联清理名单/材料/文件/数据包，不可恢复");
                    return Results.Ok(new { success = true, message = "会议及其数据已彻底删除" });
                }

                return Results.Ok(new { success = false, message = "类型非法" });
            }).RequireAuthorization();

        // 一键清理：30 天之前进回收站的材料和任免文件永久删除
        app.MapPost("/api/admin/recycle/purge-expired",
            async (ClaimsPrincipal p, MelritiaDbContext db, IWebHostEnvironment env) =>
        {
            var cut = DateTime.Now.AddDays(-KeepDays);
            var n = 0;

            // Only rows with a non-null DeletedAt older than the cutoff are chosen, which is the
            // same rule the expiring counts use.
            var mats = await db.Materials.Where(x => x.IsDeleted == 1 && x.DeletedAt != null && x.DeletedAt < cut).ToListAsync();
            foreach (var m in mats)
            {
                if (!string.IsNullOrEmpty(m.TrashPath))
                {
                    var abs = Path.Combine(env.ContentRootPath, "App_Data", m.TrashPath);
                    try { if (File.Exists(abs)) File.Delete(abs); } catch { }
                }
                // n counts removed rows of both kinds and becomes the cleared value in the
                // response.
                db.Materials.Remove(m); n++;
            }

            var docs = await db.AppointDocs.Where(x => x.IsDeleted == 1 && x.DeletedAt != null && x.DeletedAt < cut).ToListAsync();
            foreach (var d in docs)
            {
                if (!string.IsNullOrEmpty(d.FilePath))
                {
                    var abs = Path.Combine(env.ContentRootPath, "App_Data", d.FilePath);
                    try { if (File.Exists(abs)) File.Delete(abs); } catch { }
                }
                var sub = await db.AppointDocCadres.Where(x => x.DocId == d.Id).ToListAsync();
                foreach (var s in sub) db.AppointDocCadres.Remove(s);
                db.AppointDocs.Remove(d); n++;
            }

            // There is one save for all removals, and an audit entry is written even when n is 0.
            await db.SaveChangesAsync();
            await Audit(db, p, "回收站-清理超期", $"{KeepDays} 天", $"清理 {n} 条");
            return Results.Ok(new { success = true, cleared = n, message = $"已清理 {n} 条超过 {KeepDays} 天的数据" });
        }).RequireAuthorization();
    }

    /// <summary>
    /// Adds an audit row and saves it at once, so it also commits anything else still pending in
    /// the same context. The uid claim becomes UserId only if it parses as an int, otherwise null.
    /// Name and role are null when those claims are absent.
    /// </summary>
    private static async Task Audit(MelritiaDbContext db, ClaimsPrincipal p, string action, string target, string detail)
    {
        db.AuditLogs.Add(new AuditLog
        {
            At = DateTime.Now,
            UserId = int.TryParse(p.FindFirst("uid")?.Value, out var uid) ? uid : null,
            UserName = p.FindFirst(ClaimTypes.Name)?.Value,
            Role = p.FindFirst(ClaimTypes.Role)?.Value,
            Action = action,
            Target = target,
            Detail = detail,
            Device = "API"
        });
        await db.SaveChangesAsync();
    }
}
