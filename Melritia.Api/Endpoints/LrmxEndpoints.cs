/*
 * Accepts one uploaded .lrmx file, checks it and optionally its target meeting, then copies it to
 * a uniquely named temp file and parses it. When dryRun is 1, a summary of the parsed person is
 * returned and nothing is saved. Otherwise the parsed person, the temp file and the App_Data
 * directory go to LrmxImportService.ImportAsync, and the response reports what was stored. Once
 * the temp path exists, every exit runs through the finally block, which deletes the file and
 * ignores any error from the deletion.
 */
using Microsoft.EntityFrameworkCore;
using Melritia.Api.Auth;
using Melritia.Infrastructure;
using IO = System.IO;

namespace Melritia.Api.Endpoints;

public static class LrmxEndpoints
{
    // 单个任免表 .lrmx 大小上限
    const long MaxBytes = 20 * 1024 * 1024;

    /// <summary>
    /// The route requires authorization and has antiforgery validation disabled, so multipart posts
    /// without an antiforgery token are accepted.
    /// </summary>
    public static void MapLrmxEndpoints(this WebApplication app)
    {
        // 导入一个 .lrmx，落库并复制照片
        app.MapPost("/api/admin/lrmx/import", async (IFormFile file,
            [Microsoft.AspNetCore.Mvc.FromForm] int meetingId,
            [Microsoft.AspNetCore.Mvc.FromForm] int dryRun,
            System.Security.Claims.ClaimsPrincipal p,
            MelritiaDbContext db, IWebHostEnvironment env) =>
        {
            // Validation failures answer with status 200 and ok=false; only a non-writable meeting
            // uses 409.
            if (file == null || file.Length == 0) return Results.Ok(new { ok = false, msg = "未收到文件" });
            // The MB figure rounds down, so a 20.5 MB file is reported as 20 MB.
            if (file.Length > MaxBytes) return Results.Ok(new { ok = false, msg = $"文件超过 20 MB（实际 {file.Length / 1024 / 1024} MB）" });
            // Only the client-supplied file name's extension is checked, case-insensitively, so
            // "a.LRMX" passes; the file's content is checked only by the parser.
            if (!string.Equals(IO.Path.GetExtension(file.FileName), ".lrmx", StringComparison.OrdinalIgnoreCase))
                return Results.Ok(new { ok = false, msg = "只接受 .lrmx（干部任免审批表 3.0 导出文件）" });

            // 写入会议 → 校验会议存在及可写状态
            if (meetingId > 0) {
                // A meetingId of zero or below skips this block and is passed to the import
                // unchanged; a soft-deleted meeting counts as missing.
                var mt = await db.Meetings.FirstOrDefaultAsync(x => x.Id == meetingId && x.IsDeleted == 0);
                if (mt == null) return Results.Ok(new { ok = false, msg = "会议不存在" });
                // A non-null reason means the meeting may not be written to, and the text is
                // returned with status 409.
                var reason = MeetingGuard.CheckWritable(mt);
                if (reason != null) return Results.Json(new { ok = false, msg = reason }, statusCode: 409);
            }

            // 落到临时文件
            var tmp = IO.Path.Combine(IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".lrmx");
            try {
                // The stream is closed before parsing so the parser can open the file.
                await using (var fs = IO.File.Create(tmp)) await file.CopyToAsync(fs);

                LrmxPerson? person;
                // A parse exception returns its message with ok=false, and the finally block still
                // removes the temp file.
                try { person = LrmxImporter.ParseFile(tmp); }
                catch (Exception ex) { return Results.Ok(new { ok = false, msg = "解析失败：" + ex.Message }); }

                // 校验模式：只解析，不入库
                if (dryRun == 1)
                    return Results.Ok(new {
                        ok = true, dryRun = true, name = person.Name, sex = person.Sex, birth = person.Birth, nation = person.Nation,
                        nativePlace = person.NativePlace, partyDate = person.PartyDate, workDate = person.WorkDate,
                        currentPost = person.CurrentPost, proposedPost = person.ProposedPost, dismissPost = person.DismissPost,
                        resumes = person.Resumes.Count, family = person.Family.Count, hasPhoto = person.Photo != null,
                        version = person.Version, sample = person.Resumes.Take(3).Select(x => x.Period + "  " + x.Content).ToList(),
                        familySample = person.Family.Take(5).Select(x => $"{x.Relation} {x.Name}（{x.Birth}）{x.Political} {x.WorkUnit}").ToList()
                    });

                // Without a name claim the operator is recorded as a dash.
                var operatorName = p.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value ?? "—";
                // The media directory passed to the import is always App_Data under the content
                // root, whatever the meeting.
                var mediaDir = IO.Path.Combine(env.ContentRootPath, "App_Data");
                // The temp file is still present here, so the import can read from it before it is
                // removed.
                var r = await LrmxImportService.ImportAsync(db, person, meetingId, mediaDir, tmp, IO.Path.GetFileName(file.FileName), operatorName);
                // Created picks the message prefix, new cadre or updated cadre, and the photo note
                // is added only when Photo is true.
                return Results.Ok(new {
                    ok = true, created = r.Created, cadreId = r.CadreId, name = r.Name, resumes = r.Resumes, family = r.Family,
                    photo = r.Photo, onRoster = r.OnRoster, version = r.Version,
                    message = (r.Created ? "新增干部 " : "更新干部 ") + r.Name + $"｜简历 {r.Resumes} 段｜家庭 {r.Family} 人" + (r.Photo ? "｜照片已存" : "")
                });
            } finally { try { if (IO.File.Exists(tmp)) IO.File.Delete(tmp); } catch { } }
        })
        .RequireAuthorization().DisableAntiforgery();
    }
}
