/*
 * Tests service start-up: seeding on first start, the race in config get-or-create, the anonymous
 * and authenticated health routes with JSON 404s, and the --reset-admin command. RunCli runs the
 * built Melritia.Api.dll as a child process. Scalar reads counts straight from the MySQL database
 * the fixture uses.
 */
using System.Diagnostics;
using System.Net;
using Melritia.Infrastructure;
using Microsoft.AspNetCore.Mvc.Testing;
using MySqlConnector;
using Xunit;

namespace Melritia.Tests;

[Collection("app")]
public class StartTests(AppFixture f)
{
    /// <summary>Runs the built service with command-line flags in a fresh folder (its content root).</summary>
    internal static (int code, string output) RunCli(params string[] args)
    {
        // Each run gets a new temp folder as its working directory, and both output streams are
        // redirected.
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Directory.CreateTempSubdirectory("melritia-cli").FullName, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Melritia.Api.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // stderr is read in the background while stdout is read to its end, so the child cannot
        // block on a full stderr pipe while stdout is being drained.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        // Waits up to 60 seconds before reading the exit code and the combined output.
        p.WaitForExit(60_000);
        return (p.ExitCode, output + err.Result);
    }

    private static long Scalar(string sql)
    {
        using var conn = new MySqlConnection(AppFixture.ConnStr);
        conn.Open();
        using var cmd = new MySqlCommand(sql, conn);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    [Fact]
    public async Task FirstStartSeedsOnce()
    {
        var pwdFile = File.ReadAllText(Path.Combine(f.AppData, "首次登录口令.txt"));
        // A second host on the same database must accept the fixture's admin token and must not
        // seed again. The counts stay at one key, six roles, three departments and one admin, and
        // the first-login password file is unchanged.
        using (var second = new WebApplicationFactory<Program>())
        {
            // the first run stored its signing key: its tokens still verify after a restart
            var c = second.CreateClient();
            c.DefaultRequestHeaders.Authorization = new("Bearer", f.AdminToken);
            Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/api/auth/me")).StatusCode);
        }
        Assert.Equal(1, Scalar("select count(*) from sysconfigs where ConfigKey='JwtKey'"));
        Assert.Equal(6, Scalar("select count(*) from sysroles"));
        Assert.Equal(3, Scalar("select count(*) from depts where Code in ('yichu','erchu','rsc')"));
        Assert.Equal(1, Scalar("select count(*) from sysusers where Account='admin'"));
        Assert.Equal(pwdFile, File.ReadAllText(Path.Combine(f.AppData, "首次登录口令.txt")));
        Assert.NotNull(await f.LoginAsync("admin", f.AdminPassword));
    }

    [Fact]
    public void ConfigGetOrCreate_KeepsTheValueStoredMeanwhile()
    {
        var key = "test." + Guid.NewGuid().ToString("N");
        // the factory runs between the read and the write: another process stores its value then
        var got = SysConfigStore.GetOrCreate(AppFixture.ConnStr, key, () => { SysConfigStore.Set(AppFixture.ConnStr, key, "other", "t"); return "mine"; }, "t");
        // GetOrCreate returns the value stored in the meantime instead of its own "mine", and the
        // stored value stays "other".
        Assert.Equal(("other", "other"), (got, SysConfigStore.Get(AppFixture.ConnStr, key)));
    }

    [Fact]
    public async Task PingHealthAndJsonFallback()
    {
        var anon = f.Client();
        Assert.True((await (await anon.GetAsync("/api/ping")).Json()).GetProperty("ok").GetBoolean());
        // ping is open to anonymous callers while health needs a token. An unknown route gets 404
        // with a JSON error code.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync("/api/health")).StatusCode);
        var h = await (await f.Admin.GetAsync("/api/health")).Json();
        Assert.True(h.GetProperty("ok").GetBoolean());
        Assert.Equal("utf8mb4", h.GetProperty("charset").GetString());
        Assert.Equal(0, h.GetProperty("badTables").GetInt32());
        var nf = await f.Admin.GetAsync("/api/no/such/route");
        Assert.Equal(HttpStatusCode.NotFound, nf.StatusCode);
        Assert.Equal("NOT_FOUND", (await nf.Json()).GetProperty("error").GetString());
    }

    [Fact]
    public async Task ResetAdminGivesNewPasswordAndEndsOldTokens()
    {
        var oldToken = f.AdminToken;
        var (code, output) = RunCli("--reset-admin");
        Assert.Equal(0, code);
        // --reset-admin prints a line starting with 新口令：, and the new password is cut from that
        // line by prefix length.
        var newPwd = output.Split('\n').Select(l => l.Trim()).First(l => l.StartsWith("新口令："))["新口令：".Length..];
        Assert.Equal(HttpStatusCode.Unauthorized, (await f.Client(oldToken).GetAsync("/api/auth/me")).StatusCode);
        Assert.Null(await f.LoginAsync("admin", f.AdminPassword));
        // Switches the fixture's Admin client to the new password so later tests in the collection
        // keep working.
        await f.UseAdminPasswordAsync(newPwd);
        Assert.Equal(HttpStatusCode.OK, (await f.Admin.GetAsync("/api/auth/me")).StatusCode);
    }
}
