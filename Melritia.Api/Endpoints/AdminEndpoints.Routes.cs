/*
 * Registers the admin HTTP routes for meeting data packages, cadre appointment forms (.lrmx), the
 * PAD settings record and the audit log. Most handlers first resolve the caller's scope through
 * ScopeGuard and refuse department-scoped or read-only accounts before touching files or rows.
 * Most also end by writing an audit entry through AuditRead. Package files live under
 * App_Data/packages beneath the content root. The export route records the relative path on the
 * newest DataPackages row for the meeting, and the by-id download, check and destroy routes
 * rebuild the absolute path from that stored value.
 */
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.IdentityModel.Tokens;
using Melritia.Api;
using Melritia.Api.Auth;
using Melritia.Infrastructure;
using Melritia.Domain.Entities;
using System.IO;

namespace Melritia.Api.Endpoints;

public static partial class AdminEndpoints
{
    /// <summary>
    /// Extension on WebApplication, meant to be called once at startup; every route below requires
    /// an authenticated caller through RequireAuthorization.
    /// </summary>
    public static void MapAdminEndpoints(this WebApplication app)
    {
        // ---- 导出数据包（国密SM4加密） ----
        app.MapGet("/api/admin/packages/{meetingId:int}/export", async (int meetingId, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db, IWebHostEnvironment env) =>
        {
            // Any exception from the scope check, the export or the bookkeeping becomes a problem
            // response carrying the exception message instead of propagating.
            try
            {
                var s = await ScopeGuard.ResolveAsync(p, db);
                // IsAll is tested before CanWrite, so a department-scoped account gets this
                // specific 403 even when it also lacks write access.
                if (!s.IsAll) return Results.Json(new { success = false, message = "「本处室」账号不能导出数据包（包内含全部上会干部材料）" }, statusCode: 403);
                if (!s.CanWrite) return ScopeGuard.ReadOnlyDenied();
                var dir = Path.Combine(env.ContentRootPath, "App_Data", "packages");
                // CreateDirectory does nothing when the folder exists, so the first export on a
                // fresh deployment needs no setup.
                Directory.CreateDirectory(dir);
                // Name uses local time to the second, so an export at 14:30:05 yields a name
                // ending in -143005.pkg.
                var fileName = $"PK{DateTime.Now:yyyyMMdd-HHmmss}.pkg";
                var path = Path.Combine(dir, fileName);
                // PhotoRoot points at App_Data so the exporter resolves stored photo paths against
                // it; the result supplies the byte size and cadre count used below.
                var res = await new PackageExporter(db) { PhotoRoot = Path.Combine(env.ContentRootPath, "App_Data") }.ExportEncryptedAsync(meetingId, path, "admin");
                // The row with the highest Id for the meeting is taken as the package just
                // written; if the meeting has no row, the file is still served but nothing is
                // recorded on it.
                var pkg = await db.DataPackages.Where(x => x.MeetingId == meetingId).OrderByDescending(x => x.Id).FirstOrDefaultAsync();
                if (pkg != null)
                {
                    pkg.Status = "delivered";
                    // Stored relative to the content root with forward slashes; the by-id routes
                    // turn '/' back into the platform separator.
                    pkg.FilePath = "App_Data/packages/" + fileName;
                    pkg.FileSize = res.Bytes;
                    pkg.DownloadedAt = DateTime.Now;
                    await db.SaveChangesAsync();
                }
                // Target falls back to 会议#<id> when no row exists; size is shown in whole KB by
                // integer division, so 1,500 bytes reads as 1 KB.
                await AuditRead(db, p, "导出数据包", pkg?.PkgNo ?? "会议#" + meetingId, $"{fileName}（{res.Bytes / 1024} KB，{res.Cadres} 人，国密SM4加密）");
                // Runs only after the new file is written, passing 3 as the limit for old exports
                // in the folder.
                PruneOldExports(dir, 3);
                return Results.File(path, "application/octet-stream", fileName);
            }
            catch (Exception ex) { return Results.Problem("导出失败：" + ex.Message); }
        }).RequireAuthorization();

        // 导出任免审批表（.lrmx）
        app.MapGet("/api/admin/cadres/{cadreId:int}/lrmx", async (int cadreId, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db, IWebHostEnvironment env) =>
        {
            // The cadre is loaded before the scope check, so an unknown id yields 404 for any
            // caller.
            var c = await db.Cadres.FirstOrDefaultAsync(x => x.Id == cadreId);
            if (c == null) return Results.NotFound(new { success = false, message = "干部不存在" });
            var s = await ScopeGuard.ResolveAsync(p, db);
            // Department-scoped accounts may only fetch cadres whose DeptId equals their own.
            if (!s.IsAll && c.DeptId != s.DeptId) return Results.Json(new { success = false, message = "「本处室」账号只能下载本处室干部的任免审批表" }, statusCode: 403);
            var resumes = await db.CadreResumes.Where(x => x.CadreId == cadreId).ToListAsync();
            var fams = await db.CadreFamilies.Where(x => x.CadreId == cadreId).ToListAsync();
            // Photo paths are resolved against App_Data, the same root the package export uses.
            var photo = LrmxExporter.LoadPhoto(Path.Combine(env.ContentRootPath, "App_Data"), c.PhotoPath);
            string? dept = null;
            // The department name is looked up only when the cadre has a DeptId; otherwise the
            // builder receives null.
            if (c.DeptId.HasValue) { dept = await db.Depts.Where(d => d.Id == c.DeptId.Value).Select(d => d.Name).FirstOrDefaultAsync(); }
            // The caller's Name claim goes to the builder, or null when the claim is absent.
            var bytes = LrmxExporter.BuildBytes(c, resumes, fams, photo, dept, p.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value);
            // A blank cadre name falls back to a generic prefix, so the file name never starts
            // with an underscore.
            var fileName = (string.IsNullOrWhiteSpace(c.Name) ? "任免表" : c.Name) + "_任免审批表.lrmx";
            await AuditRead(db, p, "下载任免表lrmx", c.Name, fileName + "（简历 " + resumes.Count + " 段）");
            return Results.File(bytes, "application/octet-stream", fileName);
        }).RequireAuthorization();

        // ---- PAD 数据设置（全局，随包下发；SysConfig pad.settings） ----
        app.MapGet("/api/admin/pad-settings", async (MelritiaDbContext db) =>
        {
            // A missing row, a null value or a whitespace-only value all fall back to the built-in
            // defaults below.
            var c = await db.SysConfigs.FirstOrDefaultAsync(x => x.ConfigKey == "pad.settings");
            if (c?.ConfigValue == null || c.ConfigValue.Trim().Length == 0)
            {
                // 默认值
                return Results.Ok(new { watermark = "示例市委组织部　机密★★　PAD-xx", fontLevel = "big", simpleTags = 1, confirmSubmit = 0, syncUpload = 0, exitSecure = "exit", matOrder = new[] { "t30", "exam", "report", "note" }, updatedAt = "" });
            }
            // The stored text is sent as-is with a JSON content type, so whatever the PUT route
            // last saved passes through without re-parsing.
            return Results.Content(c.ConfigValue, "application/json");
        }).RequireAuthorization();

        app.MapPut("/api/admin/pad-settings", async (System.Text.Json.JsonElement body, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db) =>
        {
            var s = await ScopeGuard.ResolveAsync(p, db);
            if (!s.CanWrite) return ScopeGuard.ReadOnlyDenied();
            // The body's top-level properties become a dictionary; a JSON null body deserializes
            // to null and becomes an empty map.
            var d = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(body.GetRawText()) ?? new Dictionary<string, System.Text.Json.JsonElement>();
            var map = new Dictionary<string, object?>();
            // String values are unwrapped to .NET strings, while other kinds stay JsonElement so
            // they serialize back unchanged.
            foreach (var kv in d) map[kv.Key] = kv.Value.ValueKind == System.Text.Json.JsonValueKind.String ? kv.Value.GetString() : (object)kv.Value;
            // updatedAt is always overwritten with server time, discarding any value the client
            // sent.
            map["updatedAt"] = DateTime.Now.ToString(DateFmt);
            // The whole map replaces the stored value, so keys the client omits are dropped rather
            // than merged with earlier settings.
            var json = System.Text.Json.JsonSerializer.Serialize(map);
            var row = await db.SysConfigs.FirstOrDefaultAsync(x => x.ConfigKey == "pad.settings");
            // The first save creates the row with IsSecret 0; later saves reuse it.
            if (row == null) { row = new SysConfig { ConfigKey = "pad.settings", IsSecret = 0, Remark = "PAD端数据设置（全局，随数据包下发）" }; db.SysConfigs.Add(row); }
            row.ConfigValue = json;
            row.UpdatedAt = DateTime.Now;
            // "—" is stored when the caller has no Name claim.
            row.UpdatedBy = p.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value ?? "—";
            await db.SaveChangesAsync();
            await AuditRead(db, p, "保存PAD数据设置", "pad.settings", "全局设置已更新，下次导出数据包生效");
            return Results.Ok(new { success = true, message = "已保存 · 下次导出数据包即生效" });
        }).RequireAuthorization();

        // ---- 生成数据包（单场会议，见 AdminEndpoints.GeneratePackage 的 GeneratePkg）----
        app.MapPost("/api/admin/packages/generate", GeneratePkg).RequireAuthorization();

        // ---- 销毁数据包 ----
        app.MapPost("/api/admin/packages/{pkgId:int}/destroy", async (int pkgId, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) =>
        {
            var s = await ScopeGuard.ResolveAsync(p, db);
            // Destroying requires an all-scope account with write access.
            if (!s.IsAll) return Results.Json(new { success = false, message = "无权销毁数据包" }, statusCode: 403);
            if (!s.CanWrite) return ScopeGuard.ReadOnlyDenied();
            var pkg = await db.DataPackages.FirstOrDefaultAsync(x => x.Id == pkgId);
            // Both outcomes answer 200: a missing package gives success false, while an already
            // destroyed one gives success true, so a repeated call reports success.
            if (pkg == null) return Results.Ok(new { success = false, message = "数据包不存在" });
            if (pkg.Status == "destroyed") return Results.Ok(new { success = true, message = "该包已销毁，无需重复操作" });
            bool deleted = false;
            // A row without FilePath is marked destroyed without touching disk.
            if (!string.IsNullOrWhiteSpace(pkg.FilePath))
            {
                var full = Path.Combine(env.ContentRootPath, pkg.FilePath.Replace('/', Path.DirectorySeparatorChar));
                // deleted stays false when the file is already gone, which only changes the audit
                // and reply wording. If deletion throws, the handler returns before the status
                // change, leaving the row untouched.
                try { if (File.Exists(full)) { File.Delete(full); deleted = true; } }
                catch (Exception ex) { return Results.Ok(new { success = false, message = "导出文件删除失败，未置为已销毁：" + ex.Message }); }
            }
            // Status changes only after the file step succeeded or was skipped.
            pkg.Status = "destroyed"; await db.SaveChangesAsync();
            await AuditRead(db, p, "销毁数据包", pkg.PkgNo, deleted ? "已删除导出文件并置为已销毁" : "已置为已销毁（导出文件此前不存在）");
            return Results.Ok(new { success = true, message = "已销毁 " + pkg.PkgNo + (deleted ? "（导出文件已删除）" : "") });
        }).RequireAuthorization();

        // ---- 校验（导出前自检）----
        app.MapGet("/api/admin/packages/{meetingId:int}/check", async (int meetingId, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db, IWebHostEnvironment env) =>
        {
            // The self-check writes a temporary database named by meeting id and HHmmss time into
            // the packages folder. The finally block deletes it whether verification passes or
            // throws.
            var dir = Path.Combine(env.ContentRootPath, "App_Data", "packages"); Directory.CreateDirectory(dir);
            var tmp = Path.Combine(dir, $"check-{meetingId}-{DateTime.Now:HHmmss}.db");
            VerifyReport v;
            try
            {
                // Uses ExportAsync rather than ExportEncryptedAsync, and the file goes straight to
                // PackageVerifier.Verify with no decoding step.
                await new PackageExporter(db).ExportAsync(meetingId, tmp, "check");
                v = PackageVerifier.Verify(tmp);
            }
            finally { try { File.Delete(tmp); } catch { } }
            // The audit detail keeps only the first three errors, joined with a full-width
            // semicolon.
            await AuditRead(db, p, "校验数据包", v.PkgNo ?? "会议#" + meetingId, v.Ok ? "校验通过" : "校验未通过：" + string.Join("；", v.Errors.Take(3)));
            // Byte totals are reported in whole KB by integer division, but the response carries
            // the full Errors list.
            return Results.Ok(new { v.Ok, v.PkgNo, v.MeetingName, v.ExpireAt, v.Watermark, v.MatOrder, counts = new { cadres = v.Cadres, resumes = v.Resumes, families = v.Families, notes = v.Notes, materials = v.Materials, docs = v.Docs, padBound = v.PadBound, pdfFiles = v.PdfFiles, pdfKB = v.PdfBytes / 1024, docFiles = v.DocFiles, docKB = v.DocBytes / 1024, docLines = v.DocLines }, v.MissingTables, v.MissingConfig, v.Errors, v.Bytes });
        }).RequireAuthorization();

        // ---- 已生成数据包下载（按包ID；从「补充与备份」按单包下载 / 从工作包列表）----
        app.MapGet("/api/admin/packages/by-id/{pkgId:int}/file", async (int pkgId, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db, IWebHostEnvironment env) =>
        {
            // Downloading requires all-scope but, unlike export and destroy, not CanWrite.
            var s = await ScopeGuard.ResolveAsync(p, db);
            if (!s.IsAll) return Results.Json(new { success = false, message = "「本处室」账号不能下载数据包（包内含全部上会干部材料）" }, statusCode: 403);
            var pkg = await db.DataPackages.FirstOrDefaultAsync(x => x.Id == pkgId);
            if (pkg == null) return Results.NotFound(new { success = false, message = "数据包不存在" });
            if (pkg.Status == "destroyed") return Results.NotFound(new { success = false, message = "该数据包已销毁，文件不可下载" });
            // A null FilePath is combined as an empty string; the IsNullOrWhiteSpace test on the
            // next line rejects that case before any file access.
            var full = Path.Combine(env.ContentRootPath, (pkg.FilePath ?? "").Replace('/', Path.DirectorySeparatorChar));
            if (string.IsNullOrWhiteSpace(pkg.FilePath) || !File.Exists(full)) return Results.NotFound(new { success = false, message = "包文件不在服务器上（可能已被清理），请重新生成该数据包" });
            await AuditRead(db, p, "下载数据包", pkg.PkgNo, Size(pkg.FileSize));
            // The download is named from PkgNo, not from the timestamped file name on disk.
            return Results.File(full, "application/octet-stream", pkg.PkgNo + ".pkg");
        }).RequireAuthorization();

        // Reads an already exported file whole, requires an encrypted header, and decrypts it with
        // the exporter's master key into a temp file. It then verifies that file and removes it in
        // finally. Every failure returns 200 with success false instead of an HTTP error.
        app.MapGet("/api/admin/packages/by-id/{pkgId:int}/check", async (int pkgId, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db, IWebHostEnvironment env) =>
        {
            var pkg = await db.DataPackages.FirstOrDefaultAsync(x => x.Id == pkgId);
            if (pkg == null) return Results.Ok(new { success = false, message = "数据包不存在" });
            if (pkg.Status == "destroyed") return Results.Ok(new { success = false, message = "该数据包已销毁，无文件可校验" });
            var full = Path.Combine(env.ContentRootPath, (pkg.FilePath ?? "").Replace('/', Path.DirectorySeparatorChar));
            if (string.IsNullOrWhiteSpace(pkg.FilePath) || !File.Exists(full)) return Results.Ok(new { success = false, message = "包文件不在服务器上（可能已被清理），请重新生成" });
            var enc = await File.ReadAllBytesAsync(full);
            // Only the encrypted flag of the header tuple is used; a file without it is rejected
            // before any decode is attempted.
            var headerOk = PackageCrypto.ReadHeader(enc).encrypted;
            if (!headerOk) return Results.Ok(new { success = false, message = "包文件头部无效，不是本系统生成的数据包" });
            var key = new PackageExporter(db).MasterKey();
            // The GUID name keeps concurrent checks from colliding in the shared temp folder.
            var tmp = Path.Combine(Path.GetTempPath(), $"chk-{Guid.NewGuid():N}.db");
            VerifyReport v;
            try
            {
                // Errors from either Decode or Verify are caught and reported as a decryption
                // failure, and the finally block still removes any partial temp file.
                await File.WriteAllBytesAsync(tmp, PackageCrypto.Decode(enc, key));
                v = PackageVerifier.Verify(tmp);
            }
            catch (Exception ex) { return Results.Ok(new { success = false, message = "解密失败：" + ex.Message }); }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
            await AuditRead(db, p, "校验数据包", pkg.PkgNo, v.Ok ? "校验通过" : "校验未通过：" + string.Join("；", v.Errors.Take(3)));
            // Same shape as the pre-export check response, plus a one-line summary.
            return Results.Ok(new { v.Ok, v.PkgNo, v.MeetingName, v.ExpireAt, v.Watermark, v.MatOrder, counts = new { cadres = v.Cadres, resumes = v.Resumes, families = v.Families, notes = v.Notes, materials = v.Materials, docs = v.Docs, padBound = v.PadBound, pdfFiles = v.PdfFiles, pdfKB = v.PdfBytes / 1024, docFiles = v.DocFiles, docKB = v.DocBytes / 1024, docLines = v.DocLines }, v.MissingTables, v.MissingConfig, v.Errors, v.Bytes, summary = v.Ok ? "校验通过：包内容完整、配置齐全" : "校验未通过：" + string.Join("；", v.Errors.Take(3)) });
        }).RequireAuthorization();

        // ---- 首次登录数据体系引导状态 ----
        app.MapGet("/api/admin/bootstrap", async (int? meetingId, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db, IWebHostEnvironment env) =>
        {
            // ComputeBootstrapAsync takes the optional meetingId, and its Scope result is then
            // passed to ApplyScope together with the caller.
            var r = await ComputeBootstrapAsync(db, meetingId, env.ContentRootPath);
            await ApplyScope(db, p, r.Scope);
            await AuditRead(db, p, "查看数据体系引导", "首登", "—");
            // The Frozen fields are constants here. TplDone is forced true when Candidates is
            // empty, so an empty candidate list is reported as template done.
            return Results.Ok(new { r.SyncDone, r.CadreCount, r.RelationCount, r.Step, r.IncludedN, r.MatRequired, Frozen = false, FrozenBy = "", FrozenAt = null as string, Candidates = r.Candidates, r.BundleDone, r.IncludedTotal, r.BoundN, r.UnboundN, r.PrintedN, r.WaitingFiles, r.WaitingArtifacts, r.CurrentMeetingName, r.CurrentMeetingId, r.Warnings, TplDone = r.TplDone || r.Candidates.Count == 0, TplDownloaded = r.TplDownloaded, r.Scope });
        }).RequireAuthorization();

        // ---- 审计日志 ----
        app.MapGet("/api/admin/auditlogs", async (int? page, int? size, string? q, string? action, string? from, string? to, MelritiaDbContext db) =>
        {
            // Defaults are page 1 and 20 rows; page 3 with size 20 skips 40 rows.
            var pg = page ?? 1; var sz = size ?? 20;
            var query = BuildAuditQuery(db, q, action, from, to);
            // Total counts every filtered row before paging.
            var total = await query.CountAsync();
            var rows = await query.OrderByDescending(x => x.At).Skip((pg - 1) * sz).Take(sz).ToListAsync();
            var items = new List<object>();
            foreach (var x in rows)
            {
                // Metadata parsed from Detail supplies phone ("—" when absent) and sr (null when
                // absent).
                var md = ParseAuditMeta(x.Detail);
                // Finds the user's Enabled flag by matching RealName to the logged user name, one
                // query per row; -1 is sent when no user matches.
                var uSt = await db.SysUsers.Where(u => u.RealName == x.UserName).Select(u => (int?)u.Enabled).FirstOrDefaultAsync();
                items.Add(new { id = x.Id, at = x.At.ToString(TimeFmt), user = x.UserName, role = x.Role, action = x.Action, target = x.Target, detail = x.Detail, ip = x.Ip, device = x.Device, result = x.Success == 1 ? "ok" : "fail", phone = md.TryGetValue("phone", out var ph) ? ph : "—", _uSt = uSt ?? -1, _sr = md.TryGetValue("sr", out var sr) ? sr : null });
            }
            return Results.Ok(new { items, total });
        }).RequireAuthorization();

        // 一键导出 CSV（筛选后全量，带UTF-8 BOM）。
        app.MapGet("/api/admin/auditlogs/export", async (string? q, string? action, string? from, string? to, System.Security.Claims.ClaimsPrincipal p, MelritiaDbContext db) =>
        {
            // The export is capped at the 20,000 newest rows after filtering.
            var rows = await BuildAuditQuery(db, q, action, from, to).OrderByDescending(x => x.At).Take(20000).ToListAsync();
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("时间,操作人,角色,动作,对象,详情,IP,来源设备,结果");
            foreach (var x in rows)
                sb.AppendLine(string.Join(",", Csv(x.At.ToString(TimeFmt)), Csv(x.UserName), Csv(x.Role), Csv(x.Action), Csv(x.Target), Csv(x.Detail), Csv(x.Ip), Csv(x.Device), x.Success == 1 ? "成功" : "失败"));
            var utf8 = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
            // Encoding.UTF8.GetBytes emits no byte order mark, so the preamble is copied in front
            // to let readers detect UTF-8 for the Chinese text.
            var pre = System.Text.Encoding.UTF8.GetPreamble();
            var csvBytes = new byte[pre.Length + utf8.Length];
            Buffer.BlockCopy(pre, 0, csvBytes, 0, pre.Length);
            Buffer.BlockCopy(utf8, 0, csvBytes, pre.Length, utf8.Length);
            // The audit target records the row count, and the detail lists the filters, with "-"
            // for any filter not given.
            await AuditRead(db, p, "导出审计日志", $"{rows.Count} 条", $"筛选：{q ?? "-"} / {action ?? "-"} / {from ?? "-"}~{to ?? "-"}");
            // The file name carries local time to the minute.
            return Results.File(csvBytes, "text/csv; charset=utf-8", "审计日志_" + DateTime.Now.ToString("yyyyMMddHHmm") + ".csv");
        }).RequireAuthorization();
    }
}
