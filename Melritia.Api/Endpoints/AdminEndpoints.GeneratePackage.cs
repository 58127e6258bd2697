/*
 * Creates a data package for a meeting and exports it as an encrypted file. The caller's scope and
 * write rights, the meeting's existence and lock state, and the request fields are checked first.
 * A DataPackage row is then saved, along with one item per material type and its pad assignments.
 * The file is exported under App_Data/packages, and the row is updated with its path and size and
 * marked delivered. Saves run in three rounds because the child rows need the generated package Id
 * and the file details exist only after export.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Melritia.Api.Auth;
using Melritia.Domain;
using Melritia.Domain.Entities;
using Melritia.Infrastructure;

namespace Melritia.Api.Endpoints;

public static partial class AdminEndpoints
{
    /// <summary>
    /// Request body. matOrder lists the chosen material types, padNos the target pads, and expireAt
    /// is free text parsed below. Blank optional fields fall back to defaults when the row is
    /// built.
    /// </summary>
    sealed record GeneratePkgReq(int meetingId, List<string> matOrder,
        string? clearPolicy, string encrypt, List<string>? padNos,
        string? watermark, string? fontLevel, int? allowFontChange, string? expireAt);

    private static async Task<IResult> GeneratePkg(GeneratePkgReq req, ClaimsPrincipal p, MelritiaDbContext db, IWebHostEnvironment env)
    {
        try
        {
            // 全局数据包由超管生成：「本处室」视角没有权限（服务内容含全部上会干部材料）
            var scope = await ScopeGuard.ResolveAsync(p, db);
            // The scope check runs before the write check, so a restricted read-only account gets
            // the 403 scope message rather than the read-only denial.
            if (!scope.IsAll) return Results.Json(new { ok = false, msg = "「本处室」账号不能生成数据包（包内含全部上会干部材料）" }, statusCode: 403);
            if (!scope.CanWrite) return ScopeGuard.ReadOnlyDenied();
            var meeting = await db.Meetings.FirstOrDefaultAsync(x => x.Id == req.meetingId && x.IsDeleted == 0);
            if (meeting is null) return Results.Ok(new { ok = false, msg = "会议不存在" });
            // 出包前先校验会期状态机（已锁期拒绝出包，避免锁期后材料漂移）
            var lockMsg = MeetingGuard.CheckWritable(meeting);
            // A locked meeting is answered with 409.
            if (lockMsg != null) return Results.Json(new { ok = false, msg = lockMsg }, statusCode: 409);
            // 服务端校验：至少选 1 种材料、材料类型必须属于已知集合、加密方式已支持
            if (req.matOrder is null || req.matOrder.Count == 0) return Results.Ok(new { ok = false, msg = "请至少选择一种材料类型" });
            // All unknown types are collected so that one reply can list them together.
            var invalid = req.matOrder.Where(t => !MaterialType.All.Contains(t)).ToList();
            if (invalid.Count > 0) return Results.Ok(new { ok = false, msg = $"材料类型非法：{string.Join("、", invalid)}" });
            // Only sm4_pwd is refused; any other non-blank encrypt value is stored as given.
            if (req.encrypt == "sm4_pwd") return Results.Ok(new { ok = false, msg = "口令模式尚未在 PAD 端实现校验，请选择「国密SM4（不加口令）」" });
            var day = (meeting.HeldAt ?? DateTime.Now).ToString("yyyyMMdd");
            // The sequence counts this meeting's packages whose number starts with PK plus the
            // day. With two such packages, the new number is PK{day}-03. Uniqueness is then
            // checked across all packages, and the number is bumped until it is free.
            var seq = await db.DataPackages.CountAsync(x => x.MeetingId == meeting.Id && x.PkgNo.StartsWith("PK" + day));
            var pkgNo = $"PK{day}-{seq + 1:00}";
            while (await db.DataPackages.AnyAsync(x => x.PkgNo == pkgNo)) pkgNo = $"PK{day}-{++seq + 1:00}";
            DateTime? expireAt = default;
            if (!string.IsNullOrWhiteSpace(req.expireAt))
            {
                var formats = new[] { DateFmt, TimeFmt, "yyyy/MM/dd HH:mm" };
                // Exact formats are tried first, then a lenient parse. Text that fits neither
                // leaves expireAt null.
                if (DateTime.TryParseExact(req.expireAt.Trim(), formats, null, System.Globalization.DateTimeStyles.None, out var ea)) expireAt = ea;
                else if (DateTime.TryParse(req.expireAt, out var ea2)) expireAt = ea2;
            }
            // An expiry at or before now is refused.
            if (expireAt is not null && expireAt.Value <= DateTime.Now) return Results.Ok(new { ok = false, msg = "有效期必须晚于当前时间，否则 PAD 会拒绝加载" });
            var pkg = new DataPackage
            {
                MeetingId = meeting.Id, PkgNo = pkgNo,
                Encrypt = string.IsNullOrWhiteSpace(req.encrypt) ? "sm4" : req.encrypt,
                ExpireAt = expireAt,
                ClearPolicy = string.IsNullOrWhiteSpace(req.clearPolicy) ? "expire" : req.clearPolicy,
                Watermark = string.IsNullOrWhiteSpace(req.watermark) ? (meeting.Secret + meeting.SecretStars) : req.watermark,
                FontLevel = string.IsNullOrWhiteSpace(req.fontLevel) ? "big" : req.fontLevel,
                AllowFontChange = req.allowFontChange ?? 1,
                Status = "created",
                CreatedBy = p.FindFirst(ClaimTypes.Name)?.Value ?? "—",
                CreatedAt = DateTime.Now,
            };
            db.DataPackages.Add(pkg);
            // This first save produces pkg.Id, which the item and device rows reference.
            await db.SaveChangesAsync();
            // mat headers
            int sort = 0;
            // Every known type gets a row, with Sort from 1 to n in MaterialType.All order. Only
            // the selected types are enabled; the chosen order reaches the exporter through
            // MatOrderOverride.
            foreach (var mt in MaterialType.All)
                db.PackageItems.Add(new PackageItem { PackageId = pkg.Id, MaterialType = mt, Enabled = req.matOrder.Contains(mt) ? 1 : 0, Sort = ++sort });
            if (req.padNos is { Count: > 0 })
            {
                // Unknown pad numbers are dropped silently; toPads in the reply counts only the pads
                // assigned here.
                var pads = await db.PadDevices.Where(x => req.padNos.Contains(x.PadNo)).ToListAsync();
                // Pads are linked only if their PadNo matches.
                foreach (var pad in pads) db.PackageDevices.Add(new PackageDevice { PackageId = pkg.Id, PadId = pad.Id });
            }
            await db.SaveChangesAsync();
            // 导出实体文件（mat_order 由界面勾选决定）
            var outDir = Path.Combine(env.ContentRootPath, "App_Data", "packages");
            Directory.CreateDirectory(outDir);
            var fileName = pkgNo + ".pkg";
            var outPath = Path.Combine(outDir, fileName);
            var exporter = new PackageExporter(db) { PhotoRoot = Path.Combine(env.ContentRootPath, "App_Data"), MatOrderOverride = req.matOrder };
            var er = await exporter.ExportEncryptedAsync(meeting.Id, outPath, "admin");
            // A relative path is stored, with forward slashes regardless of platform.
            pkg.FilePath = "App_Data/packages/" + fileName;
            pkg.FileSize = er.Bytes;
            pkg.Status = "delivered";
            await db.SaveChangesAsync();
            // The audit text shows size as integer KB, and the expiry is blank when there is none.
            await AdminEndpoints.AuditRead(db, p, "生成数据包", pkgNo, $"{fileName}（{er.Bytes / 1024} KB，{er.Cadres} 人，有效期 {expireAt?.ToString(DateFmt)}）");
            // toPads is read back from the database, so it reflects the device rows actually
            // saved.
            return Results.Ok(new { ok = true, pkgNo, size = er.Bytes, sizeText = (er.Bytes / 1024.0).ToString("F1") + " KB", cadres = er.Cadres, expireAt = expireAt?.ToString(DateFmt) ?? "", toPads = await db.PackageDevices.CountAsync(x => x.PackageId == pkg.Id), msg = $"已生成 {pkgNo}（{er.Bytes / 1024} KB，{er.Cadres} 人），可在列表右侧下载" });
        }
        catch (Exception ex) { return Results.Problem($"生成数据包失败：{ex.Message}"); }
    }
}
