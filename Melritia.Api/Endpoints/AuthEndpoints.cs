/*
 * Handles sign-in, sign-out, identity lookup, password change and forced sign-out as minimal-API
 * routes, and issues HMAC-SHA256 JWTs. A login passes through three checks before the password is
 * verified: captcha consumption, a per-IP failure window held in a process-wide dictionary, and
 * the per-account enabled and lock fields on the user row. Each failed login writes an audit row.
 * Change-password and kick both increment the user's TokenVersion, so the "tv" value inside
 * earlier tokens no longer matches the stored one; change-password then returns a fresh token for
 * the caller's own session.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.IdentityModel.Tokens;
using Melritia.Api.Auth;
using Melritia.Domain.Entities;
using Melritia.Infrastructure;

namespace Melritia.Api.Endpoints;

public static class AuthEndpoints
{
    // 账号防暴力：失败 3 次即锁定
    public const int MaxFailCount = 3;
    /// <summary>
    /// Lock length applied once FailCount reaches MaxFailCount; it is stored as an absolute
    /// LockedUntil time on the user.
    /// </summary>
    public const int LockMinutes = 15;

    // 按 IP 限流（账号之外的第二道防线，防换账号批量尝试）
    public const int IpMaxFail = 12;
    /// <summary>
    /// The window starts at an IP's first failure and does not slide: later failures raise the
    /// count but keep the original start time.
    /// </summary>
    public const int IpWindowMinutes = 15;
    /// <summary>
    /// Keyed by the client IP string, with the failure count and the time of the first failure in
    /// the current window; being static, it is shared by all requests in this process.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (int n, DateTime first)> IpFails = new();

    /// <summary>
    /// Reports a block only while the window is still open and the count has reached IpMaxFail; an
    /// expired entry is removed here. Example: first failure 10 minutes ago gives 900 − 600 = 300
    /// remaining seconds, and Math.Max keeps the reply from ever showing 0.
    /// </summary>
    private static bool IpBlocked(string? ip, out int remainSeconds)
    {
        remainSeconds = 0;
        if (string.IsNullOrEmpty(ip)) return false;
        if (!IpFails.TryGetValue(ip, out var v)) return false;
        if ((DateTime.Now - v.first).TotalMinutes >= IpWindowMinutes) { IpFails.TryRemove(ip, out _); return false; }
        if (v.n < IpMaxFail) return false;
        remainSeconds = Math.Max(1, (int)(IpWindowMinutes * 60 - (DateTime.Now - v.first).TotalSeconds));
        return true;
    }

    /// <summary>
    /// Returns the count after this failure; an expired window restarts at 1, and an empty IP is
    /// not tracked and returns 0.
    /// </summary>
    private static int IpRecordFail(string? ip)
    {
        if (string.IsNullOrEmpty(ip)) return 0;
        var v = IpFails.AddOrUpdate(ip,
            _ => (1, DateTime.Now),
            (_, old) => ((DateTime.Now - old.first).TotalMinutes >= IpWindowMinutes) ? (1, DateTime.Now) : (old.n + 1, old.first));
        return v.n;
    }

    public static void MapAuthEndpoints(this WebApplication app)
    {
        app.MapPost("/api/auth/login", async (LoginReq req, MelritiaDbContext db, IConfiguration cfg, HttpContext http, IMemoryCache cache) =>
        {
            // A missing remote address becomes an empty string, which both IP helpers treat as
            // untracked.
            var ip = http.Connection.RemoteIpAddress?.ToString() ?? "";

            // 登录失败：记录 IP 失败次数、写审计日志，并按失败次数延迟响应
            async Task RecordFail(string reason, int? userId, string? name)
            {
                // The IP count drives both the audit note and the delay below.
                var n = IpRecordFail(ip);
                if (n >= 3) reason += $"（同一 IP 累计失败 {n} 次，疑似批量尝试）";
                db.AuditLogs.Add(new AuditLog { At = DateTime.Now, UserId = userId, UserName = name ?? req.account, Role = "", Action = "login", Target = "登录失败", Detail = reason, Ip = ip, Device = req.device, Success = 0 });
                await db.SaveChangesAsync();
                // The delay grows 200 ms per IP failure and is capped at 1500 ms: n=1 gives 200
                // ms, n=5 gives 1000 ms, and n≥8 gives 1500 ms; n=0 is lifted to 1, giving 200 ms.
                await Task.Delay(Math.Min(1500, 200 * Math.Max(1, n)));
            }

            // 1) 验证码（防自动化批量请求；与账号防暴力并列的第一道闸）
            if (!CaptchaEndpoints.Consume(cache, req.captchaId, req.captchaCode))
            {
                // A captcha failure is audited but is neither counted against the IP nor delayed.
                db.AuditLogs.Add(new AuditLog { At = DateTime.Now, UserName = req.account, Action = "login", Target = "验证码错误", Detail = "登录验证码错误或已过期", Ip = ip, Device = req.device, Success = 0 });
                await db.SaveChangesAsync();
                return Results.Ok(new { success = false, message = "验证码错误或已过期，请重试", code = "CAPTCHA" });
            }
            // 2) 按 IP 限流（账号枚举的批量尝试）
            if (IpBlocked(ip, out var remainSec))
            {
                // A blocked attempt is not counted either, so the block still ends IpWindowMinutes
                // after the first failure.
                db.AuditLogs.Add(new AuditLog { At = DateTime.Now, UserName = req.account, Action = "login", Target = "登录被限流", Detail = $"同一 IP 失败过多，剩余 {remainSec} 秒", Ip = ip, Device = req.device, Success = 0 });
                await db.SaveChangesAsync();
                return Results.Ok(new { success = false, message = $"登录尝试过于频繁，请 {remainSec} 秒后再试" });
            }

            var u = await db.SysUsers.FirstOrDefaultAsync(x => x.Account == req.account);
            // An unknown account gets the same generic reply as an ordinary wrong password.
            if (u == null) { await RecordFail("账号不存在", null, req.account); return Results.Ok(new { success = false, message = "账号或口令不正确" }); }
            if (u.Enabled != 1) { await RecordFail("账号已停用", u.Id, u.RealName); return Results.Ok(new { success = false, message = "账号已停用，请联系管理员" }); }
            // The lock is checked before the password, so even a correct password is refused
            // during the lock and FailCount is left unchanged.
            if (u.LockedUntil.HasValue && u.LockedUntil.Value > DateTime.Now)
            { await RecordFail("账号处于锁定期", u.Id, u.RealName); return Results.Ok(new { success = false, message = $"账号已锁定，请于 {u.LockedUntil:HH:mm} 后重试" }); }

            if (!PasswordHasher.Verify(req.password ?? "", u.PwdHash))
            {
                // Reaching MaxFailCount, for example on the third consecutive wrong password, sets
                // LockedUntil and replaces the generic note with the lock message.
                u.FailCount += 1;
                var note = "口令错误";
                if (u.FailCount >= MaxFailCount)
                {
                    u.LockedUntil = DateTime.Now.AddMinutes(LockMinutes);
                    note = $"口令错误 {u.FailCount} 次，已锁定 {LockMinutes} 分钟";
                }
                // Saves the counter and lock changes on the user; RecordFail then saves its own
                // audit row.
                await db.SaveChangesAsync();
                await RecordFail(note, u.Id, u.RealName);
                // Only the plain note is hidden behind the generic text; the lock message is shown
                // to the client.
                return Results.Ok(new { success = false, message = note == "口令错误" ? "账号或口令不正确" : note });
            }

            // 登录成功：失败计数清零、解除锁定
            IpFails.TryRemove(ip, out _);
            // These user changes are saved together with the success audit row.
            u.FailCount = 0; u.LockedUntil = null; u.LastLoginAt = DateTime.Now;
            var roles = await (from ur in db.SysUserRoles join r in db.SysRoles on ur.RoleId equals r.Id
                               where ur.UserId == u.Id select r.Name).ToListAsync();
            // A user with no department, or a department id that matches no row, falls back to
            // "all" here and in the token.
            var dept = u.DeptId.HasValue ? await db.Depts.Where(d => d.Id == u.DeptId).Select(d => d.Code).FirstOrDefaultAsync() : null;
            var roleStr = string.Join("、", roles);
            // 审计日志：登录成功
            db.AuditLogs.Add(new AuditLog { At = DateTime.Now, UserId = u.Id, UserName = u.RealName, Role = roleStr, Action = "login", Target = "登录成功", Ip = ip, Device = req.device, Success = 1 });
            await db.SaveChangesAsync();

            var token = IssueToken(u.Id, u.Account, u.RealName, roleStr, dept ?? "all", u.TokenVersion, cfg);

            // 口令过期提示
            var maxAge = int.TryParse(cfg["Melritia:PwdMaxAgeDays"], out var d) ? d : 90;
            // A password with no recorded change date counts as 9999 days old, so it always
            // exceeds maxAge, which is read from configuration and defaults to 90.
            var pwdAgeDays = !u.PwdUpdatedAt.HasValue
                ? 9999 : (DateTime.Now - u.PwdUpdatedAt!.Value).TotalDays;
            var pwdExpired = pwdAgeDays > maxAge;

            // The reported age is truncated to whole days.
            return Results.Ok(new { success = true, token, pwdExpired, pwdAgeDays = (int)pwdAgeDays,
                currentUser = new { account = u.Account, name = u.RealName, role = roleStr, dept = dept ?? "all", scope = u.DataScope } });
        });

        // 登录用户登出：记录退出审计日志
        app.MapPost("/api/auth/logout", async (ClaimsPrincipal p, MelritiaDbContext db, HttpContext http) =>
        {
            // The Name claim holds the real name from the token, so the audit row records that
            // name rather than the account.
            var acc = p.FindFirst(ClaimTypes.Name)?.Value ?? "";
            int? uid = int.TryParse(p.FindFirst("uid")?.Value, out var v) ? v : null;
            db.AuditLogs.Add(new AuditLog
            {
                At = DateTime.Now,
                UserId = uid,
                UserName = string.IsNullOrWhiteSpace(acc) ? "未知" : acc,
                Action = "logout",
                Target = "退出登录",
                Detail = "后台主动退出，客户端已清除令牌",
                Ip = http.Connection.RemoteIpAddress?.ToString() ?? "",
                Success = 1
            });
            await db.SaveChangesAsync();
            return Results.Ok(new { success = true, message = "已退出登录" });
        }).RequireAuthorization();

        // Built entirely from the caller's token claims, with no database read; roles are joined
        // with "、" as they were at issue.
        app.MapGet("/api/auth/me", (ClaimsPrincipal p) => Results.Ok(new {
            success = true,
            account = p.FindFirst(ClaimTypes.NameIdentifier)?.Value,
            name = p.FindFirst(ClaimTypes.Name)?.Value,
            role = string.Join("、", p.FindAll(ClaimTypes.Role).Select(c => c.Value)),
            dept = p.FindFirst("dept")?.Value
        })).RequireAuthorization();

        app.MapPost("/api/auth/change-password", async (ChangePwdReq req, ClaimsPrincipal p, MelritiaDbContext db, IConfiguration cfg) =>
        {
            // NameIdentifier carries the account, as set in IssueToken.
            var acc = p.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            var u = await db.SysUsers.FirstOrDefaultAsync(x => x.Account == acc);
            if (u == null) return Results.Ok(new { success = false, message = "账号不存在" });
            // A wrong old password here is rejected without touching FailCount or the lock.
            if (!PasswordHasher.Verify(req.oldPassword ?? "", u.PwdHash)) return Results.Ok(new { success = false, message = "原口令不正确" });
            var (ok, msg) = PasswordHasher.CheckStrength(req.newPassword ?? "");
            if (!ok) return Results.Ok(new { success = false, message = msg });

            // 不得复用最近 3 次口令
            var histories = await db.PwdHistories.Where(x => x.UserId == u.Id).OrderByDescending(x => x.ChangedAt).Take(3).ToListAsync();
            // Only the three most recent history rows are compared, and each one stores only the
            // hash.
            if (histories.Any(h => PasswordHasher.Verify(req.newPassword!, h.PwdHash))) return Results.Ok(new { success = false, message = "新口令不得与最近 3 次使用过的口令相同" });

            var (hash, salt) = PasswordHasher.Hash(req.newPassword!, PasswordHasher.DefaultIterations);
            u.PwdHash = hash; u.PwdSalt = salt; u.PwdUpdatedAt = DateTime.Now;
            // 改口令后：其他设备登录立即失效（令牌版本 +1，旧 token 校验即失败）
            u.TokenVersion += 1;
            // The new hash enters the history, so it will be among the three checked at the next
            // change.
            db.PwdHistories.Add(new PwdHistory { UserId = u.Id, PwdHash = hash, ChangedAt = DateTime.Now });
            db.AuditLogs.Add(new AuditLog { At = DateTime.Now, UserId = u.Id, UserName = u.RealName, Action = "修改口令", Target = u.Account, Success = 1 });
            // The password, version bump, history row and audit row are saved in one call.
            await db.SaveChangesAsync();

            // 本会话旧 token 同样失效 → 签发新 token 返回前端替换
            var roles = await (from ur in db.SysUserRoles join r in db.SysRoles on ur.RoleId equals r.Id
                               where ur.UserId == u.Id select r.Name).ToListAsync();
            var dept = u.DeptId.HasValue ? await db.Depts.Where(d => d.Id == u.DeptId).Select(d => d.Code).FirstOrDefaultAsync() : null;
            // The token carries the already-incremented TokenVersion, so this session keeps
            // working while older tokens do not.
            var token = IssueToken(u.Id, u.Account, u.RealName, string.Join("、", roles), dept ?? "all", u.TokenVersion, cfg);
            return Results.Ok(new { success = true, message = "口令已修改，其他设备上的登录已失效", token });
        }).RequireAuthorization();

        // 强制下线：令牌版本 +1 → 该用户所有 token 校验失败（仅系统管理员）
        app.MapPost("/api/admin/users/{id:int}/kick", async (int id, ClaimsPrincipal p, MelritiaDbContext db) =>
        {
            // The role is checked from the token's role claims; a caller without it gets a JSON
            // body with status 403.
            if (!p.IsInRole("系统管理员")) return Results.Json(new { success = false, message = "仅系统管理员可执行强制下线" }, statusCode: 403);
            var u = await db.SysUsers.FirstOrDefaultAsync(x => x.Id == id);
            if (u == null) return Results.NotFound(new { success = false, message = "用户不存在" });
            // Incrementing the version invalidates every token issued to this user, including the
            // caller's own if they kick themselves.
            u.TokenVersion += 1;
            db.AuditLogs.Add(new AuditLog { At = DateTime.Now, UserId = u.Id, UserName = p.FindFirst(ClaimTypes.Name)?.Value, Action = "强制下线", Target = u.Account, Detail = $"令牌版本 → {u.TokenVersion}，该用户所有登录立即失效", Success = 1 });
            await db.SaveChangesAsync();
            return Results.Ok(new { success = true, message = $"{u.RealName} 的登录已全部失效", tokenVersion = u.TokenVersion });
        }).RequireAuthorization();
    }

    /// <summary>
    /// The signing key is required; the issuer, which defaults to "melritia", is also used as the
    /// audience, and the lifetime defaults to 480 minutes.
    /// </summary>
    private static string IssueToken(int uid, string acc, string name, string roles, string dept, int tokenVersion, IConfiguration cfg)
    {
        var key = cfg["Melritia:JwtKey"] ?? throw new InvalidOperationException("Melritia:JwtKey 未配置");
        var issuer = cfg["Melritia:JwtIssuer"] ?? "melritia";
        var expire = int.TryParse(cfg["Melritia:JwtExpireMinutes"], out var m) ? m : 480;
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, acc),
            new(ClaimTypes.Name, name),
            new("dept", dept),
            new("uid", uid.ToString()),
            new("tv", tokenVersion.ToString())   // 令牌版本，用于改口令/强制下线后使旧 token 失效
        };
        // 每个角色一条声明，IsInRole / RequireRole 才能认出其中任一角色
        claims.AddRange(roles.Split('、').Select(r => new Claim(ClaimTypes.Role, r)));
        // The key is the UTF-8 bytes of the configured string, used for HMAC-SHA256 signing.
        var creds = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha256);
        var token = new JwtSecurityToken(issuer, issuer, claims, expires: DateTime.Now.AddMinutes(expire), signingCredentials: creds);
        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    /// <summary>
    /// Bound from the JSON request body; the captcha fields are passed straight to
    /// CaptchaEndpoints.Consume.
    /// </summary>
    public record LoginReq(string account, string password, string? device, string? captchaId, string? captchaCode);
    public record ChangePwdReq(string oldPassword, string newPassword);
}
