/*
 * Resolves a signed-in user's data scope and supplies the 403 response for read-only accounts.
 * ResolveAsync reads the account from the NameIdentifier claim and loads its DataScope and DeptId.
 * It turns the scope text into a Scope with an all-departments flag, the department id and a
 * read-only flag; CanWrite is simply the inverse of ReadOnly.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Melritia.Infrastructure;

namespace Melritia.Api.Auth;

/// <summary>
/// 权限守卫：把「全部处室 / 本处室 / 只读」规则切入写路由
/// 参数：p / db —— 请求中的 ClaimsPrincipal 与数据库上下文。
/// </summary>
public static class ScopeGuard
{
    public const string AllDepts = "全部处室";
    public const string OwnDept = "本处室";
    public const string AllReadOnly = "全部处室（只读）";

    /// <summary>数据权限解析结果。</summary>
    public sealed record Scope(bool IsAll, int? DeptId, bool ReadOnly, string Raw)
    {
        public bool CanWrite => !ReadOnly;
    }

    /// <summary>从登录用户与他的处室解析数据权限。</summary>
    public static async Task<Scope> ResolveAsync(ClaimsPrincipal p, MelritiaDbContext db)
    {
        var account = p.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        // A missing claim or an unknown account yields a read-only scope with no department and
        // Raw "unknown", so writes are refused.
        if (string.IsNullOrEmpty(account))
            return new Scope(false, null, true, "unknown");
        var u = await db.SysUsers.AsNoTracking().Where(x => x.Account == account)
            .Select(x => new { x.DataScope, x.DeptId }).FirstOrDefaultAsync();
        if (u is null)
            return new Scope(false, null, true, "unknown");

        // An empty or whitespace DataScope means the user's own department only.
        var raw = string.IsNullOrWhiteSpace(u.DataScope) ? OwnDept : u.DataScope;
        // This is a prefix match, so "全部处室（只读）" gives IsAll true and, through the next check,
        // ReadOnly true as well.
        var isAll = raw.StartsWith(AllDepts, StringComparison.Ordinal);
        // Any scope text containing "只读" is read-only, whatever its department part.
        var ro = raw.Contains("只读", StringComparison.Ordinal);
        return new Scope(isAll, u.DeptId, ro, raw);
    }

    /// <summary>
    /// Responds with 403 and a JSON body whose authenticated field is false.
    /// </summary>
    public static IResult ReadOnlyDenied()
        => Results.Json(new { authenticated = false, message = "当前账号为「只读」权限，不能执行修改操作" }, statusCode: 403);
}
