/*
 * Maps the admin HTTP endpoints for meeting materials and appointment documents. These cover
 * multipart upload to disk under App_Data with one versioned database row per file, download,
 * inline preview, and soft delete into a dated _trash folder. They also let an admin edit which
 * roster cadres an appointment document covers, and import and list tablet read receipts. Both
 * upload endpoints and the cadre edit return 409 when MeetingGuard.CheckWritable gives a message,
 * and delete does the same when the meeting row is found. Stored paths are relative to App_Data
 * with forward slashes and are re-rooted at ContentRootPath on every read. Uploads, downloads,
 * deletes, cadre edits and receipt imports finish with Audit, which saves its log row and with it
 * any change still pending on the same context.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Melritia.Api.Auth;
using Melritia.Domain;
using Melritia.Domain.Entities;
using Melritia.Infrastructure;
using CadreIdsReq = Melritia.Api.Endpoints.WriteEndpoints.CadreOrderReq;

namespace Melritia.Api.Endpoints;
/// <summary>
/// Static holder so the Map* extension methods can be called on WebApplication at startup; all
/// handlers get the DbContext and environment by parameter injection, so the class keeps no
/// per-request state.
/// </summary>
public static class MaterialEndpoints
{
    /// <summary>
    /// 50 * 1024 * 1024 = 52,428,800 bytes; compared against IFormFile.Length on both upload
    /// endpoints.
    /// </summary>
    const long MaxBytes = 50L * 1024 * 1024;   // 单文件上限 50 MB

    public static void MapMaterialEndpoints(this WebApplication app)
    {
        // ===== 上传 / 列表 =====
        app.MapPost("/api/admin/materials/upload", async (IFormFile file,
            [FromForm] int meetingId, [FromForm] int cadreId, [FromForm] string type,
            [FromForm] int? pages,
            System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db, IWebHostEnvironment env) =>
        {
            // Empty or missing uploads are reported with HTTP 200 and ok=false, like the other
            // validation failures here, so callers must check the ok flag rather than the status
            // code.
            if (file is null || file.Length == 0) return Results.Ok(new { ok=false, error="未收到文件" });
            // Integer division truncates, so a 60.9 MB file is reported as 60 MB in the message.
            if (file.Length > MaxBytes) return Results.Ok(new { ok=false, error=$"文件超过 50 MB（实际 {file.Length/1024/1024} MB）" });

            // GetExtension keeps the leading dot, for example ".PDF", and AllowedExt compares
            // case-insensitively, so upper-case extensions pass while the stored name is
            // lowercased below.
            var ext = Path.GetExtension(file.FileName);
            if (string.IsNullOrEmpty(ext) || !AllowedExt.Contains(ext))
                return Results.Ok(new { ok=false, error="不支持的文件类型："+ext });
            // Checked before any database or disk work, so an unknown type never creates a folder
            // or a file.
            if (!MaterialType.All.Contains(type)) return Results.Ok(new { ok=false, error="材料类型非法" });

            // Soft-deleted meetings count as missing here.
            var meeting = await db.Meetings.FirstOrDefaultAsync(x => x.Id == meetingId && x.IsDeleted == 0);
            if (meeting is null) return Results.Ok(new { ok=false, error="会议不存在" });
            var cadre = await db.Cadres.FirstOrDefaultAsync(x => x.Id == cadreId);
            if (cadre is null) return Results.Ok(new { ok=false, error="干部不存在" });

            // 会议锁定后不可写，给明确提示而不是模糊报错
            if (MeetingGuard.CheckWritable(meeting) is { } writeError)
                return Results.Json(new { ok = false, error = writeError }, statusCode: 409);

            // The cadre must be on this meeting's roster; a cadre that exists but belongs to
            // another meeting is refused with 400 before anything is written to disk.
            if (!await db.MeetingCadres.AnyAsync(x => x.MeetingId == meetingId && x.CadreId == cadreId))
                return Results.Json(new { ok=false, error=cadre.Name+" 不在本次会议的上会名单内，不能上传材料" }, statusCode: 400);

            // 落盘
            var rel = Path.Combine("uploads", meetingId.ToString(), cadreId.ToString(), $"{type}_{DateTime.Now:yyyyMMddHHmmss}{ext.ToLowerInvariant()}");
            // The physical file lives under ContentRootPath/App_Data, while only the relative part
            // is stored in the row, so the data folder can be resolved again on each read.
            var full = Path.Combine(env.ContentRootPath, "App_Data", rel);
            // Creates the meetingId/cadreId folder chain on first upload; the call does nothing
            // when the folders already exist.
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            // The file is written before any row is touched, so a later failure can leave a file
            // on disk that no row points to; the duplicate-insert branch below deletes it
            // explicitly.
            await using (var fs = new FileStream(full, FileMode.Create, FileAccess.Write, FileShare.None)) await file.CopyToAsync(fs);

            // 版本（取该材料类型最新的）
            var mat = await db.Materials.Where(x=>x.MeetingId==meetingId && x.CadreId==cadreId && x.Type==type)
                .OrderByDescending(x=>x.Id).FirstOrDefaultAsync();
            // Version strings look like "v3": the digits after the v are parsed and incremented,
            // giving "v4"; no previous row, or a version that does not start with v or does not
            // parse, leaves m at 0 and yields "v1".
            int m = 0;
            if (mat?.Version != null && mat.Version.StartsWith("v")) int.TryParse(mat.Version[1..],out m);
            var newVer = "v"+(m+1);
            // The uploader name comes from the Name claim, with a dash when the token carries
            // none.
            var by = p.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value ?? "—";
            int matId;
            // At most one row per meeting, cadre and type is kept: a new row is inserted only when
            // none exists, including soft-deleted ones, since the lookup above does not filter
            // IsDeleted.
            if (mat is null)
            {
                // Title is the cadre name joined to the display name of the type. Pages defaults
                // to 0 when the client sends none, and every new upload starts in status pending.
                var created = new Material
                {
                    MeetingId = meetingId, DeptId = cadre.DeptId, CadreId = cadreId,
                    Type = type, Title = cadre.Name+"_"+TypeCn(type),
                    FileName = Path.GetFileName(file.FileName), FilePath = rel.Replace('\\','/'), FileSize = file.Length,
                    Pages = pages ?? 0, Version = newVer, UploadedBy = by, UploadedAt = DateTime.Now, Status = "pending",
                    Seq = 0, CreatedAt = DateTime.Now
                };
                // Saved at once so created.Id is populated for the response and the audit.
                db.Materials.Add(created);
                try
                {
                    await db.SaveChangesAsync();
                }
                catch (DbUpdateException)
                {
                    // 并发上传触发唯一约束时保存失败：把实体分离掉，
                    // 否则下一次 SaveChangesAsync 还会重试这条 INSERT，直接抛成 500。
                    db.ChangeTracker.Clear();
                    // The file just written is removed so the failed attempt leaves nothing
                    // behind; errors while deleting are ignored.
                    try { File.Delete(full); } catch { }
                    return Results.Json(new { ok=false, error="该材料正被他人同时上传，请稍后重试" }, statusCode: 409);
                }
                // The identity value assigned by SaveChangesAsync.
                matId = created.Id;
            }
            else
            {
                // Replacing a file overwrites the row in place: only FilePath moves to the new
                // timestamped file, and the previous physical file is not removed here.
                mat.FileName = Path.GetFileName(file.FileName);
                mat.FilePath = rel.Replace('\\','/'); mat.FileSize = file.Length; mat.Version = newVer;
                mat.UploadedBy = by; mat.UploadedAt = DateTime.Now; mat.Status = "pending";
                // Page count is kept from the earlier version unless the client supplies a new
                // one.
                if (pages.HasValue) mat.Pages = pages.Value;
                // 回收站里的旧行：按新文件复活，_trash 里的旧文件随之删掉
                if (!string.IsNullOrEmpty(mat.TrashPath)) try { File.Delete(Path.Combine(env.ContentRootPath, "App_Data", mat.TrashPath)); } catch { }
                // Clearing these fields takes the row out of the recycle bin. Delete set them, and
                // this undoes them, so a re-upload after delete revives the same Id with the new
                // version.
                mat.IsDeleted = 0; mat.TrashPath = null; mat.DeletedAt = null; mat.PrevStatus = null;
                matId = mat.Id;
            }
            // Persists the edits of the update branch; after the insert branch nothing is pending,
            // so the call has no work to do.
            await db.SaveChangesAsync();
            // Detail text shows the size in whole KB and the new version, for example "a.pdf（512
            // KB，v2）".
            await Audit(db, p, "上传材料", cadre.Name+" · "+TypeCn(type), $"{Path.GetFileName(file.FileName)}（{file.Length/1024} KB，{newVer}）");

            // sizeText switches to MB from 1,048,576 bytes: 1,572,864 bytes gives "1.5 MB", and
            // 524,288 bytes gives "512 KB".
            return Results.Ok(new {
                ok=true, id=matId, fileName=Path.GetFileName(file.FileName),
                size=file.Length, sizeText=file.Length>=1048576?(file.Length/1024.0/1024.0).ToString("0.0")+" MB":(file.Length/1024).ToString()+" KB",
                version=newVer, statusText="待审核", uploadedAt=DateTime.Now.ToString("yyyy-MM-dd HH:mm"), msg="上传成功（"+newVer+"）"
            });
        }).RequireAuthorization().DisableAntiforgery();

        // ===== 任免文件：上传（按处室一个文件，「整会」=deptId 留空） =====
        app.MapPost("/api/admin/appointdocs/upload", async (IFormFile file,
            [FromForm] int meetingId, [FromForm] int? deptId,
            [FromForm] string? docNo, [FromForm] int? pages,
            [FromForm] string? cadreIds,
            System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db, IWebHostEnvironment env) =>
        {
            // Same size and extension rules as material upload, but the 50 MB message omits the
            // actual size.
            if (file is null || file.Length == 0) return Results.Ok(new { ok=false, error="未收到文件" });
            // Checked before the meeting lookup, so an oversized file is refused without touching
            // the database.
            if (file.Length > MaxBytes) return Results.Ok(new { ok=false, error="文件超过 50 MB" });
            // Uses the same AllowedExt set as material upload, so both endpoints accept the same
            // file types.
            var ext = Path.GetExtension(file.FileName);
            if (string.IsNullOrEmpty(ext) || !AllowedExt.Contains(ext))
                return Results.Ok(new { ok=false, error="不支持的文件类型："+ext });

            // Soft-deleted meetings are treated as not found, as in material upload.
            var meeting = await db.Meetings.FirstOrDefaultAsync(x => x.Id == meetingId && x.IsDeleted == 0);
            if (meeting is null) return Results.Ok(new { ok=false, error="会议不存在" });
            // No roster check here, unlike material upload, because an appointment document is
            // tied to a meeting and an optional department rather than to one cadre.
            if (MeetingGuard.CheckWritable(meeting) is { } writeError)
                return Results.Json(new { ok = false, error = writeError }, statusCode: 409);

            // 落盘。deptId 没有时算作「整会」（single）
            var segDeptId    = deptId?.ToString() ?? "single";
            // Files go under uploads/docs/{meetingId} with a name such as doc_7_… for department 7
            // or doc_single_… for the whole meeting, followed by a yyyyMMddHHmmss stamp.
            var rel = Path.Combine("uploads", "docs", meetingId.ToString(), $"doc_{segDeptId}_{DateTime.Now:yyyyMMddHHmmss}{ext.ToLowerInvariant()}");
            // Same App_Data root as material files, so the stored relative path resolves the same
            // way on preview and download.
            var full = Path.Combine(env.ContentRootPath, "App_Data", rel);
            // Creates uploads/docs/{meetingId} on first use.
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            // Written before the database lookup below, so the new file exists even if the later
            // steps fail.
            await using (var fs = new FileStream(full, FileMode.Create, FileAccess.Write, FileShare.None)) await file.CopyToAsync(fs);

            // 先入库任免文件，再自动匹配姓名
            var existing = await db.AppointDocs.Where(x => x.MeetingId == meetingId && x.DeptId == deptId && x.IsDeleted == 0)
                .OrderByDescending(x => x.Id).FirstOrDefaultAsync();
            // Version parsing works as for materials: "v2" becomes "v3", and no live document for
            // this meeting and department gives "v1".
            int m = 0;
            // The lookup above matches on the same nullable deptId and skips soft-deleted rows, so
            // the whole-meeting document and each department's document keep separate version
            // chains.
            if (existing?.Version != null && existing.Version.StartsWith("v")) int.TryParse(existing.Version[1..], out m);
            var newVer = "v"+(m+1);
            // Uploader name from the Name claim, with a dash as fallback.
            var by = p.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value ?? "—";
            // Counts the whole roster; a new document starts with this as Persons, and the value
            // is replaced further down only if cadres actually get linked.
            var rosterCount = await db.MeetingCadres.CountAsync(x => x.MeetingId == meetingId);
            int docId;
            // An existing live document is updated in place and keeps its Id, title and existing
            // cadre links unless a later step replaces them.
            if (existing is not null)
            {
                existing.FilePath = rel.Replace('\\','/'); existing.FileSize = file.Length; existing.Version = newVer;
                existing.UploadedBy = by; existing.UploadedAt = DateTime.Now; existing.Status = "pending";
                // Blank docNo or missing pages leave the stored values untouched rather than
                // clearing them.
                if (!string.IsNullOrWhiteSpace(docNo)) existing.DocNo = docNo;
                if (pages.HasValue) existing.Pages = pages.Value;
                // Reuses the existing Id so the cadre-link steps below target the same document.
                docId = existing.Id;
            }
            else
            {
                // 文件名（去扩展名）作为任免文件标题
                var titleName = Path.GetFileNameWithoutExtension(file.FileName);
                // A new document is titled with the uploaded file name minus its extension; the
                // auto-match step may replace this with a title taken from the content.
                var doc = new AppointDoc { MeetingId = meetingId, DeptId = deptId, DocNo = docNo, Title = titleName, Persons = rosterCount, Pages = pages ?? 0,
                    FileSize = file.Length, FilePath = rel.Replace('\\','/'), Version = newVer,
                    UploadedBy = by, UploadedAt = DateTime.Now, Status = "pending", IsDeleted = 0, CreatedAt = DateTime.Now };
                // Added here and saved on the next line so the generated Id is available.
                db.AppointDocs.Add(doc);
                // Saved here because doc.Id is needed below for the cadre links.
                await db.SaveChangesAsync();
                // The identity value assigned by the save above.
                docId = doc.Id;
            }
            // Persists the update-branch edits; after an insert nothing is pending.
            await db.SaveChangesAsync();

            // 本次会议的上会名单（自动匹配的基础）
            var rosterIds = await db.MeetingCadres.Where(x => x.MeetingId == meetingId).Select(x => x.CadreId).ToListAsync();

            // 前端已经给了 cadreIds → 以它为准
            if (!string.IsNullOrWhiteSpace(cadreIds))
            {
                // Accepts ASCII and full-width commas. Entries that do not parse become 0 and are
                // dropped, as are ids not on this meeting's roster, and duplicates are removed.
                // For example, "3，5,x,5" with 3 and 5 on the roster gives [3, 5].
                var want = cadreIds.Split([',', '，'], StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => int.TryParse(x.Trim(), out var v) ? v : 0)
                    .Where(v => v > 0 && rosterIds.Contains(v)).Distinct().ToList();
                // The client list replaces all previous links for this document instead of being
                // merged with them.
                var olds = await db.AppointDocCadres.Where(x => x.DocId == docId).ToListAsync();
                if (olds.Count > 0) db.AppointDocCadres.RemoveRange(olds);
                // Each cadre's SortNo on the meeting roster decides the link order.
                var sortMap = await db.MeetingCadres.Where(x => x.MeetingId == meetingId && want.Contains(x.CadreId))
                    .ToDictionaryAsync(x => x.CadreId, x => x.SortNo);
                // Sort numbers are renumbered from 1 in roster order.
                int k = 1;
                // A cadre without a SortNo entry sorts last via 9999: with SortNo values {5:2,
                // 3:1}, the order is 3 then 5, stored as Sort 1 and 2.
                foreach (var cid in want.OrderBy(c => sortMap.TryGetValue(c, out var s) ? s : 9999))
                    db.AppointDocCadres.Add(new AppointDocCadre { DocId = docId, CadreId = cid, Sort = k++ });
                // Saves the removals and new links together before linkedIds is read below.
                await db.SaveChangesAsync();
            }

            // ---- 从文件内容自动匹配人员 ----
            // - 文件里出现的姓名 → 写入 AppointDocCadre
            DocNameMatcher.Result? matchResult = null;
            // Name matching from file content runs only when the client sent no explicit cadre
            // list; with a list, matchResult stays null and the response note is empty.
            if (string.IsNullOrWhiteSpace(cadreIds))
            {
                // Any exception from reading or matching the file is swallowed, so the upload
                // itself still succeeds and links made earlier stay as they are.
                try
                {
                    // Rebuilds the absolute path of the file just written, from the forward-slash
                    // relative form.
                    var abs = Path.Combine(env.ContentRootPath, "App_Data", rel.Replace('\\','/'));
                    // Pairs each roster cadre id with its name; these pairs are the only
                    // candidates the matcher is given.
                    var roster = await db.MeetingCadres.Where(x => x.MeetingId == meetingId)
                        .Join(db.Cadres, mc => mc.CadreId, c => c.Id, (mc, c) => new { c.Id, c.Name }).ToListAsync();
                    // matchResult is read below for TextOk, InFile, Error, UnknownNames and
                    // Ambiguous.
                    matchResult = DocNameMatcher.Match(abs,
                        roster.Select(x => (x.Id, x.Name)));
                    // A title is taken from the text only when the matcher could read it; the text
                    // is extracted a second time for this.
                    if (matchResult.TextOk)
                    {
                        // The out value is discarded; a null result skips the title suggestion.
                        var text = DocNameMatcher.ExtractText(abs, out _);
                        // ExtractTitle runs only when text was returned.
                        var titleSug = text is null ? null : DocNameMatcher.ExtractTitle(text);
                        // A blank suggestion keeps the current title: the file-name title for a
                        // new document, or the stored one for a replacement.
                        if (!string.IsNullOrWhiteSpace(titleSug))
                        {
                            // The document row is reloaded by Id so the title change applies to
                            // both the insert and update branches.
                            var row = await db.AppointDocs.FirstAsync(x => x.Id == docId);
                            row.Title = titleSug;
                            // Saved separately from the cadre links that follow, so the new title
                            // persists even if link matching then throws.
                            await db.SaveChangesAsync();
                        }
                    }
                    // Existing links are replaced only when at least one roster name was found;
                    // zero matches keep the links from the earlier version.
                    if (matchResult.TextOk && matchResult.InFile.Count > 0)
                    {
                        // All old links for this document are removed before the matched set is
                        // added.
                        var olds = await db.AppointDocCadres.Where(x => x.DocId == docId).ToListAsync();
                        if (olds.Count > 0) db.AppointDocCadres.RemoveRange(olds);
                        // Here Sort follows the order of InFile, not the roster SortNo used by the
                        // explicit-list path.
                        var i = 1;
                        // Only the first element of each InFile tuple, the cadre id, is used.
                        foreach (var (cid, _, _) in matchResult.InFile)
                            db.AppointDocCadres.Add(new AppointDocCadre { DocId = docId, CadreId = cid, Sort = i++ });
                        // Saves the removals and additions together.
                        await db.SaveChangesAsync();
                    }
                }
                catch { /* 识别失败时静默忽略 */ }
            }

            // 上传完后再把实际关联到的干部拉出来，给前端展示
            var linkedIds = await db.AppointDocCadres.Where(x => x.DocId == docId)
                .Select(x => x.CadreId).ToListAsync();
            // Persons is refreshed from the real link count only when links exist; with none, a
            // new document keeps the roster count and a replaced one keeps its earlier value.
            if (linkedIds.Count > 0)
            {
                // The row is loaded again so Persons can be set whichever branch created or
                // updated it.
                var doc = await db.AppointDocs.FirstAsync(x => x.Id == docId);
                doc.Persons = linkedIds.Count;
                // Saves the new Persons value.
                await db.SaveChangesAsync();
            }

            // A department id that matches no Depts row gives null, so the audit target falls back
            // to the whole-meeting label just as it does for a missing deptId.
            var deptName = deptId.HasValue ? await db.Depts.Where(d => d.Id == deptId).Select(d => d.Name).FirstOrDefaultAsync() : null;
            // Audit target reads as meeting name, slash, then the department or the whole-meeting
            // label.
            await Audit(db, p, "上传任免文件", (meeting.Name??"")+" / "+(deptName??"整会"), Path.GetFileName(file.FileName)+"（"+newVer+"）");

            // docId here is the document's Id whether it was inserted or updated.
            return Results.Ok(new {
                ok=true, docId, fileName=Path.GetFileName(file.FileName), version=newVer,
                sizeText=file.Length>=1048576?(file.Length/1024.0/1024.0).ToString("0.0")+" MB":(file.Length/1024).ToString()+" KB",
                linkedCadres=linkedIds.Count,
                // 名字识别的结果 —— 让处理人必须看到"都匹配上了没有"
                matchedCount = matchResult?.TextOk == true ? matchResult.InFile.Count : 0,
                note=matchResult is null ? "" : matchResult.TextOk ? (matchResult.InFile.Count>0 ? $"已按姓名自动匹配 {matchResult.InFile.Count} 人" : "文件里没有识别到本场上会干部的姓名，请在「人员」里手动勾选") : (matchResult.Error ?? "无法读取文件内容，请在「人员」里手动勾选"),
                unknownNames=matchResult?.UnknownNames ?? new List<string>(),
                ambiguousNames=matchResult?.Ambiguous.Select(x=>x.Item1).ToList() ?? new List<string>(),
                msg=linkedIds.Count>0 ? $"上传成功（{newVer}，已关联 {linkedIds.Count} 名干部）" : "上传成功（"+newVer+"，未关联干部）"
            });
        }).RequireAuthorization().DisableAntiforgery();

        // ===== 任免文件：修改关联干部 =====
        app.MapPost("/api/admin/appointdocs/{id:int}/cadres", async (int id, CadreIdsReq req, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db) =>
        {
            // Soft-deleted documents cannot have their cadres edited.
            var doc = await db.AppointDocs.FirstOrDefaultAsync(x => x.Id == id && x.IsDeleted == 0);
            if (doc is null) return Results.Ok(new { ok=false, error="任免文件不存在" });

            // The meeting is looked up without an IsDeleted filter, unlike the upload endpoints.
            var meeting = await db.Meetings.FirstOrDefaultAsync(x => x.Id == doc.MeetingId);
            if (meeting is null) return Results.Ok(new { ok=false, error="会议不存在" });
            // Returns 409 with the guard's message when the meeting is not writable.
            if (MeetingGuard.CheckWritable(meeting) is { } writeError)
                return Results.Json(new { ok = false, error = writeError }, statusCode: 409);

            // Roster ids of this document's meeting; only these may be linked.
            var rosterIds = await db.MeetingCadres.Where(x=>x.MeetingId==doc.MeetingId).Select(x=>x.CadreId).ToListAsync();
            // A null cadreIds list is treated as empty, which clears every link. Duplicates and
            // ids not on this meeting's roster are dropped without error.
            var want = (req.cadreIds ?? new()).Distinct().Where(v=>rosterIds.Contains(v)).ToList();
            // All existing links for this document are loaded so they can be replaced.
            var olds = await db.AppointDocCadres.Where(x=>x.DocId==id).ToListAsync();
            // The full link set is rebuilt on every call.
            if (olds.Count > 0) db.AppointDocCadres.RemoveRange(olds);
            // Roster SortNo for each kept id, used to order the links.
            var sortMap = await db.MeetingCadres.Where(x=>x.MeetingId==doc.MeetingId && want.Contains(x.CadreId)).ToDictionaryAsync(x=>x.CadreId, x=>x.SortNo);
            // Sort numbers restart at 1 on every call.
            int i = 1;
            // Links take the meeting roster order, renumbered from 1, with ids lacking a SortNo
            // placed last.
            foreach (var cid in want.OrderBy(c => sortMap.TryGetValue(c, out var s) ? s : 9999))
                db.AppointDocCadres.Add(new AppointDocCadre { DocId = id, CadreId = cid, Sort = i++ });

            // Persons always equals the number of links written on this call.
            doc.Persons = want.Count;
            if (want.Count > 0)
            {
                // The cadre sorted first is the one named in the generated title.
                var firstCid = want.OrderBy(c => sortMap.TryGetValue(c, out var s) ? s : 9999).First();
                var fc = await db.Cadres.Where(c => c.Id == firstCid).Select(c => c.Name).FirstOrDefaultAsync();
                // The title is rebuilt from the first cadre's name and the count, replacing any
                // title taken from file content; clearing all cadres sets it to null.
                doc.Title = "关于"+fc+"等"+want.Count+"名同志任免职的通知";
            }
            else doc.Title = null;
            // Removals, new links, Persons and Title are committed in one save.
            await db.SaveChangesAsync();
            // Audit target is the document number, or "#" plus the id when there is none.
            await Audit(db, p, "设置任免文件涉及人员", doc.DocNo ?? "#"+id, want.Count+" 人");
            return Results.Ok(new { ok=true, count=want.Count, title=doc.Title, msg=want.Count>0?$"已关联 {want.Count} 名干部":"已清空关联" });
        }).RequireAuthorization();

        // Download of a material's stored file.
        app.MapGet("/api/admin/materials/{id:int}/download", async (int id, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db, IWebHostEnvironment env) =>
        {
            // No IsDeleted filter, but delete moves the file to _trash while FilePath keeps the
            // old location, so the File.Exists check then returns 404.
            var m = await db.Materials.FirstOrDefaultAsync(x=>x.Id==id);
            // Unknown ids get a real 404 here, unlike the 200 with ok=false the upload endpoints
            // use.
            if (m is null) return Results.NotFound(new { ok=false, error="材料不存在" });
            // A row can exist with no FilePath, in which case there is nothing to send.
            if (string.IsNullOrEmpty(m.FilePath)) return Results.NotFound(new { ok=false, error="该材料尚无文件（仅登记了元数据）" });
            // Rebuilds the absolute path from the stored relative path.
            var full = Path.Combine(env.ContentRootPath, "App_Data", m.FilePath);
            // Returns 404 when the row exists but the file is gone from disk.
            if (!File.Exists(full)) return Results.NotFound(new { ok=false, error="文件不存在（可能已按会后清除策略销毁）" });
            // Audited before the file is returned, so the log records the request even if the
            // transfer later fails.
            await Audit(db, p, "下载材料", m.Title ?? "#"+id, m.FileName+"（"+m.Version+"）");
            // Served as octet-stream with the original upload name, which makes browsers save it
            // rather than show it.
            return Results.File(full, "application/octet-stream", m.FileName ?? Path.GetFileName(full));
        }).RequireAuthorization();

        // Soft delete of a material into the recycle bin.
        app.MapDelete("/api/admin/materials/{id:int}", async (int id, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db, IWebHostEnvironment env) =>
        {
            // Deleting an already deleted material reports not found, so a repeated delete has no
            // effect.
            var m = await db.Materials.FirstOrDefaultAsync(x=>x.Id==id && x.IsDeleted==0);
            if (m is null) return Results.Ok(new { ok=false, error="材料不存在" });
            // Read without tracking; the meeting is only checked, never changed here.
            var meeting = await db.Meetings.AsNoTracking().FirstOrDefaultAsync(x => x.Id == m.MeetingId);
            // When the meeting row is missing the writable check is skipped and the delete goes
            // ahead.
            if (meeting is not null && MeetingGuard.CheckWritable(meeting) is { } writeError)
                return Results.Json(new { ok=false, error=writeError }, statusCode: 409);
            // The name is captured before the row is changed so the audit can use it.
            var name = m.Title ?? "#"+id;
            // Stays empty when there is no file or the move fails; that empty value is what sets
            // TrashPath to null below.
            var trashMoved = "";
            // Only rows that point at a file get a move into _trash.
            if (!string.IsNullOrEmpty(m.FilePath))
            {
                // Absolute path of the current stored file.
                var full = Path.Combine(env.ContentRootPath, "App_Data", m.FilePath);
                // Rows whose file is already gone from disk skip the move.
                if (File.Exists(full))
                {
                    // Trash is grouped into one folder per day, named yyyyMMdd.
                    var trashDir = Path.Combine(env.ContentRootPath, "App_Data", "_trash", DateTime.Now.ToString("yyyyMMdd"));
                    // Creates the day folder if it is not there yet.
                    Directory.CreateDirectory(trashDir);
                    // 存储名只在本干部目录内唯一：前面加材料 Id，免得别人的同名文件互相覆盖
                    var trashFile = Path.Combine(trashDir, m.Id + "_" + Path.GetFileName(full));
                    // overwrite:true lets a second delete of the same revived row on the same day
                    // replace the earlier trash copy. The stored TrashPath is relative to
                    // App_Data, as upload expects when it deletes it on revival.
                    try { File.Move(full, trashFile, overwrite:true); trashMoved = Path.GetRelativePath(Path.Combine(env.ContentRootPath,"App_Data"), trashFile).Replace('\\','/'); }
                    catch { /* 实体文件已无法转移（可能被占用）——元数据仍然移入回收站 */ }
                }
            }
            // PrevStatus keeps the status before deletion so it can be restored; the row itself
            // stays in the table.
            m.IsDeleted = 1; m.PrevStatus = m.Status; m.Status = "missing";
            // An empty move result is stored as null so later code can tell there is no trash
            // file.
            m.TrashPath = string.IsNullOrEmpty(trashMoved) ? null : trashMoved;
            // Deletion time is recorded on the row.
            m.DeletedAt = DateTime.Now;
            // Commits the soft-delete fields before the audit entry is written.
            await db.SaveChangesAsync();
            // The audit detail says whether a physical file was moved.
            await Audit(db, p, "删除材料", name, (string.IsNullOrEmpty(trashMoved)?"无实体文件；":"文件移入 "+trashMoved+"；") + "可在回收站恢复");
            // The 30-day wording is only message text; nothing in this handler enforces it.
            return Results.Ok(new { ok=true, msg="已移入回收站（30 天内可恢复）" });
        }).RequireAuthorization();

        // 预览端：拿 URL，直接喂给 <iframe>
        app.MapGet("/api/admin/materials/{id:int}/preview", async (int id, MelritiaDbContext db, IWebHostEnvironment env) =>
        {
            // Unlike delete, this lookup does not filter on IsDeleted.
            var m = await db.Materials.FirstOrDefaultAsync(x => x.Id == id);
            // A missing row or an empty FilePath both return a bare 404.
            if (m is null || string.IsNullOrEmpty(m.FilePath)) return Results.NotFound();
            // Absolute path of the stored file.
            var full = Path.Combine(env.ContentRootPath, "App_Data", m.FilePath);
            // A bare 404 when the file is gone from disk.
            if (!File.Exists(full)) return Results.NotFound();
            // Content type comes from the stored path's extension, which upload lowercases. Only
            // PDF, PNG and JPEG get a displayable type; everything else goes out as octet-stream,
            // which browsers tend to download.
            var contentType = m.FilePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? "application/pdf"
                      : m.FilePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png"
                      : m.FilePath.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                        || m.FilePath.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ? "image/jpeg"
                      : "application/octet-stream";
            // inline，支持分段请求
            return Results.File(full, contentType, enableRangeProcessing: true);
        }).RequireAuthorization();

        // Preview of an appointment document, converted to PDF.
        app.MapGet("/api/admin/appointdocs/{id:int}/preview", async (int id, MelritiaDbContext db, IWebHostEnvironment env) =>
        {
            // Soft-deleted documents are not previewed.
            var doc = await db.AppointDocs.FirstOrDefaultAsync(x => x.Id == id && x.IsDeleted == 0);
            if (doc is null) return Results.NotFound(new { ok=false, error="任免文件不存在" });
            // A document row can exist without an uploaded file.
            if (string.IsNullOrEmpty(doc.FilePath)) return Results.NotFound(new { ok=false, error="该处室还没有上传任免文件" });
            var baseDir  = Path.Combine(env.ContentRootPath, "App_Data");
            // The stored forward slashes are converted to the platform separator before joining.
            var srcPath  = Path.Combine(baseDir, doc.FilePath.Replace('/', Path.DirectorySeparatorChar));
            // 404 when the row exists but its file has been removed.
            if (!File.Exists(srcPath)) return Results.NotFound(new { ok=false, error="文件不存在（可能已被替换或删除）" });

            // 转成 PDF 给浏览器 <iframe> 看；转换失败时提示下载原件
            var pdf = PdfConverter.ToPdf(srcPath, Path.Combine(baseDir, "_pdfcache"), $"doc_{doc.Id}_{doc.Version}");
            // A null result means conversion failed and is reported as 500 with a hint to download
            // the original.
            if (pdf is null)
                return Results.Json(new { ok=false, error="无法转换为 PDF：服务器未安装 LibreOffice，或文件已损坏。请下载原件查看。" }, statusCode: 500);

            // Sent with no download name, so browsers show it inline.
            return Results.File(pdf, "application/pdf");
        }).RequireAuthorization();

        // 任免文件：下载原件（带审计）
        app.MapGet("/api/admin/appointdocs/{id:int}/download", async (int id, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db, IWebHostEnvironment env) =>
        {
            // No IsDeleted filter, unlike the preview endpoint.
            var doc = await db.AppointDocs.FirstOrDefaultAsync(x => x.Id == id);
            // A missing row and an empty FilePath get the same 404 message.
            if (doc is null || string.IsNullOrEmpty(doc.FilePath)) return Results.NotFound(new { ok=false, error="任免文件不存在" });
            // Absolute path of the stored file.
            var full = Path.Combine(env.ContentRootPath, "App_Data", doc.FilePath);
            // 404 when the file is no longer on disk.
            if (!File.Exists(full)) return Results.NotFound(new { ok=false, error="文件不存在（可能已销毁）" });
            // The download name is the title plus the stored file's extension, for example title
            // "X" with a .docx file gives "X.docx"; untitled documents use a fixed default name.
            var name = (doc.Title ?? "任免文件") + Path.GetExtension(full);
            // Audit target is the title, or "#" plus the id when there is none.
            await Audit(db, p, "下载任免文件", doc.Title ?? "#"+id, name+"（"+doc.Version+"）");
            // Sent as octet-stream with the built name so browsers save it.
            return Results.File(full, "application/octet-stream", name);
        }).RequireAuthorization();

        // 单条材料详情
        app.MapGet("/api/admin/materials/{id:int}", async (int id, MelritiaDbContext db) =>
        {
            // Projection done in the query, so only these columns are read. hasFile is true
            // whenever a path is stored, even if the file itself is missing on disk.
            var row = await db.Materials.Where(x => x.Id == id)
                .Select(x => new {
                    x.Id, x.Type, x.Title, x.FileName, x.FileSize, x.Pages, x.Version, x.UploadedBy,
                    uploadedAt = x.UploadedAt == null ? null : x.UploadedAt.Value.ToString("yyyy-MM-dd HH:mm"),
                    x.Status, hasFile = x.FilePath != null
                })
                .FirstOrDefaultAsync();
            // An unknown id gives 404 with ok=false.
            return row is null ? Results.NotFound(new { ok=false }) : Results.Ok(row);
        }).RequireAuthorization();

        // ===== 接口级签收 =====
        MapReceiptEndpoints(app);
    }

    /// <summary>
    /// Display names for the known material type codes; any other code is returned unchanged.
    /// </summary>
    static string TypeCn(string t) => t switch {
        "t30"    => "任免审批表",
        "exam"   => "考察材料",
        "report" => "汇报材料",
        "note"   => "说明材料",
        "att"    => "附件",
        _ => t
    };

    /// <summary>
    /// Registers the receipt endpoints; called at the end of MapMaterialEndpoints.
    /// </summary>
    static void MapReceiptEndpoints(this WebApplication app)
    {
        // 导入已阅回执：每行一条 JSON（meetingId / cadreId / type / padNo / readAt）。
        // 去重键是 (会议, 干部, 材料类型, 平板号)，同一条重复导入不会变成多条。
        app.MapPost("/api/admin/receipts/import", async (IFormFile file,
            System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db) =>
        {
            // Same empty-file check as the upload endpoints, with HTTP 200 and ok=false.
            if (file is null || file.Length == 0) return Results.Ok(new { ok=false, error="未收到回执文件" });
            // Receipt files are capped at 8 MB (8,388,608 bytes), separately from the material
            // limit.
            if (file.Length > 8L * 1024 * 1024) return Results.Ok(new { ok=false, error="回执文件过大（超过 8 MB）" });

            // Importer name stored on each receipt and in the audit.
            var by = p.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value ?? "—";
            // 已有的去重键放进内存，避免逐行查库
            var existed = await db.ReadReceipts.AsNoTracking()
                .Select(x => x.MeetingId + "|" + x.CadreId + "|" + x.MaterialType + "|" + x.PadNo)
                .ToListAsync();
            // The same set also absorbs repeats inside the uploaded file, since each accepted key
            // is added as the lines are read.
            var seen = new HashSet<string>(existed);

            // added, dup and bad are counted per non-empty line.
            int added = 0, dup = 0, bad = 0;
            // Decoded as UTF-8.
            using var rd = new StreamReader(file.OpenReadStream(), System.Text.Encoding.UTF8);
            // The whole file is read into memory at once, which the 8 MB cap bounds.
            var text = await rd.ReadToEndAsync();
            // Splitting on \n and then trimming also handles \r\n line endings.
            foreach (var raw in text.Split('\n'))
            {
                // Trim also removes a trailing \r.
                var line = raw.Trim();
                if (line.Length == 0) continue;            // 空行：不计数
                // A missing meetingId, cadreId or type, a wrong JSON type, or a malformed line
                // throws and is counted as invalid instead of stopping the import.
                try
                {
                    // Each line is parsed on its own as a separate JSON document.
                    using var doc = System.Text.Json.JsonDocument.Parse(line);
                    // The line's root JSON element.
                    var r = doc.RootElement;
                    // GetInt32 throws on a non-integer value, which counts the line as invalid.
                    var mid  = r.GetProperty("meetingId").GetInt32();
                    // Same rule as meetingId.
                    var cid  = r.GetProperty("cadreId").GetInt32();
                    // A JSON null type becomes an empty string and fails the check below.
                    var type = r.GetProperty("type").GetString() ?? "";
                    // padNo may be absent, but an absent or empty value then fails the check
                    // below, since it is part of the key.
                    var pad  = r.TryGetProperty("padNo", out var pp) ? (pp.GetString() ?? "") : "";
                    // A missing or unparsable readAt falls back to the import time.
                    var at   = r.TryGetProperty("readAt", out var rt) && DateTime.TryParse(rt.GetString(), out var d) ? d : DateTime.Now;
                    // Non-positive ids, an empty type or an empty pad number make the line
                    // invalid.
                    if (mid <= 0 || cid <= 0 || type.Length == 0 || pad.Length == 0) { bad++; continue; }
                    // Key format matches the existing keys loaded above, for example
                    // "12|34|t30|P05".
                    var key = mid + "|" + cid + "|" + type + "|" + pad;
                    // HashSet.Add returns false when the key was already seen.
                    if (!seen.Add(key)) { dup++; continue; }
                    // The row is only added to the context; every line is saved together after the
                    // loop.
                    db.ReadReceipts.Add(new ReadReceipt { MeetingId = mid, CadreId = cid, MaterialType = type, PadNo = pad, ReadAt = at, ImportedAt = DateTime.Now, ImportedBy = by });
                    // Counts only lines that were queued for insert.
                    added++;
                }
                catch { bad++; }
            }
            // One save for all added lines; a failure here fails the whole import.
            await db.SaveChangesAsync();
            // Audit target is the uploaded file name.
            await Audit(db, p, "导入已阅回执", file.FileName, $"新增 {added} 条，重复 {dup} 条，无效 {bad} 条");
            // The response returns the same three counts as the audit.
            return Results.Ok(new { ok=true, added, duplicate=dup, invalid=bad, msg=$"导入完成：新增 {added} 条，重复 {dup} 条，无效 {bad} 条" });
        }).RequireAuthorization().DisableAntiforgery();

        // The optional meetingId narrows the listing.
        app.MapGet("/api/admin/receipts", async (int? meetingId, MelritiaDbContext db) =>
        {
            // Read-only, so no tracking.
            var q = db.ReadReceipts.AsNoTracking();
            // Without a meetingId, receipts from all meetings are listed.
            if (meetingId.HasValue) q = q.Where(x => x.MeetingId == meetingId.Value);
            // The newest 500 by ReadAt are returned, so total is at most 500 and is the number
            // returned, not the number stored.
            var rows = await q.OrderByDescending(x => x.ReadAt).Take(500)
                .Select(x => new { x.MeetingId, x.CadreId, x.MaterialType, x.PadNo, readAt = x.ReadAt.ToString("yyyy-MM-dd HH:mm"), x.ImportedBy })
                .ToListAsync();
            // total is rows.Count.
            return Results.Ok(new { ok=true, total=rows.Count, rows });
        }).RequireAuthorization();
    }

    /// <summary>
    /// Adds one audit row for the current user and saves at once.
    /// </summary>
    static async Task Audit(MelritiaDbContext db, System.Security.Claims.ClaimsPrincipal p, string action, string target, string detail)
    {
        // Audit row for this action.
        db.AuditLogs.Add(new AuditLog {
            At = DateTime.Now,
            UserId = int.TryParse(p.FindFirst("uid")?.Value, out var u) ? u : null,
            UserName = p.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value,
            Role = p.FindFirst(System.Security.Claims.ClaimTypes.Role)?.Value,
            Action = action, Target = target, Detail = detail, Device = "API"
        });
        // This save also commits any other changes still pending on the same context.
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Case-insensitive whitelist of extensions, each with its leading dot, shared by both upload
    /// endpoints.
    /// </summary>
    static readonly HashSet<string> AllowedExt = new(StringComparer.OrdinalIgnoreCase)
    { ".docx", ".doc", ".pdf", ".xlsx", ".xls", ".ofd", ".wps", ".jpg", ".jpeg", ".png", ".zip" };
}
