/*
 * Starts one app instance for the whole "app" collection. InitializeAsync sets the environment
 * variables and then recreates the database and deletes App_Data, in that order, before the host
 * first starts, so migration and seeding run on empty state. The host starts, the licence is then
 * set active, and the admin logs in with the initial password the app wrote to its App_Data. Tests
 * get clients from Client and log users in with LoginAsync. UseAdminPasswordAsync replaces the
 * shared Admin client and AdminToken whenever a test ends the admin's token.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Melritia.Infrastructure.Licensing;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Xunit;

namespace Melritia.Tests;

/// <summary>
/// Runs the real Program (WebApplicationFactory) against a fresh MariaDB test database and logs in
/// as admin. The licence stays refused by the product; only this fixture moves the LicenseService
/// singleton into the state a test needs.
/// </summary>
public sealed class AppFixture : IAsyncLifetime
{
    /// <summary>
    /// The MELRITIA_TEST_MYSQL environment variable, when set, replaces the default local
    /// connection.
    /// </summary>
    public static readonly string ConnStr = Environment.GetEnvironmentVariable("MELRITIA_TEST_MYSQL")
        ?? "server=127.0.0.1;port=3307;database=melritia_test;user=melritia;password='';CharSet=utf8mb4;SslMode=None;AllowPublicKeyRetrieval=true";

    public WebApplicationFactory<Program> Factory { get; private set; } = null!;
    public HttpClient Admin { get; private set; } = null!;
    public string AdminToken { get; private set; } = "";
    public string AdminPassword { get; private set; } = "";
    public string ContentRoot => Factory.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath;
    public string AppData => Path.Combine(ContentRoot, "App_Data");

    public async Task InitializeAsync()
    {
        // Set before the factory is created so that the app's startup reads them.
        Environment.SetEnvironmentVariable("MELRITIA_MYSQL", ConnStr);
        Environment.SetEnvironmentVariable("MELRITIA_CAPTCHA_DEBUG", "1");
        ResetDatabase();
        var appData = Path.Combine(Directory.GetCurrentDirectory(), "App_Data");
        if (Directory.Exists(appData)) Directory.Delete(appData, true);
        Factory = new WebApplicationFactory<Program>();
        // Creating a client forces the host to start.
        Factory.CreateClient().Dispose();   // first start: migrate + seed
        // The licence singleton exists only after the host has started.
        SetLicense(Factory.Services, LicenseState.Active);
        AdminPassword = ReadInitialPassword(AppData);
        await UseAdminPasswordAsync(AdminPassword);
    }

    public Task DisposeAsync() { Factory.Dispose(); return Task.CompletedTask; }

    /// <summary>
    /// Replaces both AdminToken and the Admin client. Throws when the login fails.
    /// </summary>
    public async Task UseAdminPasswordAsync(string password)
    {
        AdminPassword = password;
        AdminToken = await LoginAsync("admin", password) ?? throw new InvalidOperationException("admin login failed");
        Admin = Client(AdminToken);
    }

    /// <summary>
    /// Connects with no database selected so the named database can be dropped and created again.
    /// </summary>
    public static void ResetDatabase()
    {
        var b = new MySqlConnectionStringBuilder(ConnStr);
        var name = b.Database;
        b.Database = "";
        using var conn = new MySqlConnection(b.ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"drop database if exists `{name}`; create database `{name}` character set utf8mb4 collate utf8mb4_unicode_ci;";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Takes the first line with the prefix and returns the trimmed rest. Throws if the file or the
    /// line is missing.
    /// </summary>
    public static string ReadInitialPassword(string appData) =>
        File.ReadAllLines(Path.Combine(appData, "首次登录口令.txt")).First(l => l.StartsWith("初始口令："))["初始口令：".Length..].Trim();

    /// <summary>Test-only: puts the licence singleton into <paramref name="state"/> (no product path can).</summary>
    public static void SetLicense(IServiceProvider sp, LicenseState state)
    {
        var svc = sp.GetRequiredService<LicenseService>();
        // Inactive: an epoch-old refresh time makes Refresh evaluate the licence for real instead
        // of keeping a cached status.
        if (state == LicenseState.Inactive) { typeof(LicenseService).GetProperty(nameof(LicenseService.LastRefreshUtc))!.SetValue(svc, DateTime.MinValue); svc.Refresh(); return; }
        // Any other state is written straight into the private status, with an expiry 30 days
        // ahead.
        typeof(LicenseService).GetField("_status", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(svc, new LicenseStatus { State = state, ExpireAt = DateTimeOffset.Now.AddDays(30) });
        // The gate re-checks an active licence once a minute; keep the test's state in place.
        typeof(LicenseService).GetProperty(nameof(LicenseService.LastRefreshUtc))!.SetValue(svc, DateTime.MaxValue);
    }

    public HttpClient Client(string? token = null)
    {
        // A new client on each call, so changing one client's token does not affect another.
        var c = Factory.CreateClient();
        if (token != null) c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return c;
    }

    /// <summary>
    /// Uses the given client or a new one, fetches a captcha and answers it with the code from its
    /// reply. Returns the raw JSON whatever the outcome.
    /// </summary>
    public async Task<JsonElement> LoginRawAsync(string account, string password, HttpClient? c = null)
    {
        c ??= Factory.CreateClient();
        var cap = await c.GetFromJsonAsync<JsonElement>("/api/auth/captcha");
        var r = await c.PostAsJsonAsync("/api/auth/login", new { account, password, captchaId = cap.GetProperty("id").GetString(), captchaCode = cap.GetProperty("code").GetString() });
        return await r.Content.ReadFromJsonAsync<JsonElement>();
    }

    public async Task<string?> LoginAsync(string account, string password)
    {
        var j = await LoginRawAsync(account, password);
        // null when the login fails, so callers can assert on it or throw.
        return j.GetProperty("success").GetBoolean() ? j.GetProperty("token").GetString() : null;
    }
}

/// <summary>
/// Binds the name "app" to one AppFixture, created once and shared by every class marked
/// [Collection("app")].
/// </summary>
[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<AppFixture> { }
