/*
 * Builds the setup progress shown on the admin bootstrap page and parses audit detail strings.
 * ComputeBootstrapAsync reads global cadre counts. For one meeting it then reads the roster, the
 * required material files on disk, the appointment documents, the newest usable data package and
 * the read receipts, and fills a BootstrapResult. It ends by checking six setup steps: Step is the
 * first one not done, and Warnings lists every one not done. ComputeBootstrapAsync leaves Scope at
 * its defaults; ApplyScope fills it from the caller's data scope. ParseAuditMeta stands apart and
 * turns a detail string into key/value pairs.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Melritia.Api.Auth;
using Melritia.Infrastructure;

namespace Melritia.Api.Endpoints;

/// <summary>首登引导状态（/api/admin/bootstrap）与审计详情解析。</summary>
public static partial class AdminEndpoints
{
    /// <summary>
    /// One roster cadre with the codes from RequiredMats that still have no existing file for this
    /// meeting; an empty Missing means the cadre is complete.
    /// </summary>
    public sealed record BootstrapCandidate(int Id, string Name, List<string> Missing);

    /// <summary>
    /// IsAll with DeptCode "all", or one department's code and name; both strings stay empty when a
    /// scoped caller has no department id or an unknown one.
    /// </summary>
    public sealed class BootstrapScope
    {
        public bool IsAll { get; set; }
        public string DeptCode { get; set; } = "";
        public string DeptName { get; set; } = "";
        public bool ReadOnly { get; set; }
    }

    /// <summary>
    /// When no meeting is found, every meeting-dependent count stays zero and Candidates stays
    /// empty.
    /// </summary>
    public sealed class BootstrapResult
    {
        public bool SyncDone { get; set; }
        public int CadreCount { get; set; }
        public int RelationCount { get; set; }
        public int Step { get; set; }
        public int IncludedN { get; set; }
        public int IncludedTotal { get; set; }
        public int MatRequired { get; set; }
        public int WaitingFiles { get; set; }
        public int WaitingArtifacts { get; set; }
        public List<BootstrapCandidate> Candidates { get; set; } = new();
        public bool BundleDone { get; set; }
        public int BoundN { get; set; }
        public int UnboundN { get; set; }
        public int PrintedN { get; set; }
        public int CurrentMeetingId { get; set; }
        public string CurrentMeetingName { get; set; } = "";
        public List<string> Warnings { get; set; } = new();
        public bool TplDone { get; set; }
        public bool TplDownloaded { get; set; }
        public BootstrapScope Scope { get; set; } = new();
    }

    // 必备材料：任免审批表 + 考察材料
    private static readonly string[] RequiredMats = { "t30", "exam" };

    /// <summary>工作会议（给定 meetingId，否则最新一场未删除的会议）的引导进度。</summary>
    private static async Task<BootstrapResult> ComputeBootstrapAsync(MelritiaDbContext db, int? meetingId, string contentRoot)
    {
        // The two global counts run whether or not a meeting exists, so the first setup check
        // depends only on whether any cadre has been imported.
        var r = new BootstrapResult { CadreCount = await db.Cadres.CountAsync(), RelationCount = await db.CadreRelations.CountAsync() };
        r.SyncDone = r.CadreCount > 0;
        // A given meetingId must match a non-deleted meeting; if it does not, m is null and there
        // is no fallback to the latest meeting.
        var m = meetingId.HasValue
            ? await db.Meetings.FirstOrDefaultAsync(x => x.Id == meetingId.Value && x.IsDeleted == 0)
            : await db.Meetings.Where(x => x.IsDeleted == 0).OrderByDescending(x => x.Id).FirstOrDefaultAsync();
        if (m != null)
        {
            r.CurrentMeetingId = m.Id; r.CurrentMeetingName = m.Name;
            var roster = await db.MeetingCadres.Where(x => x.MeetingId == m.Id).OrderBy(x => x.SortNo)
                .Select(x => new { x.CadreId, x.Cadre.Name }).ToListAsync();
            var mats = await db.Materials.Where(x => x.MeetingId == m.Id && x.IsDeleted == 0 && x.CadreId != null && RequiredMats.Contains(x.Type) && x.FilePath != null)
                .Select(x => new { x.CadreId, x.Type, x.FilePath }).ToListAsync();
            // A material counts only when its file exists under App_Data, so a database row whose
            // file is gone is still reported as missing; the set holds (cadre, type) pairs.
            var have = mats.Where(x => File.Exists(Path.Combine(contentRoot, "App_Data", x.FilePath!))).Select(x => (x.CadreId!.Value, x.Type)).ToHashSet();
            foreach (var c in roster)
                r.Candidates.Add(new BootstrapCandidate(c.CadreId, c.Name, RequiredMats.Where(t => !have.Contains((c.CadreId, t))).ToList()));
            r.IncludedTotal = roster.Count;
            // Example: three roster cadres, one with both files, one with only t30, one with
            // neither: IncludedN 1, IncludedTotal 3, MatRequired 6, WaitingFiles 0+1+2 = 3,
            // TplDone false.
            r.IncludedN = r.Candidates.Count(c => c.Missing.Count == 0);
            r.MatRequired = RequiredMats.Length * roster.Count;
            r.WaitingFiles = r.Candidates.Sum(c => c.Missing.Count);
            // With an empty roster All is true, so TplDone is true.
            r.TplDone = r.Candidates.All(c => !c.Missing.Contains("t30"));
            var names = roster.Select(x => x.Name).ToList();
            // Download logs are matched by their Target string against roster cadre names, not
            // ids; one match for any roster cadre sets the flag.
            r.TplDownloaded = await db.AuditLogs.AnyAsync(x => x.Action == "下载任免表lrmx" && x.Target != null && names.Contains(x.Target));

            // 任免文件：与 /api/admin/packages/precheck 同一规则（部务会每个启用处室一份，其余整会一份）
            var docDepts = await db.AppointDocs.Where(x => x.MeetingId == m.Id && x.IsDeleted == 0).Select(x => x.DeptId).ToListAsync();
            // For buwu meetings each enabled department with no non-deleted document counts as one
            // waiting file; for other types one document from any department is enough.
            r.WaitingArtifacts = m.Type == "buwu"
                ? await db.Depts.CountAsync(d => d.Enabled == 1 && !docDepts.Contains(d.Id))
                : (docDepts.Count == 0 ? 1 : 0);

            // The newest non-destroyed package whose file exists, with the path taken relative to
            // the content root (not App_Data) and '/' turned into the platform separator; older
            // packages are tried in turn when newer files are missing.
            var pkg = (await db.DataPackages.Where(x => x.MeetingId == m.Id && x.Status != "destroyed" && x.FilePath != null)
                    .OrderByDescending(x => x.Id).ToListAsync())
                .FirstOrDefault(x => File.Exists(Path.Combine(contentRoot, x.FilePath!.Replace('/', Path.DirectorySeparatorChar))));
            r.BundleDone = pkg != null;
            r.BoundN = pkg == null ? 0 : await db.PackageDevices.CountAsync(x => x.PackageId == pkg.Id);
            // Counts every pad device, whichever package it is bound to, minus the ones bound to
            // the chosen package.
            r.UnboundN = await db.PadDevices.CountAsync() - r.BoundN;
            var ids = roster.Select(x => x.CadreId).ToList();
            // Counts distinct cadre ids, so several receipts for one roster cadre count once;
            // cadres not on the roster are ignored.
            r.PrintedN = await db.ReadReceipts.Where(x => x.MeetingId == m.Id && ids.Contains(x.CadreId)).Select(x => x.CadreId).Distinct().CountAsync();
        }

        // With no meeting, the file and document checks pass on their zero counts, so the warnings
        // are for the missing roster, package and binding, plus cadres if none were imported.
        var steps = new (bool done, string warn)[]
        {
            (r.SyncDone, "尚未导入干部信息（任免审批表 .lrmx）"),
            (r.IncludedTotal > 0, m == null ? "还没有会议，请先新建会议" : "当前会议还没有上会人选"),
            (r.WaitingFiles == 0, $"还有 {r.WaitingFiles} 份必备材料（任免审批表 / 考察材料）未上传"),
            (r.WaitingArtifacts == 0, $"还有 {r.WaitingArtifacts} 份任免文件未上传"),
            (r.BundleDone, "尚未生成数据包"),
            (r.BoundN > 0, "数据包尚未绑定平板"),
        };
        // FindIndex gives -1 when every check passes, which becomes 0 here and is then replaced by
        // 7, one past the last check; otherwise Step is the 1-based position of the first failure,
        // e.g. 2 when cadres exist but the meeting has no roster.
        r.Step = Array.FindIndex(steps, s => !s.done) + 1;
        if (r.Step == 0) r.Step = steps.Length + 1;
        r.Warnings = steps.Where(s => !s.done).Select(s => s.warn).ToList();
        return r;
    }

    /// <summary>按调用者的数据权限填写引导页的范围：全部处室，或本处室（编码、名称），以及是否只读。</summary>
    private static async Task ApplyScope(MelritiaDbContext db, ClaimsPrincipal p, BootstrapScope scope)
    {
        // The department is looked up only for a scoped caller with a department id; an unknown id
        // leaves code and name empty.
        var s = await ScopeGuard.ResolveAsync(p, db);
        scope.IsAll = s.IsAll; scope.ReadOnly = s.ReadOnly;
        var d = s.IsAll || s.DeptId == null ? null : await db.Depts.FirstOrDefaultAsync(x => x.Id == s.DeptId);
        scope.DeptCode = s.IsAll ? "all" : d?.Code ?? "";
        scope.DeptName = s.IsAll ? ScopeGuard.AllDepts : d?.Name ?? "";
    }

    /// <summary>审计详情里的「键=值」对（以空格分隔，如「类型=buwu 届次=192」）。</summary>
    private static Dictionary<string, string> ParseAuditMeta(string? detail)
    {
        var d = new Dictionary<string, string>();
        // Splits on both the ASCII space and the ideographic space U+3000; empty tokens from
        // repeated spaces are dropped.
        foreach (var tok in (detail ?? "").Split(new[] { ' ', '　' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var i = tok.IndexOf('=');
            // The key is the text before the first '='; tokens with no '=' or a leading '=' are
            // skipped, a later duplicate key overwrites an earlier one, and "a=b=c" yields key a
            // with value b=c.
            if (i > 0) d[tok[..i]] = tok[(i + 1)..];
        }
        return d;
    }
}
