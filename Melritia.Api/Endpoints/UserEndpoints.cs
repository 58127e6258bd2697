/*
 * Exposes admin-only HTTP endpoints that create, edit, reset the password of, and delete login
 * accounts held in the Melritia database context. Each handler validates its input, loads the
 * account by its login name, changes the tracked entities and saves them before writing an audit
 * row. The private helpers resolve roles and departments, and they refuse any disable, role change
 * or delete that would leave no enabled admin-role account. Account, role and audit writes share
 * the request's context, so each handler's saves must come before its Audit call.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Melritia.Api.Auth;
using Melritia.Domain.Entities;
using Melritia.Infrastructure;

namespace Melritia.Api.Endpoints;

/// <summary>
/// 账号管理（接口参考 melritia_api.js 的系统管理段）。
/// 补全账号这个口子的硬规则，统一在这里把关：
///   1) 最后一个启用的系统管理员不能被删、被停用、被降权 —— 否则系统没人能进去，会锁死自己；
///   2) 改状态、改角色、重置口令后必须踢下线（tokenVersion++），旧令牌立刻作废；
///   3) 登录账号是唯一凭据，不能改、不能改成别的账号的；
///   4) 所有写操作落审计（谁在什么时候、对哪个账号做了什么）。
///
/// 角色按名称或 code 找、找不到就拒掉；部门按编码找、"all / 空"表示不限定。
/// </summary>
public static class UserEndpoints
{
    /// <summary>新建账号时口令默认值（调用方没给就用它）。</summary>
    private const string DefaultPassword = "Hd@2026";

    /// <summary>账号管理只给系统管理员（admin 角色的名称，即令牌里的角色声明）。</summary>
    private const string AdminRole = "系统管理员";

    // ============================ 路由入口 ============================
    public static void MapUserEndpoints(this WebApplication app)
    {
        // ---------- 新增账号 ----------
        app.MapPost("/api/admin/users", async (UserCreateReq req, ClaimsPrincipal p,
                MelritiaDbContext db) =>
            {
                // Null input becomes an empty string, so a missing account fails the length check
                // rather than throwing.
                var acc = (req.account ?? "").Trim();
                var name = (req.name ?? "").Trim();
                // The length is checked after trimming: "ab" is rejected, and an account of 3 to
                // 30 characters passes on to the pattern check.
                if (acc.Length < 3 || acc.Length > 30)
                    return Results.Ok(new { ok = false, msg = "登录账号需 3~30 位" });
                // Only ASCII letters, digits, underscore and dot are accepted, so any inner space
                // or non-ASCII character is rejected.
                if (!System.Text.RegularExpressions.Regex.IsMatch(acc, @"^[A-Za-z0-9_.]+$"))
                    return Results.Ok(new { ok = false, msg = "登录账号只能包含字母、数字、下划线" });
                if (string.IsNullOrWhiteSpace(name))
                    return Results.Ok(new { ok = false, msg = "姓名不能为空" });

                // This is an exact match on the trimmed account, checked before anything is
                // written.
                if (await db.SysUsers.AnyAsync(x => x.Account == acc))
                    return Results.Ok(new { ok = false, msg = "登录账号已存在" });

                // 角色：按名称或 code 找到，找不到就拒掉（前端约定按名称传 role）
                var role = await FindRole(db, req.role);
                // A blank role makes FindRole return null, so a new account always needs a
                // resolvable role.
                if (role is null)
                    return Results.Ok(new { ok = false, msg = "角色不存在" });

                // A blank password falls back to the constant default. Otherwise the value is
                // trimmed first, so "  abc12 " becomes "abc12" and fails the 6-character minimum.
                var pwd = string.IsNullOrWhiteSpace(req.password)
                    ? DefaultPassword
                    : req.password!.Trim();
                if (pwd.Length < 6)
                    return Results.Ok(new { ok = false, msg = "初始口令至少 6 位" });
                var (hash, salt) = PasswordHasher.Hash(pwd);

                // Only an explicit enabled value of 0 disables the account; null or any other
                // number stores 1. A blank, "all" or unknown department code stores a null DeptId.
                var u = new SysUser
                {
                    Account = acc,
                    RealName = name,
                    DeptId = await DeptIdOf(db, req.dept),
                    DataScope = string.IsNullOrWhiteSpace(req.scope) ? null : req.scope!.Trim(),
                    PwdHash = hash,
                    PwdSalt = salt,
                    PwdUpdatedAt = DateTime.Now,
                    Enabled = req.enabled == 0 ? 0 : 1,
                    CreatedAt = DateTime.Now,
                };
                db.SysUsers.Add(u);
                await db.SaveChangesAsync(); // 先落账号拿到 Id
                db.SysUserRoles.Add(new SysUserRole { UserId = u.Id, RoleId = role.Id });
                await db.SaveChangesAsync();

                // Audit runs after both saves, so the log row is written only once the account and
                // its role exist.
                await Audit(db, p, "新增账号", acc, $"{name} / 角色={role.Name} / 初始口令已设置");
                return Results.Ok(new { ok = true, id = u.Id, msg = "账号已创建" });
            })
            .RequireAuthorization(x => x.RequireRole(AdminRole));

        // ---------- 编辑账号（改姓名 / 角色 / 状态） ----------
        app.MapPut("/api/admin/users/{acc}", async (string acc, UserUpdateReq req, ClaimsPrincipal p,
                MelritiaDbContext db) =>
            {
                // The account comes from the route as given, with no trimming, and is matched
                // exactly.
                var u = await db.SysUsers.FirstOrDefaultAsync(x => x.Account == acc);
                if (u is null) return Results.Ok(new { ok = false, msg = "账号不存在" });

                // A blank name leaves the stored name unchanged rather than clearing it.
                if (!string.IsNullOrWhiteSpace(req.name)) u.RealName = req.name!.Trim();
                // Any non-null dept is re-resolved: "" or "all" clears it, and an unknown code
                // also becomes null.
                if (req.dept is not null) u.DeptId = await DeptIdOf(db, req.dept);
                // A null scope means no change, a blank scope clears it to null, and any other
                // value is trimmed.
                if (req.scope is not null)
                    u.DataScope = string.IsNullOrWhiteSpace(req.scope) ? null : req.scope!.Trim();

                // ---- 状态 ----
                bool disable = false;
                // Sending the current status is a no-op, so it neither runs the guard nor bumps
                // TokenVersion.
                if (req.enabled.HasValue && req.enabled.Value != u.Enabled)
                {
                    // Only disabling is guarded; enabling can only raise the count of enabled
                    // admins.
                    if (req.enabled.Value == 0)
                    {
                        var g = await LastAdminGuard(db, u.Id, "停用");
                        // Returning here skips SaveChangesAsync, so none of the name, dept or
                        // scope edits made above are stored.
                        if (g is not null) return Results.Ok(new { ok = false, msg = g });
                        disable = true;
                    }
                    u.Enabled = req.enabled.Value;
                    u.TokenVersion++; // 无论启用/停用都踢下线
                }

                // ---- 角色 ----
                if (!string.IsNullOrWhiteSpace(req.role))
                {
                    var role = await FindRole(db, req.role);
                    if (role is null) return Results.Ok(new { ok = false, msg = "角色不存在" });
                    // If the requested role is already among the user's roles, nothing changes,
                    // and a user holding two roles keeps both.
                    var old = await db.SysUserRoles.Where(x => x.UserId == u.Id).ToListAsync();
                    if (!old.Any(x => x.RoleId == role.Id))
                    {
                        var g = await LastAdminGuard(db, u.Id, "改角色");
                        if (g is not null) return Results.Ok(new { ok = false, msg = g });
                        // Every old role row is removed before the new one is added, so the user
                        // ends with exactly one role.
                        foreach (var x in old) db.SysUserRoles.Remove(x);
                        db.SysUserRoles.Add(new SysUserRole { UserId = u.Id, RoleId = role.Id });
                        u.TokenVersion++; // 改角色即踢下线，旧令牌里的角色声明作废
                    }
                }

                // One save commits the name, dept, scope, status and role changes together.
                await db.SaveChangesAsync();
                // The role is looked up again from req.role, so the detail shows the requested
                // role's name even when the role did not change, and shows "不变" only when no role
                // was sent.
                await Audit(db, p, "编辑账号", acc,
                    $"{u.RealName} / 角色={(await FindRole(db, req.role))?.Name ?? "不变"} / 状态={(u.Enabled == 1 ? "启用" : "停用")}{(disable ? "（已强制下线）" : "")}");
                return Results.Ok(new { ok = true, msg = "账号已保存" });
            })
            .RequireAuthorization(x => x.RequireRole(AdminRole));

        // ---------- 重置口令 ----------
        app.MapPost("/api/admin/users/{acc}/reset-password", async (string acc, UserPwdReq req,
                ClaimsPrincipal p, MelritiaDbContext db) =>
            {
                var u = await db.SysUsers.FirstOrDefaultAsync(x => x.Account == acc);
                if (u is null) return Results.Ok(new { ok = false, msg = "账号不存在" });

                // Blank-default and trim rules match account creation.
                var pwd = string.IsNullOrWhiteSpace(req.password)
                    ? DefaultPassword
                    : req.password!.Trim();
                if (pwd.Length < 6) return Results.Ok(new { ok = false, msg = "口令至少 6 位" });

                var (hash, salt) = PasswordHasher.Hash(pwd);
                u.PwdHash = hash;
                u.PwdSalt = salt;
                u.PwdUpdatedAt = DateTime.Now;
                // Clearing the failure counter together with LockedUntil lets the account sign in
                // with the new password straight away.
                u.FailCount = 0;
                u.LockedUntil = null;     // 管理员重置 = 解锁
                u.TokenVersion++;         // 重置即踢下线，旧口令签发的令牌立刻作废
                await db.SaveChangesAsync();

                await Audit(db, p, "重置口令", acc, $"{u.RealName}（已强制下线，旧令牌失效）");
                // The response echoes the effective password, including the default when the
                // request gave none.
                return Results.Ok(new { ok = true, msg = "口令已重置", password = pwd });
            })
            .RequireAuthorization(x => x.RequireRole(AdminRole));

        // ---------- 删除账号 ----------
        app.MapDelete("/api/admin/users/{acc}", async (string acc, ClaimsPrincipal p,
                MelritiaDbContext db) =>
            {
                var u = await db.SysUsers.FirstOrDefaultAsync(x => x.Account == acc);
                if (u is null) return Results.Ok(new { ok = false, msg = "账号不存在" });

                // 不能删除当前登录的自己
                var selfId = int.TryParse(p.FindFirst("uid")?.Value, out var me) ? me : 0;
                if (u.Id == selfId)
                    return Results.Ok(new { ok = false, msg = "不能删除当前登录的账号" });

                // The self-delete check runs first, so the guard only sees other accounts.
                var g = await LastAdminGuard(db, u.Id, "删除");
                if (g is not null) return Results.Ok(new { ok = false, msg = g });

                // The user's role rows are removed in the same save as the user.
                var roles = await db.SysUserRoles.Where(x => x.UserId == u.Id).ToListAsync();
                foreach (var x in roles) db.SysUserRoles.Remove(x);
                db.SysUsers.Remove(u);
                await db.SaveChangesAsync();

                // u.RealName is still readable from the in-memory entity after removal.
                await Audit(db, p, "删除账号", acc, u.RealName);
                return Results.Ok(new { ok = true, msg = "账号已删除" });
            })
            .RequireAuthorization(x => x.RequireRole(AdminRole));
    }

    // ============================ 辅助 ============================

    /// <summary>按角色名称或 code 找角色；空传 null。</summary>
    private static async Task<SysRole?> FindRole(MelritiaDbContext db, string? role)
    {
        // Blank input returns null. Otherwise the trimmed text matches a role's Name or its Code,
        // and the first match is used.
        if (string.IsNullOrWhiteSpace(role)) return null;
        var r = role.Trim();
        return await db.SysRoles.FirstOrDefaultAsync(x => x.Name == r || x.Code == r);
    }

    /// <summary>部门编码 → 部门 Id；"all / 空"表示不限定，返回 null。</summary>
    private static async Task<int?> DeptIdOf(MelritiaDbContext db, string? dept)
    {
        // Unlike roles, the department code is not trimmed, so " all" is looked up as a code.
        if (string.IsNullOrWhiteSpace(dept) || dept == "all") return null;
        var d = await db.Depts.FirstOrDefaultAsync(x => x.Code == dept);
        // An unknown code returns null, the same as "unrestricted".
        return d?.Id;
    }

    /// <summary>
    /// 最后一个启用的系统管理员守护。
    /// "系统管理员" = admin 角色。停用/删除/改角色任一会把启用管理员数压到 0 就拒掉，
    /// 否则系统没人能进去。
    /// </summary>
    private static async Task<string?> LastAdminGuard(MelritiaDbContext db, int userId, string action)
    {
        // Several roles may carry the "admin" code, so all their ids are collected.
        var adminRoleIds = await db.SysRoles.Where(x => x.Code == "admin")
            .Select(x => x.Id).ToListAsync();
        if (adminRoleIds.Count == 0) return null; // 没 admin 角色，无从守护

        // This test ignores the Enabled flag, so a disabled admin still counts as an admin target.
        var isTargetAdmin = await db.SysUserRoles
            .AnyAsync(x => x.UserId == userId && adminRoleIds.Contains(x.RoleId));
        if (!isTargetAdmin) return null; // 目标本来就不是系统管理员，不用守

        // Counts enabled users holding any admin-code role.
        var enabledAdminIds = await db.SysUsers.Where(x => x.Enabled == 1)
                .Where(x => db.SysUserRoles
                    .Any(r => r.UserId == x.Id && adminRoleIds.Contains(r.RoleId)))
                .Select(x => x.Id).ToListAsync();

        // Enabled admins {5} with userId 5 are refused; {5, 7} are allowed; a disabled target is
        // absent from the list and is allowed.
        if (enabledAdminIds.Count <= 1 && enabledAdminIds.Contains(userId))
            return $"这是最后一个启用的系统管理员，不能{action}；请先新增或启用另一个管理员";

        return null;
    }

    /// <summary>落审计日志（账号/终端/IP 取当前管理员会话）。</summary>
    private static async Task Audit(MelritiaDbContext db, ClaimsPrincipal p,
                                    string action, string target, string detail)
    {
        // The actor's id, name and role come from the current principal's claims, and a missing or
        // non-numeric uid claim is stored as null.
        db.AuditLogs.Add(new AuditLog
        {
            At = DateTime.Now,
            UserId = int.TryParse(p.FindFirst("uid")?.Value, out var uid) ? uid : null,
            UserName = p.FindFirst(ClaimTypes.Name)?.Value,
            Role = p.FindFirst(ClaimTypes.Role)?.Value,
            Action = action,
            Target = target,
            Detail = detail,
            Device = "API",
        });
        // The audit row gets its own save, after the handler's change has already been committed.
        await db.SaveChangesAsync();
    }

    // ============================ 请求体 ============================

    /// <summary>新建账号请求体。role/dept/scope/enabled 均可空；enabled 缺省为启用。</summary>
    public record UserCreateReq(string? account, string? name, string? role,
        string? dept, string? scope, int? enabled, string? password);

    /// <summary>编辑账号请求体。role/dept/scope 可空（null = 不改），enabled 可缺省不动。</summary>
    public record UserUpdateReq(string? name, string? role,
        string? dept, string? scope, int? enabled);

    /// <summary>重置口令请求体。缺省 = 默认口令 Hd@2026。</summary>
    public record UserPwdReq(string? password);
}
