/*
 * Tests accounts, login and passwords against the running API through the shared fixture. Each
 * test creates its own throwaway users through the admin endpoints and logs them in with the
 * fixture's captcha-answering login. It then checks JSON messages, status codes and the effects on
 * other tokens. UserAsync and DbAsync are also used by ScopeGuardTests. DbAsync writes rows
 * straight through a scoped DbContext to reach states no endpoint offers, such as an aged
 * password, an extra role or a disabled flag. PasswordHasherTests needs no fixture and calls the
 * hasher directly.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using Melritia.Api.Auth;
using Melritia.Domain.Entities;
using Melritia.Infrastructure;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Melritia.Tests;

/// <summary>
/// Every class in the "app" collection shares one AppFixture, so one database and one admin login.
/// xUnit runs a collection's tests one at a time, so a test that briefly demotes the admin does not
/// race the others.
/// </summary>
[Collection("app")]
public class AccountTests(AppFixture f)
{
    /// <summary>
    /// Has an upper-case letter, a lower-case letter, a digit and a symbol, and is longer than 8
    /// characters, so it passes each class CheckStrength tests below.
    /// </summary>
    const string Pwd = "Abc@12345";
    /// <summary>
    /// Admin endpoints answer with ok/msg and auth endpoints with success/message, which is why
    /// both helpers take the key as a parameter.
    /// </summary>
    static bool Ok(JsonElement j, string key = "ok") => j.GetProperty(key).GetBoolean();
    static string Msg(JsonElement j, string key = "msg") => j.GetProperty(key).GetString()!;

    /// <summary>
    /// Creates a clerk in department yichu with the given scope and asserts that it was created.
    /// Returns the account, its id and a client already logged in as it. The random "u" plus 10 hex
    /// characters keeps accounts from colliding in the shared database. A null scope is sent as
    /// JSON null, which ScopeGuardTests shows resolves to the user's own department.
    /// </summary>
    internal static async Task<(string Acc, int Id, HttpClient C)> UserAsync(AppFixture f, string? scope = "本处室", string role = "clerk")
    {
        var acc = "u" + Guid.NewGuid().ToString("N")[..10];
        var j = await (await f.Admin.PostAsJsonAsync("/api/admin/users", new { account = acc, name = TestData.Name("赵"), role, dept = "yichu", scope, password = Pwd })).Json();
        Assert.True(Ok(j));
        return (acc, j.GetProperty("id").GetInt32(), f.Client(await f.LoginAsync(acc, Pwd)));
    }

    /// <summary>
    /// A fresh DI scope gives a DbContext separate from any request's. Saving after the action
    /// makes the change visible to the app's next request, since both use the same database.
    /// </summary>
    internal static async Task DbAsync(AppFixture f, Func<MelritiaDbContext, Task> act)
    {
        using var s = f.Factory.Services.CreateScope();
        var db = s.ServiceProvider.GetRequiredService<MelritiaDbContext>();
        await act(db);
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task Captcha_CheckedOnceThenGone()
    {
        // No token, so every request from this client is anonymous.
        var c = f.Client();
        async Task<(string, string)> Cap()
        {
            var j = await c.GetFromJsonAsync<JsonElement>("/api/auth/captcha");
            // The reply carries the plain code next to the SVG, which is what lets the tests
            // answer captchas.
            Assert.StartsWith("<svg", j.GetProperty("svg").GetString());
            return (j.GetProperty("id").GetString()!, j.GetProperty("code").GetString()!);
        }
        async Task<bool> Check(string id, string code) => Ok(await (await c.PostAsJsonAsync("/api/auth/captcha/check", new { id, code })).Json());
        var (id, code) = await Cap();
        // A leading space and lower case are still accepted, so the check trims the code and
        // ignores case. A second check of the same id then fails, so a captcha is spent by its
        // first check.
        Assert.True(await Check(id, " " + code.ToLowerInvariant()));
        Assert.False(await Check(id, code));
        (id, code) = await Cap();
        Assert.False(await Check(id, code == "AAAA" ? "BBBB" : "AAAA"));   // a wrong guess uses it up too
        Assert.False(await Check(id, code));
        // The spent captcha is reported as CAPTCHA instead of as an unknown account.
        var login = await (await c.PostAsJsonAsync("/api/auth/login", new { account = "nobody", password = Pwd, captchaId = id, captchaCode = code })).Json();
        Assert.Equal("CAPTCHA", login.GetProperty("code").GetString());
    }

    [Fact]
    public async Task Login_LocksAfterThreeFailures_ResetUnlocksAndKicks()
    {
        var (acc, _, c) = await UserAsync(f);
        // An unknown account gets exactly the same message as a wrong password.
        Assert.Equal("账号或口令不正确", (await f.LoginRawAsync("x" + acc, Pwd)).GetProperty("message").GetString());
        // With i = 1 and 2 the wrong password gets the plain message. With i = 3 the message
        // changes, so the third failure locks the account.
        for (var i = 1; i <= 3; i++)
            Assert.Equal(i < 3, (await f.LoginRawAsync(acc, "Wrong@123")).GetProperty("message").GetString() == "账号或口令不正确");
        // Once locked, even the right password is refused.
        Assert.Contains("已锁定", (await f.LoginRawAsync(acc, Pwd)).GetProperty("message").GetString());
        Assert.Contains("不存在", Msg(await (await f.Admin.PostAsJsonAsync($"/api/admin/users/x{acc}/reset-password", new { password = Pwd })).Json()));
        var r = await (await f.Admin.PostAsJsonAsync($"/api/admin/users/{acc}/reset-password", new { password = "New@54321" })).Json();
        Assert.True(Ok(r));
        // The reset also ends the user's existing token, not just the lock.
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync("/api/auth/me")).StatusCode);
        Assert.True((await f.LoginRawAsync(acc, "New@54321")).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task Login_Me_Logout_PasswordAgeFlag()
    {
        var (acc, _, c) = await UserAsync(f);
        var j = await f.LoginRawAsync(acc, Pwd);
        Assert.False(j.GetProperty("pwdExpired").GetBoolean());
        Assert.Equal("本处室", j.GetProperty("currentUser").GetProperty("scope").GetString());
        var me = await (await c.GetAsync("/api/auth/me")).Json();
        // The user was created with role code clerk, but /me reports the role's display name.
        Assert.Equal((acc, "处室业务员", "yichu"), (me.GetProperty("account").GetString(), me.GetProperty("role").GetString(), me.GetProperty("dept").GetString()));
        // Pushing the password date back 91 days makes the next login report pwdExpired and an age
        // of exactly 91.
        await DbAsync(f, async db => (await db.SysUsers.FirstAsync(x => x.Account == acc)).PwdUpdatedAt = DateTime.Now.AddDays(-91));
        j = await f.LoginRawAsync(acc, Pwd);
        Assert.True(j.GetProperty("pwdExpired").GetBoolean());
        Assert.Equal(91, j.GetProperty("pwdAgeDays").GetInt32());
        Assert.True(Ok(await (await c.PostAsync("/api/auth/logout", null)).Json(), "success"));
        // Logout and /me both need a token: an anonymous client gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await f.Client().PostAsync("/api/auth/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await f.Client().GetAsync("/api/auth/me")).StatusCode);
    }

    [Fact]
    public async Task Login_PerAddressLimit_WhileLicenceInactive()
    {
        var (acc, _, _) = await UserAsync(f);
        // a second host of the same Program (its licence singleton is fresh, i.e. inactive) whose requests carry a remote address
        using var fac = f.Factory.WithWebHostBuilder(b => b.ConfigureServices(s => s.AddSingleton<IStartupFilter, IpFilter>()));
        var c = fac.CreateClient();
        // Every attempt fetches its own captcha, since a captcha is spent after one check.
        async Task<JsonElement> Login(string ip, string a)
        {
            var cap = await c.GetFromJsonAsync<JsonElement>("/api/auth/captcha");
            var req = new HttpRequestMessage(HttpMethod.Post, "/api/auth/login") { Content = JsonContent.Create(new { account = a, password = Pwd, captchaId = cap.GetProperty("id").GetString(), captchaCode = cap.GetProperty("code").GetString() }) };
            req.Headers.Add("X-Test-Ip", ip);
            return await (await c.SendAsync(req)).Json();
        }
        // Twelve concurrent failed logins from one address, using unknown accounts so that no
        // account gets locked.
        await Task.WhenAll(Enumerable.Range(0, 12).Select(i => Login("10.7.0.1", "nobody" + i)));
        // The 13th attempt from that address is refused as too frequent even with valid
        // credentials.
        Assert.Contains("过于频繁", (await Login("10.7.0.1", acc)).GetProperty("message").GetString());
        // Another address is not affected by the first address's count.
        var ok = await Login("10.7.0.2", acc);
        Assert.True(ok.GetProperty("success").GetBoolean());
        var r = await c.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/api/meetings") { Headers = { { "Authorization", "Bearer " + ok.GetProperty("token").GetString() } } });
        // The token works, but on this host the meetings API refuses with LICENSE_INACTIVE, since
        // SetLicense was never called for it.
        Assert.Equal("LICENSE_INACTIVE", (await r.Json()).GetProperty("error").GetString());
    }

    /// <summary>
    /// Runs before the app's own pipeline, because Use comes before next(app), so everything
    /// downstream sees the overridden RemoteIpAddress. A missing or unparsable X-Test-Ip header
    /// leaves the real address in place.
    /// </summary>
    sealed class IpFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use(async (ctx, nx) => { if (IPAddress.TryParse(ctx.Request.Headers["X-Test-Ip"], out var ip)) ctx.Connection.RemoteIpAddress = ip; await nx(); });
            next(app);
        };
    }

    [Fact]
    public async Task ChangePassword_StrengthHistoryAndTokens()
    {
        var (_, _, c) = await UserAsync(f);
        var cur = Pwd;
        // Changes the password from cur to n. On success it switches c to the new token and
        // updates cur, because the old token stops working (checked just below).
        async Task<string> To(string n)
        {
            var j = await (await c.PostAsJsonAsync("/api/auth/change-password", new { oldPassword = cur, newPassword = n })).Json();
            if (Ok(j, "success")) { c = f.Client(j.GetProperty("token").GetString()); cur = n; }
            return Msg(j, "message");
        }
        Assert.Contains("原口令", Msg(await (await c.PostAsJsonAsync("/api/auth/change-password", new { oldPassword = "Bad@12345", newPassword = "Xyz@98765" })).Json(), "message"));
        Assert.Contains("符号", await To("Xyz98765"));
        // Keeps the client holding the token from before the change.
        var old = c;
        Assert.Contains("已修改", await To("Pwd@0002"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await old.GetAsync("/api/auth/me")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/api/auth/me")).StatusCode);
        await To("Pwd@0003"); await To("Pwd@0004");
        // Used so far: Abc@12345, Pwd@0002, Pwd@0003, Pwd@0004. The last three, 0002 to 0004,
        // block reusing 0002.
        Assert.Contains("最近 3 次", await To("Pwd@0002"));
        // After 0005 the last three are 0003 to 0005, so 0002 is allowed again.
        await To("Pwd@0005");
        Assert.Contains("已修改", await To("Pwd@0002"));   // now 4 changes back
    }

    [Fact]
    public async Task Token_RefusedAfterKickDisableOrRoleChange()
    {
        var (acc, id, c) = await UserAsync(f);
        var (_, _, clerk) = await UserAsync(f);
        // A clerk cannot kick another user. An admin kicking an unknown id gets 404.
        Assert.Equal(HttpStatusCode.Forbidden, (await clerk.PostAsync($"/api/admin/users/{id}/kick", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await f.Admin.PostAsync("/api/admin/users/999999/kick", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/api/auth/me")).StatusCode);
        // an admin who holds another role too is still an admin
        var (bossAcc, bossId, _) = await UserAsync(f);
        // Gives boss the admin role next to the clerk role it was created with.
        await DbAsync(f, async db => db.SysUserRoles.Add(new SysUserRole { UserId = bossId, RoleId = await db.SysRoles.Where(r => r.Code == "admin").Select(r => r.Id).FirstAsync() }));
        var boss = f.Client(await f.LoginAsync(bossAcc, Pwd));
        Assert.True(Ok(await (await boss.PostAsync($"/api/admin/users/{id}/kick", null)).Json(), "success"));
        // Disabling boss keeps the number of enabled admins unchanged.
        // Users_LastAdminGuard_NoSelfDelete relies on this when it expects its new admin to be the
        // last enabled one.
        await DbAsync(f, async db => (await db.SysUsers.FirstAsync(x => x.Id == bossId)).Enabled = 0);
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync("/api/auth/me")).StatusCode);
        c = f.Client(await f.LoginAsync(acc, Pwd));
        // A role change through the admin API also ends the user's current token.
        Assert.True(Ok(await (await f.Admin.PutAsJsonAsync($"/api/admin/users/{acc}", new { role = "部领导" })).Json()));
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync("/api/auth/me")).StatusCode);
        c = f.Client(await f.LoginAsync(acc, Pwd));
        // disabled in the table only (token version unchanged): Program's own check refuses the token
        await DbAsync(f, async db => (await db.SysUsers.FirstAsync(x => x.Account == acc)).Enabled = 0);
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync("/api/auth/me")).StatusCode);
        // A disabled account gets its own login message, not the generic one.
        Assert.Contains("已停用", (await f.LoginRawAsync(acc, Pwd)).GetProperty("message").GetString());
    }

    [Fact]
    public async Task ReadOnlyAccount_CannotWrite()
    {
        // AllReadOnly: the user can read every department and write nothing.
        var (_, _, c) = await UserAsync(f, ScopeGuard.AllReadOnly);
        var r = await c.PostAsJsonAsync("/api/admin/meetings", new { type = "shuji", name = "只读" + Guid.NewGuid().ToString("N")[..8] });
        Assert.Equal(HttpStatusCode.Forbidden, r.StatusCode);
        Assert.Contains("只读", Msg(await r.Json(), "message"));
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/api/meetings")).StatusCode);
        // Logout is a POST but is still allowed for a read-only account.
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsync("/api/auth/logout", null)).StatusCode);
    }

    [Fact]
    public async Task RequestLog_MasksQueryToken()
    {
        var c = f.Client();
        // A random id that is very unlikely to exist. The 404 shows the query-string token was
        // accepted on this preview path.
        var path = $"/api/admin/appointdocs/{Random.Shared.Next(900000, 999999)}/preview";
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync(path + "?access_token=" + f.AdminToken)).StatusCode);
        // The same access_token query is not accepted on /api/meetings.
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync("/api/meetings?access_token=" + f.AdminToken)).StatusCode);
        var file = Path.Combine(f.AppData, "logs", $"{DateTime.Now:yyyyMMdd}.log");
        string? line = null;
        // The log line may show up after the response arrives, so the file is polled up to 30
        // times 100 ms, about 3 s.
        for (var i = 0; i < 30 && line == null; i++)
        {
            await Task.Delay(100);
            // Share mode ReadWrite|Delete lets the file be read while the app still holds it open
            // for writing.
            using var rd = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            var log = await rd.ReadToEndAsync();
            // Checked on every read of the whole file, not just the matching line.
            Assert.DoesNotContain(f.AdminToken, log);
            line = log.Split('\n').FirstOrDefault(l => l.Contains(path));
        }
        // The log is tab-separated: method, path with the token replaced by ***, status. The user
        // column shows admin because the token was resolved.
        Assert.Contains($"\tGET\t{path}?access_token=***\t404\t", line);
        Assert.Contains("\tadmin\t", line);
    }

    [Fact]
    public async Task Users_CreateEditDelete()
    {
        var acc = "u" + Guid.NewGuid().ToString("N")[..10];
        // No dept or scope is given on create.
        async Task<JsonElement> Create(string name, string role) => await (await f.Admin.PostAsJsonAsync("/api/admin/users", new { account = acc, name, role, password = Pwd })).Json();
        // Tested in order: a blank name, an unknown role code, a good create, then a duplicate
        // account.
        Assert.Contains("姓名", Msg(await Create(" ", "clerk")));
        Assert.Contains("角色不存在", Msg(await Create("钱某", "nobody")));
        Assert.True(Ok(await Create("钱某", "clerk")));
        Assert.Contains("已存在", Msg(await Create("钱某", "clerk")));
        // Edit accepts the role's display name, while create used the code clerk.
        Assert.True(Ok(await (await f.Admin.PutAsJsonAsync($"/api/admin/users/{acc}", new { name = "钱某某", role = "部领导", dept = "erchu" })).Json()));
        var u = (await f.LoginRawAsync(acc, Pwd)).GetProperty("currentUser");
        Assert.Equal(("钱某某", "部领导", "erchu"), (u.GetProperty("name").GetString(), u.GetProperty("role").GetString(), u.GetProperty("dept").GetString()));
        Assert.True(Ok(await (await f.Admin.DeleteAsync($"/api/admin/users/{acc}")).Json()));
        // A deleted account gets the same message as a wrong password.
        Assert.Equal("账号或口令不正确", (await f.LoginRawAsync(acc, Pwd)).GetProperty("message").GetString());
        Assert.Contains("不存在", Msg(await (await f.Admin.DeleteAsync($"/api/admin/users/{acc}")).Json()));
    }

    [Fact]
    public async Task Users_LastAdminGuard_NoSelfDelete()
    {
        // The new admin is the client c used by every Put here.
        var (acc, _, c) = await UserAsync(f, "全部处室", "admin");
        async Task<JsonElement> Put(string a, object b) => await (await c.PutAsJsonAsync($"/api/admin/users/{a}", b)).Json();
        // the fixture's admin steps down for a moment (its old token ends), so the new admin is the last enabled one
        Assert.True(Ok(await Put("admin", new { role = "clerk" })));
        try
        {
            // The demoted fixture admin logs in again, because the role change ended its token.
            await f.UseAdminPasswordAsync(f.AdminPassword);
            // Disabling or demoting the last enabled admin are both refused.
            Assert.Contains("最后一个", Msg(await Put(acc, new { enabled = 0 })));
            Assert.Contains("最后一个", Msg(await Put(acc, new { role = "clerk" })));
            // account management is for the admin role only: the stepped-down admin is refused
            Assert.Equal(HttpStatusCode.Forbidden, (await f.Admin.DeleteAsync($"/api/admin/users/{acc}")).StatusCode);
            // An admin cannot delete the account it is logged in as.
            Assert.Contains("当前登录", Msg(await (await c.DeleteAsync($"/api/admin/users/{acc}")).Json()));
        }
        finally { Assert.True(Ok(await Put("admin", new { role = "admin" }))); await f.UseAdminPasswordAsync(f.AdminPassword); }
        Assert.True(Ok(await (await f.Admin.DeleteAsync($"/api/admin/users/{acc}")).Json()));
    }
}

[Collection("app")]
public class ScopeGuardTests(AppFixture f)
{
    [Fact]
    public async Task Resolve_FollowsUserScope()
    {
        using var s = f.Factory.Services.CreateScope();
        var db = s.ServiceProvider.GetRequiredService<MelritiaDbContext>();
        // The principal holds only a NameIdentifier claim set to the account, which ResolveAsync
        // looks up in the database.
        Task<ScopeGuard.Scope> Of(string acc) => ScopeGuard.ResolveAsync(new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, acc) })), db);
        async Task<ScopeGuard.Scope> User(string? scope) => await Of((await AccountTests.UserAsync(f, scope)).Acc);
        var yichu = await db.Depts.Where(d => d.Code == "yichu").Select(d => d.Id).FirstAsync();
        var all = await User(ScopeGuard.AllDepts);
        Assert.True(all.IsAll && all.CanWrite);
        var own = await User(ScopeGuard.OwnDept);
        Assert.True(!own.IsAll && own.CanWrite && own.DeptId == yichu);
        var ro = await User(ScopeGuard.AllReadOnly);
        Assert.True(ro.IsAll && !ro.CanWrite);
        var none = await User(null);   // no scope = own department, writable
        Assert.True(!none.IsAll && none.CanWrite && none.DeptId == yichu);
        // An account that does not exist resolves to read-only, not all departments, and no
        // department.
        var unknown = await Of("nobody_" + Guid.NewGuid().ToString("N"));
        Assert.True(!unknown.IsAll && unknown.ReadOnly && unknown.DeptId == null);
    }
}

public class PasswordHasherTests
{
    [Fact]
    public void Verify_OnlyTheSamePassword()
    {
        // Hash returns the stored string and the salt. The stored string starts with the iteration
        // count and the salt, each followed by $.
        var (h, salt) = PasswordHasher.Hash("Abc@12345", 1000);
        Assert.StartsWith($"1000${salt}$", h);
        Assert.True(PasswordHasher.Verify("Abc@12345", h));
        Assert.False(PasswordHasher.Verify("abc@12345", h));
        // A new salt on each call, so hashing the same password twice stores different strings.
        Assert.NotEqual(h, PasswordHasher.Hash("Abc@12345", 1000).Stored);
        // Empty input, no hash part, zero iterations, a salt the verifier cannot read, and a
        // changed iteration count are all refused.
        foreach (var bad in new[] { "", $"1000${salt}", $"0${salt}$00", "1000$zz$00", h.Replace("1000$", "999$") })
            Assert.False(PasswordHasher.Verify("Abc@12345", bad));
    }

    [Theory]
    [InlineData("Ab@1234", "8 位")]
    [InlineData("abc@12345", "大写")]
    [InlineData("ABC@12345", "小写")]
    [InlineData("Abc@defgh", "数字")]
    [InlineData("Abc123456", "符号")]
    [InlineData("Abc 12345", "")]
    public void CheckStrength_NamesTheMissingClass(string pwd, string reason)
    {
        var (ok, why) = PasswordHasher.CheckStrength(pwd);
        Assert.Equal(reason == "", ok);
        Assert.Contains(reason, why);
    }
}
