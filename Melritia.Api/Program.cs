/*
 * Configures and starts the HTTP API host. It resolves the database connection and signing key,
 * then registers JWT bearer authentication, a singleton license service and EF Core. It builds a
 * pipeline in this order: exception handler, access log, CORS, authentication, authorization, a
 * license gate and a read-only-account gate, ahead of static files and the mapped endpoints.
 * Before serving, command-line flags can print the machine code or license status, import a
 * license or reset the admin password, each ending the process with an exit code. Otherwise it
 * migrates and seeds the database and runs. The signing key variable is shared between the bearer
 * options and the migration step, which may replace it before the options are first built.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Melritia.Api;
using Melritia.Api.Auth;
using Melritia.Api.Endpoints;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.DependencyInjection;
using Melritia.Infrastructure;
using Melritia.Domain.Entities;
using Melritia.Infrastructure.Licensing;

var appDir = AppContext.BaseDirectory;
// The base directory is used when it holds wwwroot/admin.html, so a process started from another
// working directory, such as a Windows service, still finds the static files. Otherwise the
// current directory is used, which suits running from the project folder.
var contentRoot = File.Exists(Path.Combine(appDir, "wwwroot", "admin.html")) ? appDir : Directory.GetCurrentDirectory();

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = contentRoot,
});

// Precedence is the MELRITIA_MYSQL environment variable, then ConnectionStrings:MySql, then a
// built-in local default.
var connStr = Environment.GetEnvironmentVariable("MELRITIA_MYSQL")
    ?? builder.Configuration.GetConnectionString("MySql")
    ?? DbConfig.DefaultMySql;

// ===== 签名密钥：优先用数据库 SysConfig 中持久化的版本，没有就首启随机生成并写入 =====
// 数据库不可达时才退到配置项 Melritia:JwtKey，再退到本次进程随机生成的密钥。
var jwtKey = SysConfigStore.GetOrCreate(connStr, "JwtKey", SysConfigStore.NewSecret, "JWT 签名密钥（首次启动自动生成，勿外泄）")
          ?? builder.Configuration["Melritia:JwtKey"]
          ?? SysConfigStore.NewSecret();
// The same value is checked as both issuer and audience below, so a token passes only if its iss
// and aud both equal this string.
var jwtIssuer = builder.Configuration["Melritia:JwtIssuer"] ?? "melritia";
// 把实际使用的密钥写回配置，供读取 IConfiguration 的代码使用
builder.Configuration["Melritia:JwtKey"] = jwtKey;

// ===== 授权服务实例（全局单例）=====
// 存储提供者延迟读取：每次访问时才读 SysConfig。
// 时间锚点由授权服务自动维护并写回 SysConfig。
var licenseDataDir = Path.Combine(contentRoot, builder.Configuration["Melritia:DataDir"] ?? "App_Data");
// The factory runs on first resolve, so the service is built once per process. Its getter and
// setter lambdas capture connStr and go to the SysConfig table on every call rather than caching.
builder.Services.AddSingleton<LicenseService>(_ => new LicenseService(
    licenseDataDir,
    key => SysConfigStore.Get(connStr, key),
    (key, val) => SysConfigStore.Set(connStr, key, val, "授权时间锚点（程序自动维护）")));

// ===== JWT 认证（登录时发放）=====
// 校验签名、iss/aud 与有效期；通过后再核对账号状态与令牌版本号。
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(o =>
    {
        // With a 2-minute ClockSkew, a token whose exp is 10:00 is still accepted until 10:02.
        o.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            ValidIssuer = jwtIssuer,
            ValidAudience = jwtIssuer,
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtKey)),
            ClockSkew = TimeSpan.FromMinutes(2)
        };
        // 文档预览走 <a target="_blank"> 新窗口 —— 浏览器打开不会带上 Authorization 头，
        // 所以允许把令牌放在 ?access_token= 里（只接受 JWT 签名，与请求头完全一致，不放宽任何权限）。
        o.Events = new JwtBearerEvents
        {
            OnMessageReceived = ctx =>
            {
                // Query-string tokens are honoured only for paths under /api/admin/appointdocs.
                // StartsWithSegments matches /api/admin/appointdocs and /api/admin/appointdocs/5
                // but not /api/admin/appointdocsx.
                var qt = ctx.Request.Query["access_token"];
                if (!string.IsNullOrEmpty(qt) && ctx.HttpContext.Request.Path.StartsWithSegments("/api/admin/appointdocs"))
                {
                    // Setting ctx.Token makes the handler validate this value instead of reading
                    // the Authorization header, so on these paths the query token wins when both
                    // are sent.
                    ctx.Token = qt!;
                }
                return Task.CompletedTask;
            },
            OnTokenValidated = async ctx =>
            {
                var uidClaim = ctx.Principal?.FindFirst("uid")?.Value;
                var tv = ctx.Principal?.FindFirst("tv")?.Value;
                // Tokens lacking an integer uid or any tv claim are rejected before the database
                // is touched.
                if (!int.TryParse(uidClaim, out var uid) || tv is null)
                {
                    ctx.Fail("令牌信息不完整，请重新登录");
                    return;
                }
                // The context comes from the request scope, the same instance that endpoints later
                // in the request receive.
                var db = ctx.HttpContext.RequestServices.GetRequiredService<MelritiaDbContext>();
                // Only the version and enabled flag are projected, without tracking, keeping this
                // per-request check to a single small query.
                var u = await db.SysUsers.AsNoTracking()
                    .Where(x => x.Id == uid)
                    .Select(x => new { x.TokenVersion, x.Enabled })
                    .FirstOrDefaultAsync();
                if (u is null) { ctx.Fail("账号不存在"); return; }
                if (u.Enabled != 1) { ctx.Fail("账号已停用，请联系管理员"); return; }
                // The comparison is an ordinal string match. A row with TokenVersion 3 accepts tv
                // "3"; after the reset command raises it to 4, every token carrying "3" fails
                // here.
                if (!string.Equals(u.TokenVersion.ToString(), tv, StringComparison.Ordinal))
                {
                    ctx.Fail("登录已失效（口令已变更或被强制下线），请重新登录");
                    return;
                }
            },
        };
    });

builder.Services.AddAuthorization();
builder.WebHost.ConfigureKestrel(o =>
{
    // Kestrel's default body cap is about 30 MB. Raising it to 50 × 1024 × 1024 = 52,428,800 bytes
    // lets uploads up to that size reach the form reader.
    o.Limits.MaxRequestBodySize = 50 * 1024 * 1024;
});
builder.Services.Configure<FormOptions>(o =>
{
    // The multipart limit is set to the same 52,428,800 bytes so form parsing doesn't cut off a
    // request that Kestrel already accepted.
    o.MultipartBodyLengthLimit = 50 * 1024 * 1024;
});
// Both the context and its options are registered as scoped, so each request and each CreateScope
// gets its own instance.
builder.Services.AddDbContext<MelritiaDbContext>(opt => opt.UseMySql(connStr, DbConfig.ServerVersion), ServiceLifetime.Scoped, ServiceLifetime.Scoped);
builder.Services.AddMemoryCache();
builder.Services.AddControllers();
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All);
});
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSwaggerGen(c => c.SwaggerDoc("v1", new Microsoft.OpenApi.Models.OpenApiInfo { Title = "干部任免上会系统 API", Version = "v1" }));

// CORS：仅当配置了 Melritia:CorsOrigins 时开启（开发用，生产留空即同源）
var corsOrigins = (builder.Configuration["Melritia:CorsOrigins"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
builder.Services.AddCors(o => o.AddDefaultPolicy(p =>
{
    // With no origins configured the default policy stays empty, so no CORS headers are added and
    // browsers block cross-origin calls.
    if (corsOrigins.Length > 0)
    {
        p.WithOrigins(corsOrigins).AllowAnyHeader().AllowAnyMethod();
    }
}));

// Outside the Windows service host this call does nothing, so console runs behave normally.
builder.Host.UseWindowsService();

var app = builder.Build();

// 统一异常处理：返回与业务接口一致的信封格式。
app.UseExceptionHandler(errApp => errApp.Run(async ctx =>
{
    // Only the exception's type name goes into the response, not its message or stack; traceId
    // lets a caller quote the request to support.
    var fh = ctx.Features.Get<IExceptionHandlerFeature>();
    ctx.Response.StatusCode = 500;
    ctx.Response.ContentType = "application/json; charset=utf-8";
    await ctx.Response.WriteAsJsonAsync(new
    {
        error = "INTERNAL_ERROR",
        message = "服务端处理异常，请联系管理员",
        detail = fh?.Error?.GetType().Name,
        traceId = ctx.TraceIdentifier,
    });
}));

// A missing key reads as false, so Swagger is off unless explicitly enabled.
if (app.Configuration.GetValue<bool>("Melritia:EnableSwagger"))
{
    app.UseSwagger();
    app.UseSwaggerUI();
}

// 接口访问日志：写到 App_Data\logs\yyyyMMdd.log（排查问题用）；同一时刻只有一个请求追加，免得文件被占用丢行
var accessLogLock = new SemaphoreSlim(1, 1);
// Registered before authentication, but the finally block runs after the rest of the pipeline
// returns, so ctx.User and the status code are final when the line is written.
app.Use(async (ctx, next) =>
{
    var sw = System.Diagnostics.Stopwatch.StartNew();
    // Elapsed time includes every downstream middleware and the endpoint.
    try
    {
        await next();
    }
    finally
    {
        sw.Stop();
        try
        {
            var dir = Path.Combine(app.Environment.ContentRootPath, "App_Data", "logs");
            Directory.CreateDirectory(dir);
            // The account is whatever the nameidentifier claim holds, or "-" when the request carries
            // no authenticated user.
            var account = ctx.User?.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "-";
            // A token passed as ?access_token=... would otherwise land in the log file. The query
            // is rebuilt with that value masked, matching the key case-insensitively, and other
            // parameters keep their values.
            var query = ctx.Request.Query.ContainsKey("access_token")
                ? QueryString.Create(ctx.Request.Query.Select(kv => new KeyValuePair<string, StringValues>(kv.Key,
                    string.Equals(kv.Key, "access_token", StringComparison.OrdinalIgnoreCase) ? new StringValues("***") : kv.Value))).Value
                : ctx.Request.QueryString.Value;
            // Fields are tab-separated: local time, method, path plus query, status, elapsed
            // milliseconds, account, remote IP.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\t{ctx.Request.Method}\t{ctx.Request.Path}{query}\t{ctx.Response.StatusCode}\t{sw.ElapsedMilliseconds}ms\t{account}\t{ctx.Connection.RemoteIpAddress?.ToString() ?? "-"}\n";
            // The semaphore serialises appends within this process so concurrent requests don't
            // collide on the same day file.
            await accessLogLock.WaitAsync();
            try { await File.AppendAllTextAsync(Path.Combine(dir, $"{DateTime.Now:yyyyMMdd}.log"), line); }
            finally { accessLogLock.Release(); }
        }
        catch
        {
            // 日志写失败不影响业务
        }
    }
});

// Placed before authentication so that preflight and CORS headers are handled regardless of login.
app.UseCors();

// 认证中间件：登录发放 JWT；/api 下需登录的接口由 [Authorize] 控制。
app.UseAuthentication();

// Endpoints marked RequireAuthorization or [Authorize] are challenged here, before the license
// gate below runs.
app.UseAuthorization();

// 授权有效期校验
// 规则：SUPPORTED（有效）= 全功能；READONLY（授权到期）= 只能看列表/统计/导出，禁止上传/改/删；
//       EXPIRED（未激活）= 只能导入许可证/查看授权状态；
// 白名单路径（未激活时放行）：/api/auth/*, /api/license/*, /api/ping
// 关键：此中间件必须在 UseAuthentication() 之后、UseStaticFiles() 之前注册。
app.Use(async (ctx, next) =>
{
    // The license service is the shared singleton, so Refresh and Status are seen by all requests.
    var svc = ctx.RequestServices.GetRequiredService<LicenseService>();

    // 有效状态下按「60s 节流」轻量自检（过期/日期前移/时间回退）；
    // 状态非有效时每次请求都自检。
    if (svc.Status.State != LicenseState.Active
        || (DateTime.UtcNow - svc.LastRefreshUtc).TotalSeconds > 60)
    {
        svc.Refresh();
    }

    // Status is read after any refresh so the decision uses the current state.
    var lic    = svc.Status;
    var libraSupported = lic.State == LicenseState.Active;

    if (libraSupported)
    {
        await next();
        return;
    }

    var path   = ctx.Request.Path.Value ?? "";
    var reqApi = path.StartsWith("/api", StringComparison.OrdinalIgnoreCase);
    // 写操作（POST/PUT/PATCH/DELETE）
    var method = ctx.Request.Method;
    // GET, HEAD and OPTIONS count as reads and pass through in the read-only state.
    var write  = method is "POST" or "PUT" or "PATCH" or "DELETE";

    // ---- 未激活（EXPIRED）：只允许导入许可证 / 查看授权状态 ----
    if (lic.State == LicenseState.Inactive)
    {
        if (!reqApi || IsWhitelisted(path))
        {
            await next();
            return;
        }
        // The service's Reason is shown when present, otherwise a default activation message.
        ctx.Response.StatusCode = 403;
        await ctx.Response.WriteAsJsonAsync(new
        {
            ok      = false,
            error   = "LICENSE_INACTIVE",
            message = string.IsNullOrWhiteSpace(lic.Reason)
                      ? "系统尚未激活，请导入许可证后使用。"
                      : lic.Reason,
        });
        return;
    }

    // ---- 授权到期（READONLY）：页面可打开、列表可查、可导出，但禁止新增/修改 ----
    if (lic.State == LicenseState.ReadOnly)
    {
        // Only /api writes are blocked. A POST under /api/license/ still passes so a new license
        // can be imported, while a POST to any other /api path gets 403.
        if (write && reqApi && !IsReadonlyAllowed(path))
        {
            ctx.Response.StatusCode = 403;
            await ctx.Response.WriteAsJsonAsync(new
            {
                ok      = false,
                error   = "LICENSE_READONLY",
                message = $"授权已于 {lic.ExpireAt?.ToLocalTime().ToString("yyyy-MM-dd") ?? "到期日"} 到期，系统处于只读状态：可以查看与导出，不能新增或修改。请联系服务方续期。",
            });
            return;
        }
    }

    // Active requests returned earlier; reads, allowed writes and any other license state continue
    // here.
    await next();
});

// 只读账号全局禁写（数据范围含「只读」的账号）
app.Use(async (ctx, next) =>
{
    var m = ctx.Request.Method;
    // Login and other /api/auth writes are exempt, and anonymous requests fall through to
    // authorization on the endpoint.
    if ((m == "POST" || m == "PUT" || m == "PATCH" || m == "DELETE")
        && ctx.Request.Path.StartsWithSegments("/api")
        && !ctx.Request.Path.StartsWithSegments("/api/auth")
        && (ctx.User.Identity?.IsAuthenticated ?? false))
    {
        var db  = ctx.RequestServices.GetRequiredService<MelritiaDbContext>();
        var acc = ctx.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        // The account is matched by the nameidentifier claim, unlike token validation, which uses
        // uid. This costs one query per authenticated write.
        var ds  = await db.SysUsers.AsNoTracking().Where(x => x.Account == acc).Select(x => x.DataScope).FirstOrDefaultAsync();
        // Any DataScope containing the substring 只读 blocks the write; null or other scopes pass.
        if (ds != null && ds.Contains("只读"))
        {
            ctx.Response.StatusCode = 403;
            await ctx.Response.WriteAsJsonAsync(new { ok = false, message = "当前账号为「只读」权限，不能执行修改操作" });
            return;
        }
    }
    await next();
});

// Must precede UseStaticFiles: it rewrites a directory request such as "/" to its default
// document, which static files then serve.
app.UseDefaultFiles();

app.UseStaticFiles();

// Controllers and the grouped minimal-API endpoints share this pipeline, including both gates
// above.
app.MapControllers();

app.MapAuthEndpoints();
app.MapLicenseEndpoints();
app.MapAdminEndpoints();
app.MapWriteEndpoints();
app.MapMaterialEndpoints();
app.MapLrmxEndpoints();
app.MapRecycleEndpoints();
app.MapUserEndpoints();
app.MapCaptchaEndpoints();
app.MapDocMatchEndpoints();

// No authorization, and whitelisted by the license gate, so it answers even before activation.
app.MapGet("/api/ping", () => Results.Ok(new { ok = true, time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }));

app.MapGet("/api/health", async (MelritiaDbContext db) =>
{
    try
    {
        // The raw connection is opened for one diagnostic query and closed before the EF counts,
        // which then manage their own connection.
        var conn = db.Database.GetDbConnection();
        await conn.OpenAsync();
        await using (var cmd = conn.CreateCommand())
        {
            // One row returns the server version, the schema's charset and collation, and the
            // number of tables whose collation isn't utf8mb4.
            cmd.CommandText =
                "select (select version()) as v, (select default_character_set_name from information_schema.schemata where schema_name = database()) as cs, (select default_collation_name from information_schema.schemata where schema_name = database()) as col, (select count(*) from information_schema.tables where table_schema = database() and table_collation not like 'utf8mb4%') as bad";
            await using var rd = await cmd.ExecuteReaderAsync();
            await rd.ReadAsync();
            var ver  = rd.GetString(0);
            // A null charset or collation is shown as "?" rather than failing the read.
            var cs   = rd.IsDBNull(1) ? "?" : rd.GetString(1);
            var col  = rd.IsDBNull(2) ? "?" : rd.GetString(2);
            // Convert.ToInt32 accepts whatever numeric type the driver returns for count(*).
            var badTables = Convert.ToInt32(rd.GetValue(3));
            await conn.CloseAsync();
            var depts = await db.Depts.CountAsync();
            var meetings = await db.Meetings.CountAsync(x => x.IsDeleted == 0);
            var cadres = await db.Cadres.CountAsync();
            var firstName = await db.Cadres.OrderBy(x => x.Id).Select(x => x.Name).FirstOrDefaultAsync();
            // Passes when there are no cadres or the lowest-Id cadre's name matches the pattern of
            // 2 to 4 characters from the given range.
            var nameCheckPass = string.IsNullOrEmpty(firstName) || System.Text.RegularExpressions.Regex.IsMatch(firstName, @"^[\u4e00-\u9fa5]{2,4}$");
            return Results.Ok(new { ok = true, version = ver, charset = cs, collation = col, badTables, counts = new { depts, meetings, cadres }, nameCheckPass, sampleFirstName = firstName });
        }
    }
    catch (Exception e)
    {
        // Failures still return 200 with ok=false and the exception name and message, so callers
        // must check ok.
        return Results.Ok(new { ok = false, error = e.GetType().Name, message = e.Message });
    }
}).RequireAuthorization();

// Only enabled departments, ordered by Sort, with a fixed subset of columns.
app.MapGet("/api/depts", async (MelritiaDbContext db) =>
    Results.Ok(await db.Depts.Where(x => x.Enabled == 1).OrderBy(x => x.Sort)
        .Select(x => new { x.Id, x.Code, x.Name, x.Leader, x.Duty }).ToListAsync()))
    .RequireAuthorization();

// Soft-deleted meetings are excluded, newest Id first; CadreCount is computed in the query.
app.MapGet("/api/meetings", async (MelritiaDbContext db) =>
    Results.Ok(await db.Meetings.Where(x => x.IsDeleted == 0).OrderByDescending(x => x.Id)
        .Select(x => new
        {
            x.Id, x.Type, x.SessionNo, x.Name, x.HeldAt, x.Place, x.Host,
            x.Secret, x.SecretStars, x.PwdLevel,
            x.Status, CadreCount = x.Cadres.Count
        }).ToListAsync()))
    .RequireAuthorization();

// 单个会议下的任免对象（只返回本人可见处室的记录）
app.MapGet("/api/meetings/{id:int}/cadres", async (int id, ClaimsPrincipal p, MelritiaDbContext db) =>
{
    var exists = await db.Meetings.AnyAsync(x => x.Id == id && x.IsDeleted == 0);
    // A deleted meeting gets the same 404 as a missing one.
    if (!exists) return Results.Json(new { error = "MEETING_NOT_FOUND", message = "会议不存在" }, statusCode: 404);

    // Unless the caller's scope covers all departments, rows are limited to cadres in the caller's
    // department.
    var sc = await ScopeGuard.ResolveAsync(p, db);
    var q = db.MeetingCadres.Where(mc => mc.MeetingId == id);
    if (!sc.IsAll) q = q.Where(mc => mc.Cadre.DeptId == sc.DeptId);
    var rows = await q.OrderBy(mc => mc.SortNo)
        .Select(mc => new
        {
            mc.SortNo, mc.IssueNo, mc.Result, mc.Vote,
            mc.Cadre.Id, mc.Cadre.Name, mc.Cadre.Sex, mc.Cadre.Birth, mc.Cadre.Nation,
            mc.Cadre.NativePlace, mc.Cadre.CurrentPost, mc.Cadre.ProposedPost, mc.Cadre.DismissPost
        }).ToListAsync();
    return Results.Ok(rows);
}).RequireAuthorization();

// Any unmatched /api path gets a JSON 404 instead of falling through; specific routes still take
// precedence over this fallback.
app.MapFallback("/api/{**rest}", (HttpContext ctx) => Results.Json(new { error = "NOT_FOUND", message = "接口不存在：" + ctx.Request.Path }, statusCode: 404));

// ===== 非 Web 模式下的命令行操作 =====
// --machine-code                    打印本机机器码，便于提供给服务方生成许可证
// --license-status                  打印当前授权状态
// --import-license <路径.lic>        导入许可证文件
if (args.Length > 0)
{
    // Only the first argument is checked for these three flags. They run after Build but before
    // Run, so the server never starts and the returned value becomes the exit code.
    var flag = args[0].ToLowerInvariant();
    if (flag is "--machine-code" or "--license-status" or "--import-license")
    {
        // Resolving from the root provider constructs the singleton here, using the same SysConfig
        // callbacks as the web host.
        var svc = app.Services.GetRequiredService<LicenseService>();
        if (flag == "--machine-code")
        {
            var mc = MachineCode.Collect();
            Console.WriteLine("本机机器码：" + mc.Code);
            foreach (var kv in mc.Parts)
            {
                // Parts that could not be collected print a placeholder instead of an empty value.
                Console.WriteLine($"  {kv.Key} = {(string.IsNullOrEmpty(kv.Value) ? "(取不到)" : kv.Value)}");
            }
            if (mc.Degraded)
            {
                Console.WriteLine("  注意：有采集项取不到（精简系统或 WMI 被禁用），已按可用项计算。");
            }
            return 0;
        }
        if (flag == "--license-status")
        {
            var st = svc.Status;
            Console.WriteLine($"授权状态：{st.StateText}");
            Console.WriteLine($"  机器码　：{st.MachineCode}");
            // The detail block prints only when a license with an expiry is known.
            if (st.ExpireAt != null)
            {
                Console.WriteLine($"  客户　　：{st.Customer}");
                Console.WriteLine($"  许可证号：{st.Serial}");
                Console.WriteLine($"  有效期　：{st.NotBefore?.ToLocalTime():yyyy-MM-dd} ~ {st.ExpireAt?.ToLocalTime():yyyy-MM-dd}（{st.PeriodText}）");
                Console.WriteLine($"  剩余天数：{st.DaysLeft}");
                Console.WriteLine($"  判定时间：{st.NowUsed:yyyy-MM-dd HH:mm}（按历史最大时间）");
            }
            if (!string.IsNullOrWhiteSpace(st.Reason)) Console.WriteLine($"  说明　　：{st.Reason}");
            if (st.ClockAlert) Console.WriteLine($"  时间告警：{st.ClockAlertText}");
            if (st.AnchorAlert) Console.WriteLine($"  锚点告警：检测到时间锚点不一致，已按最大历史时间判定。");
            return 0;
        }
        // --import-license <path>
        if (args.Length < 2 || !File.Exists(args[1]))
        {
            Console.Error.WriteLine("用法：Melritia.Api.exe --import-license <license.lic 路径>");
            return 1;
        }
        var rawLic = File.ReadAllText(args[1]);
        // Import returns a success flag and a message; on success the refreshed status is printed.
        var (ok, msg) = svc.Import(rawLic);
        Console.WriteLine((ok ? "[成功] " : "[失败] ") + msg);
        if (ok)
        {
            var after = svc.Status;
            Console.WriteLine($"  当前状态：{after.StateText}" + (after.ExpireAt != null ? $"，到期 {after.ExpireAt?.ToLocalTime():yyyy-MM-dd}" : ""));
        }
        return ok ? 0 : 1;
    }
}

// 命令行：重置 admin 口令（用于忘记密码时）
if (args.Any(a => string.Equals(a, "--reset-admin", StringComparison.OrdinalIgnoreCase)))
{
    // Reached only when the first argument isn't a license flag; --reset-admin may appear at any
    // position.
    using var scope = app.Services.CreateScope();
    var rdb = scope.ServiceProvider.GetRequiredService<MelritiaDbContext>();
    // Falls back to the lowest-Id user when no account is named admin.
    var adm = await rdb.SysUsers.FirstOrDefaultAsync(x => x.Account == "admin") ?? await rdb.SysUsers.OrderBy(x => x.Id).FirstOrDefaultAsync();
    if (adm == null) { Console.WriteLine("[重置] 库里还没有 admin 账号（数据库可能尚未初始化）。"); Console.WriteLine("       请先启动一次服务让它自动建库建账号，再执行本命令。"); return 1; }
    var newPwd = "Melritia@";
    // Eight characters are drawn with the cryptographic RNG from the alphabet string and appended
    // to the fixed prefix.
    for (var i = 0; i < 8; i++) newPwd += "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789"[RandomNumberGenerator.GetInt32("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789".Length)];
    var (h, s) = PasswordHasher.Hash(newPwd, PasswordHasher.DefaultIterations);
    adm.PwdHash = h; adm.PwdSalt = s; adm.PwdUpdatedAt = DateTime.Now;
    // The account is also re-enabled and unlocked, so a locked or disabled admin can log in again.
    adm.Enabled = 1; adm.FailCount = 0; adm.LockedUntil = null;
    adm.TokenVersion = adm.TokenVersion + 1;   // 强制已登录会话失效，下次访问需重新登录
    await rdb.SaveChangesAsync();
    var rdataDir = Path.Combine(app.Environment.ContentRootPath, builder.Configuration["Melritia:DataDir"] ?? "App_Data");
    Directory.CreateDirectory(rdataDir);
    // CRLF line endings and a BOM-prefixed UTF-8 encoding keep the Chinese text readable in
    // Windows editors.
    var rtxt = "默认管理员\r\n账号：" + adm.Account + "\r\n初始口令：" + newPwd + "\r\n\r\n（本文件由「重置管理员口令」生成，登录后请立即修改口令并删除本文件）\r\n生成时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n";
    var rsaved = true;
    // A write failure is reported on the console rather than thrown, and the password is printed
    // either way.
    try { await File.WriteAllTextAsync(Path.Combine(rdataDir, "首次登录口令.txt"), rtxt, new UTF8Encoding(true)); } catch { rsaved = false; }
    Console.WriteLine();
    Console.WriteLine("==================================================");
    Console.WriteLine("  管理员口令已重置");
    Console.WriteLine("  账号：" + adm.Account);
    Console.WriteLine("  新口令：" + newPwd);
    Console.WriteLine((rsaved ? "  已写入：" : "  未能写入：") + Path.Combine(rdataDir, "首次登录口令.txt"));
    Console.WriteLine("==================================================");
    Console.WriteLine();
    return 0;
}

// ===== 建表 + 初始化（首次运行）=====
using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<MelritiaDbContext>();
    var log = app.Logger;
    // AutoMigrate defaults to true when the key is absent.
    if (app.Configuration.GetValue<bool>("Melritia:AutoMigrate", true))
    {
        try
        {
            await db.Database.MigrateAsync();
            log.LogInformation("[初始化] 数据库结构已就绪");
            // 首次启动时 sysconfigs 此刻才建好：在这里生成并持久化签名密钥（JWT 校验的配置回调按变量取值，尚未执行）
            jwtKey = SysConfigStore.GetOrCreate(connStr, "JwtKey", SysConfigStore.NewSecret, "JWT 签名密钥（首次启动自动生成，勿外泄）") ?? jwtKey;
            app.Configuration["Melritia:JwtKey"] = jwtKey;
        }
        catch (Exception e)
        {
            // The failure is logged and startup continues to the seeding steps.
            log.LogError(e, "[初始化] 建表失败：{Msg}", e.Message);
        }
    }

    // 默认角色
    if (!await db.SysRoles.AnyAsync())
    {
        // Seeding runs only when the roles table is empty; the admin role gets the wildcard
        // permission list and the others start empty.
        db.SysRoles.AddRange(
            new SysRole { Code = "admin", Name = "系统管理员", Perms = "[\"*\"]", Sort = 1 },
            new SysRole { Code = "cadre_chief", Name = "干部科科长", Perms = "[]", Sort = 2 },
            new SysRole { Code = "clerk", Name = "处室业务员", Perms = "[]", Sort = 3 },
            new SysRole { Code = "minister", Name = "部领导", Perms = "[]", Sort = 4 },
            new SysRole { Code = "meeting_support", Name = "会议保障", Perms = "[]", Sort = 5 },
            new SysRole { Code = "auditor", Name = "审计只读", Perms = "[]", Sort = 6 }
        );
        await db.SaveChangesAsync();
        log.LogInformation("[初始化] 已写入默认角色 6 个");
    }

    // 默认处室（上线前在后台「基础资料-处室」里改正）
    if (!await db.Depts.AnyAsync())
    {
        // Three departments are seeded only when the table is empty.
        db.Depts.AddRange(
            new Dept { Code = "yichu", Name = "干部一处", Duty = "党政领导干部", Enabled = 1, Sort = 1 },
            new Dept { Code = "erchu", Name = "干部二处", Duty = "企业事业单位干部", Enabled = 1, Sort = 2 },
            new Dept { Code = "rsc", Name = "人事处", Duty = "机关人事与公务员管理", Enabled = 1, Sort = 3 }
        );
        await db.SaveChangesAsync();
        log.LogInformation("[初始化] 已写入默认处室 3 个");
    }

    // 默认管理员账户：首次启动才建。
    // 口令来源：配置项 Melritia:AdminInitPassword（配了就用固定口令）；
    //          否则首次启动随机生成，写到 应用目录\App_Data\首次登录口令.txt，登录后立即改。
    if (!await db.SysUsers.AnyAsync())
    {
        var initPwd = app.Configuration["Melritia:AdminInitPassword"];
        // Without a configured password, one is generated exactly as in the reset command.
        if (string.IsNullOrWhiteSpace(initPwd))
        {
            initPwd = "Melritia@";
            for (var i = 0; i < 8; i++) initPwd += "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789"[RandomNumberGenerator.GetInt32("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789".Length)];
        }
        var (h, s) = PasswordHasher.Hash(initPwd, PasswordHasher.DefaultIterations);
        // The admin role is looked up after seeding; if it isn't found, the user is created
        // without a role link.
        var rootRole = await db.SysRoles.FirstOrDefaultAsync(r => r.Code == "admin");
        var adm = new SysUser
        {
            Account = "admin",
            RealName = "系统管理员",
            PwdHash = h, PwdSalt = s, PwdUpdatedAt = DateTime.Now,
            Enabled = 1,
            DataScope = ScopeGuard.AllDepts,
            CreatedAt = DateTime.Now,
        };
        db.SysUsers.Add(adm);
        // Saving first lets the database assign adm.Id, which the role link needs.
        await db.SaveChangesAsync();
        if (rootRole != null)
        {
            db.SysUserRoles.Add(new SysUserRole { UserId = adm.Id, RoleId = rootRole.Id });
            await db.SaveChangesAsync();
        }
        // 把初始口令写到磁盘（Windows 服务没控制台，肉眼读不到）。登录后请立即改掉并删掉本文件。
        var pwdSaved = false;
        try
        {
            var dataDir = Path.Combine(app.Environment.ContentRootPath, builder.Configuration["Melritia:DataDir"] ?? "App_Data");
            Directory.CreateDirectory(dataDir);
            // Written with a BOM so the file opens correctly on Windows.
            await File.WriteAllTextAsync(Path.Combine(dataDir, "首次登录口令.txt"),
                $"默认管理员\r\n账号：admin\r\n初始口令：{initPwd}\r\n\r\n请登录后立即在「系统与审计 → 账户」中修改口令，然后删除本文件。\r\n生成时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n",
                new System.Text.UTF8Encoding(true));
            pwdSaved = true;
            // 同时在日志目录记一笔初始化记录。
            try
            {
                var logDir = Path.Combine(dataDir, "logs");
                Directory.CreateDirectory(logDir);
                await File.AppendAllTextAsync(Path.Combine(logDir, "初始化日志.txt"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t创建管理员 {adm.Account}\t初始口令见 首次登录口令.txt\r\n",
                    new System.Text.UTF8Encoding(true));
            }
            catch { }
        }
        catch { }
        if (pwdSaved)
        {
            log.LogInformation("[初始化] 已创建默认管理员 admin，初始口令已写入 首次登录口令.txt");
        }
        else
        {
            // The password is logged only when the file couldn't be written, so it isn't lost.
            log.LogInformation("[初始化] 已创建默认管理员 admin，初始口令：{Pwd}", initPwd);
        }
    }
}

// Run blocks until the host shuts down; the 0 after it is the exit code for a normal stop.
app.Run();
return 0;

// ===================== 授权有效期路由白名单 =====================

// 授权 EXPIRED（未激活）状态下允许访问的接口路径。
static bool IsWhitelisted(string path) =>
    path.StartsWith("/api/auth/",    StringComparison.OrdinalIgnoreCase)
 || path.Equals     ("/api/ping",     StringComparison.OrdinalIgnoreCase)
 || path.StartsWith("/api/license/", StringComparison.OrdinalIgnoreCase);

// 授权 READONLY（已到期）状态下仍允许写操作的接口前缀：auth（登录等）与 license（导入新许可证）；
// 其余写操作统一拦截。
static bool IsReadonlyAllowed(string path) =>
    path.StartsWith("/api/auth/",    StringComparison.OrdinalIgnoreCase)
 || path.StartsWith("/api/license/", StringComparison.OrdinalIgnoreCase);
