/*
 * Serves a Word preview for a meeting. Two authorized routes, a POST and a GET, share one handler.
 * The handler loads the meeting, its departments and cadres, and those cadres' resumes, family
 * entries and notes into a PadCtx. It then turns them into table rows through AppointDocService
 * and fills the default template through DocxBookmarkReplacer. With a null meetingId only the
 * meeting lookup runs, and rows are built from empty collections.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Melritia.Api.Compat;
using Melritia.Api.Services;
using Melritia.Infrastructure;
using Melritia.Infrastructure.Documents;

namespace Melritia.Api.Endpoints;

/// <summary>
/// Word 审批件（PAD 预览）端点：
/// - POST /meetingManage/dealPad/frame/editDoc
/// - GET  /meetingManage/dealPad/frame/viewDoc?meetingId=
/// </summary>
public static class PadPreviewEndpoints
{
    public static void MapPadPreview(this WebApplication app)
    {
        Func<int?, ClaimsPrincipal, MelritiaDbContext, IWebHostEnvironment, Task<IResult>> renderPadDoc =
            async (meetingId, user, db, env) =>
            {
                var ctx = new PadCtx { meetingId = meetingId };
                // This is null when the meeting is missing or marked IsDeleted == 1; later steps
                // tolerate a null meet.
                ctx.meet = await db.Meetings.AsNoTracking().FirstOrDefaultAsync(m => m.IsDeleted != 1 && m.Id == meetingId);
                // 若会议无选人，则以 org_look_cadre 中的干部纳入预览。
                if (meetingId != null)
                {
                    var deptList = await db.Depts.Where(d => d.MeetingId == meetingId).OrderBy(d => d.SortOrder).ToListAsync();
                    var mc = await db.MeetingCadres.Where(m => m.MeetingId == meetingId).ToListAsync();
                    ctx.deptCode = deptList.ToDictionary(d => d.Id, d => d.DeptCode);
                    // A department without a SortOrder gets sequence 0.
                    foreach (var d in deptList) ctx.seqOf[d.Id] = d.SortOrder ?? 0;
                    if (mc.Count == 0)
                    {
                        // This fallback is not restricted to the current meeting: it takes every
                        // distinct non-null Id in the table.
                        ctx.cadreIds = await db.OrgLookCadres.Where(c => c.Id != null).Select(c => c.Id!.Value)
                            .Distinct().ToListAsync();
                    }
                    else
                    {
                        ctx.cadreIds = mc.Select(m => m.CadreId).Distinct().ToList();
                    }
                    // With no cadres the three detail queries are skipped, and their lists stay
                    // empty.
                    if (ctx.cadreIds.Count > 0)
                    {
                        ctx.resumes = await db.CadreResumes.Where(r => ctx.cadreIds.Contains(r.CadreId))
                            .OrderBy(r => r.BeginTime).ToListAsync();
                        // Family entries are ordered by IsAdd first, then SortOrder.
                        ctx.fams = await db.CadreFamilies.Where(f => ctx.cadreIds.Contains(f.CadreId))
                            .OrderBy(f => f.IsAdd).ThenBy(f => f.SortOrder).ToListAsync();
                        ctx.notes = await db.CadreNotes.Where(n => ctx.cadreIds.Contains(n.CadreId)).ToListAsync();
                    }
                }

                ctx.dataRoot = DocxBookmarkReplacer.ResolveDataRoot(env);
                var defaultDocPath = Path.Combine(ctx.dataRoot, "papers", "NewDefaultDoc.docx");
                // A missing template is answered with a plain message at the default success
                // status, not with an error code.
                if (!File.Exists(defaultDocPath))
                    return Results.Text("文件丢失，请保留现场并联系系统管理员。", "text/html; charset=utf-8");

                var table = Melritia.Api.Services.AppointDocService.BuildTableRows(
                    ctx.cadreIds, ctx.deptCode, ctx.seqOf, ctx.resumes, ctx.fams, ctx.notes,
                    null, false, ctx.meet, user);

                // When meet is null the serial part is empty, giving "阅件__预览.docx".
                var filename = $"阅件_{ctx.meet?.SerialNum ?? ""}_预览.docx";
                // Render returns the filled document as bytes, which are wrapped in a MemoryStream
                // for download.
                return Results.Stream(new MemoryStream(DocxBookmarkReplacer.Render(defaultDocPath, table)),
                    contentType: "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                    fileDownloadName: filename);
            };

        // Both routes use the same delegate, so POST and GET produce identical output.
        app.MapPost("/meetingManage/dealPad/frame/editDoc", renderPadDoc)
            .RequireAuthorization()
            .RequireCompatibleAnti();

        app.MapGet("/meetingManage/dealPad/frame/viewDoc", renderPadDoc)
            .RequireAuthorization()
            .RequireCompatibleAnti();
    }

    /// <summary>
    /// Per-request holder for the loaded data. Every collection starts empty so the table builder
    /// never receives null, and dataRoot is set before use.
    /// </summary>
    private sealed class PadCtx
    {
        public int? meetingId;
        public Domain.Entities.Meeting? meet;
        public List<int> cadreIds = new();
        public Dictionary<int, string?> deptCode = new();
        public Dictionary<int, int> seqOf = new();
        public List<Domain.Entities.CadreResume> resumes = new();
        public List<Domain.Entities.CadreFamily> fams = new();
        public List<Domain.Entities.CadreNote> notes = new();
        public string dataRoot = "";
    }
}
