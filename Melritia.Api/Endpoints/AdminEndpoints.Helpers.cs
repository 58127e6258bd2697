/*
 * Helpers for the admin endpoints. They build the filtered audit-log query, cap the export
 * directory by overwriting and deleting older files, record read and export actions as audit
 * entries, and format sizes, joined labels and Chinese status names for display.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Melritia.Domain.Entities;
using Melritia.Infrastructure;

namespace Melritia.Api.Endpoints;

/// <summary>与 Web 端 SystemView 对齐的管理接口（字典 / 会议干部 / 导入 / 数据包 / 拆分规则 / 单位 / 角色 / 用户 / 审计）。</summary>
public static partial class AdminEndpoints
{
    // 操作审计筛选：关键字（账号/操作/对象）+ 操作类型 + 起止日期
    private static IQueryable<AuditLog> BuildAuditQuery(MelritiaDbContext db, string? q, string? action, string? from, string? to)
    {
        // The query is read-only and untracked, and each filter below narrows it further.
        IQueryable<AuditLog> b = db.AuditLogs.AsNoTracking().AsQueryable();
        // A trimmed keyword matches if any of user name, action or target contains it, with null
        // fields skipped.
        if (!string.IsNullOrWhiteSpace(q)) { var k = q.Trim(); b = b.Where(x => (x.UserName != null && x.UserName.Contains(k)) || (x.Action != null && x.Action.Contains(k)) || (x.Target != null && x.Target.Contains(k))); }
        if (!string.IsNullOrWhiteSpace(action)) b = b.Where(x => x.Action == action);
        // A date that fails to parse adds no bound.
        if (DateTime.TryParse(from, out var f)) b = b.Where(x => x.At >= f);
        // A "to" value at midnight admits entries up to the end of that day.
        if (DateTime.TryParse(to, out var t)) b = b.Where(x => x.At < t.AddDays(1));
        return b;
    }
    // 审计CSV转义
    private static string Csv(string? v) { var s = (v ?? "").Replace("\"", "\"\""); return s.Contains(',') || s.Contains('\n') || s.Contains('\r') || s.Contains('"') ? "\"" + s + "\"" : s; }
    // 导出留存上限
    private static void PruneOldExports(string dir, int keep)
    {
        try
        {
            // The newest `keep` files by last write time are spared; every older one is wiped and
            // deleted.
            var files = new DirectoryInfo(dir).GetFiles("*.*").OrderByDescending(f => f.LastWriteTimeUtc).Skip(keep).ToList();
            foreach (var f in files)
            {
                // 覆写清零
                try
                {
                    var len = f.Length;
                    using (var fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Write, FileShare.None))
                    {
                        // A new byte array is zero-filled and is capped at 64 KB.
                        var buf = new byte[Math.Min(len, 65536)];
                        long w = len;
                        // For a 150000-byte file, the writes are 65536, 65536 and 18928 bytes.
                        while (w > 0) { int n = (int)Math.Min(w, buf.Length); fs.Write(buf, 0, n); w -= n; }
                        // Flush(true) pushes the zeros to disk before the file is deleted.
                        fs.Flush(true);
                    }
                    f.Delete();
                }
                catch { }
            }
        }
        catch { }
    }
    // 导出/查看类端点记录留痕
    private static async Task AuditRead(MelritiaDbContext db, ClaimsPrincipal p, string action, string target, string detail)
    {
        // A missing or non-numeric "uid" claim stores a null user id.
        db.AuditLogs.Add(new AuditLog { At = DateTime.Now, UserId = int.TryParse(p.FindFirst("uid")?.Value, out var u) ? u : null,
            UserName = p.FindFirst(ClaimTypes.Name)?.Value, Role = p.FindFirst(ClaimTypes.Role)?.Value,
            Action = action, Target = target, Detail = detail, Device = "API" });
        await db.SaveChangesAsync();
    }
    private static string Join(string a, string b) => string.IsNullOrEmpty(a) ? (b ?? "") : (string.IsNullOrEmpty(b) ? a : a + "·" + b);
    /// <summary>
    /// Integer division truncates, so 500 bytes gives "1 KB" through Math.Max and 3000000 bytes
    /// gives "2 MB".
    /// </summary>
    private static string Size(long b) => b <= 0 ? "—" : b >= 1048576 ? (b / 1024 / 1024) + " MB" : Math.Max(1, b / 1024) + " KB";
    /// <summary>
    /// Codes not listed are returned unchanged.
    /// </summary>
    private static string MatStatusCn(string s) => s switch { "missing" => "未上传", "pending" => "待审核", "passed" => "已审核", "rejected" => "退回", _ => s };
    private static string MeetStatusCn(string s) => s switch
    { "draft" => "筹备中", "reviewing" => "材料已审核", "delivered" => "已下发", "ongoing" => "会议召开中", "registered" => "结果已登记", "archived" => "已归档", _ => s };
    private static string PkgStatusCn(string s) => s switch
    { "created" => "已生成", "delivered" => "已下发", "loaded" => "PAD已加载", "destroyed" => "已销毁", _ => s };
}
