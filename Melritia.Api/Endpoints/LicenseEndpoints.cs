/*
 * Exposes HTTP routes for licensing: one returns the code from MachineCode.Collect, one flattens
 * LicenseService.Status into JSON, and one imports license text. The import route takes text from
 * an uploaded file, a form field, a JSON body or the raw body, passes it to LicenseService.Import,
 * writes an audit entry, then reads Status again so the reply shows the state after import. Only
 * the import route calls RequireAuthorization.
 */
using Melritia.Api.Auth;
using Melritia.Infrastructure;
using Melritia.Infrastructure.Licensing;

namespace Melritia.Api.Endpoints;

public static class LicenseEndpoints
{
    public static void MapLicenseEndpoints(this WebApplication app)
    {
        // Degraded is passed through unchanged from the collection result.
        app.MapGet("/api/license/machine-code", () => {
            var r = MachineCode.Collect();
            return Results.Ok(new { ok = true, code = r.Code, degraded = r.Degraded });
        });

        app.MapGet("/api/license/status", (LicenseService lic) => {
            var s = lic.Status;
            // Unset optional dates become null, and all times are converted to server local time
            // at minute precision.
            return Results.Ok(new {
                ok = true,
                state = s.State.ToString(),
                stateText = s.StateText,
                machineCode = s.MachineCode,
                customer = s.Customer,
                serial = s.Serial,
                period = s.PeriodText,
                notBefore = s.NotBefore?.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                expireAt = s.ExpireAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                daysLeft = s.DaysLeft,
                reason = s.Reason,
                nowUsed = s.NowUsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                clockAlert = s.ClockAlert,
                clockAlertText = s.ClockAlertText,
                anchorAlert = s.AnchorAlert,
                clockBackCount = s.ClockBackCount,
                machineDegraded = s.MachineDegraded,
            });
        });

        app.MapPost("/api/license/import", async (HttpContext ctx, LicenseService lic, System.Security.Claims.ClaimsPrincipal p) => {
            // 兼容两种提交：表单上传文件（content/file）或 application/json { "content": "..." }
            string? content = null;
            if (ctx.Request.HasFormContentType) {
                var form = await ctx.Request.ReadFormAsync();
                // Only the first uploaded file is read; with no file, the content form field is
                // used instead.
                var file = form.Files.Count > 0 ? form.Files[0] : null;
                if (file != null)
                    using (var reader = new StreamReader(file.OpenReadStream())) content = await reader.ReadToEndAsync();
                else content = form["content"].ToString();
            } else {
                using var reader = new StreamReader(ctx.Request.Body);
                var body = await reader.ReadToEndAsync();
                // A body starting with a brace is tried as JSON; if parsing throws or there is no
                // content property, the whole body is used as the license text.
                if (!string.IsNullOrWhiteSpace(body) && body.TrimStart().StartsWith("{")) {
                    try {
                        using var doc = System.Text.Json.JsonDocument.Parse(body);
                        if (doc.RootElement.TryGetProperty("content", out var c)) content = c.GetString();
                        else content = body;
                    } catch { content = body; }
                } else content = body;
            }
            // Blank content gets ok false in a normal 200 reply, and Import is not called.
            if (string.IsNullOrWhiteSpace(content)) return Results.Ok(new { ok = false, msg = "没有收到许可证内容。" });
            (bool ok, string msg) result = lic.Import(content!);
            // Any failure while writing the audit entry is swallowed, so the import result is
            // still returned.
            try {
                var operatorName = p.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value ?? "-";
                // A missing or non-numeric uid claim leaves the operator id null.
                int? operatorId = int.TryParse(p.FindFirst("uid")?.Value, out var oid) ? oid : null;
                // Without a registered database context, the audit entry is skipped.
                if (ctx.RequestServices.GetService(typeof(MelritiaDbContext)) is MelritiaDbContext db) {
                    // Target reads Status after Import, so it holds the serial reported after the
                    // attempt.
                    db.AuditLogs.Add(new Melritia.Domain.Entities.AuditLog {
                        At = DateTime.Now, UserId = operatorId, UserName = operatorName, Role = p.FindFirst(System.Security.Claims.ClaimTypes.Role)?.Value,
                        Action = result.ok ? "导入许可证" : "导入许可证失败", Target = lic.Status.Serial, Detail = result.msg, Device = "API",
                    });
                    await db.SaveChangesAsync();
                }
            } catch { }
            return Results.Ok(new {
                ok = result.ok,
                msg = result.msg,
                state = lic.Status.State.ToString(),
                expireAt = lic.Status.ExpireAt?.ToLocalTime().ToString("yyyy-MM-dd"),
                daysLeft = lic.Status.DaysLeft,
            });
        })
            .RequireAuthorization();
    }
}
