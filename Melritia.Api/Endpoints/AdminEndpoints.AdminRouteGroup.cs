using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Melritia.Api.Auth;
using Melritia.Api.Licensing;
using Melritia.Domain.Entities;
using Melritia.Infrastructure;

namespace Melritia.Api.Endpoints;

/// <summary>
/// Mga administrative endpoints sa ilalim ng <c>/admin/*</c>: audit log viewer
/// at data package export.
/// </summary>
public static partial class AdminEndpoints
{
    internal sealed record PkgDto(
        long Id, string Kind, string? Profile, string Privacy, string? Period,
        string? SchemaFilter, int RowCount, int TableCount, long Bytes, string? Sha256,
        string? Source, string? StoragePath, string? Status, string? Error,
        string RequestedBy, DateTime At, DateTime? CompletedAt,
        string FileName, string Url, string? LongUrl);

    private static PkgDto ToDto(DataPackage p, string publicBase)
    {
        var dateTag   = p.At.ToString("yyyyMMdd");
        var urlTok    = CryptoUtil.PackageUrlToken(p.Id);
        var profileTok= string.IsNullOrEmpty(p.Profile) ? "raw" : p.Profile;
        // Id 42 with no profile and privacy "Full" gives "000042-raw-full-<yyyyMMdd>.zip"; Ids
        // over six digits print in full.
        var fileName  = $"{p.Id:000000}-{profileTok}-{p.Privacy.ToLowerInvariant()}-{dateTag}.zip";
        var shortUrl  = $"{publicBase}/dp/{p.Id}/{urlTok}/{fileName}";
        // The long form exists only when a profile is set and appends the profile unescaped after
        // the file name.
        var longUrl   = string.IsNullOrEmpty(p.Profile) ? null
            : $"{publicBase}/dp/{p.Id}/{urlTok}/{fileName}/{p.Profile}/";
        return new(p.Id, p.Kind, p.Profile, p.Privacy, p.Period, p.SchemaFilter,
            p.RowCount, p.TableCount, p.Bytes, p.Sha256, p.Source, p.StoragePath,
            p.Status, p.Error, p.RequestedBy, p.At, p.CompletedAt,
            FileName: fileName, Url: shortUrl, LongUrl: longUrl);
    }

    /// <summary>
    /// Maglagay ng pinagsamang admin route group: lahat sa ilalim ng
    /// <c>/admin/*</c> na pinoprotektahan ng <see cref="Roles.Admin"/>.
    /// </summary>
    public static void MapAdminEndpoints(this IEndpointRouteBuilder app)
    {
        // The Admin role requirement also covers the export routes mapped onto this group.
        var g = app.MapGroup("/admin")
                   .WithTags("Admin")
                   .RequireAuthorization(b => b.RequireRole(Roles.Admin));

        // ============================================================
        //  AUDIT LOG — paginated read na may filters (q, action, date range).
        // ============================================================
        g.MapGet("/audit-logs", async (
            MelritiaDbContext db,
            int? page, int? pageSize,
            string? q, string? action, string? from, string? to) =>
        {
            // Page 0 or a negative page becomes 1; there is no upper cap, so a page past the end
            // returns an empty list.
            page = Math.Max(1, page ?? 1);
            // Missing size defaults to 50; e.g. 5 becomes 10 and 1000 becomes 200.
            var size = Math.Clamp(pageSize ?? 50, 10, 200);

            // Count and page share one filtered query, so total always matches the rows being
            // paged.
            var query = BuildAuditQuery(db, q, action, from, to);
            var total = await query.CountAsync();

            // Id breaks ties between equal timestamps so paging stays stable and rows do not
            // repeat or vanish across pages.
            var rows  = await query
                .OrderByDescending(x => x.At)
                .ThenByDescending(x => x.Id)
                .Skip((page.Value - 1) * size)
                .Take(size)
                .Select(x => new
                {
                    Id     = x.Id,
                    at       = x.At.ToString(TimeFmt),
                    user     = x.UserName,
                    Role     = x.Role,
                    Action   = x.Action,
                    Target   = x.Target,
                    Detail   = x.Detail,
                    Ip       = x.Ip,
                    Device   = x.Device,
                    Success  = x.Success,
                })
                .ToListAsync();

            // For example, 101 rows at size 50 gives 3 pages; 0 rows gives 0 pages.
            return Results.Ok(new { ok = true, total, page, pageSize = size,
                pages = (int)Math.Ceiling(total / (double)size), items = rows });
        });

        // ============================================================
        //  EXPORT (included sa same /admin/* group — sa ilalim ng Admin role)
        // ============================================================
        MapExportEndpoints(g);
    }

    /// <summary>
    /// I-build ang IQueryable ng <see cref="AuditLog"/> na may applied filters —
    /// shared sa count + page queries para walang duplication.
    /// </summary>
    /// <param name="db">DbContext na hosting ang audit logs table.</param>
    /// <param name="q">Free-text search (substring match sa user/action/target/detail).</param>
    /// <param name="action">Exact action filter (e.g., "login", "create", "delete", "export").</param>
    /// <param name="from">ISO date — lower bound (inclusive).</param>
    /// <param name="to">ISO date — upper bound (inclusive).</param>
    private static IQueryable<AuditLog> BuildAuditQuery(MelritiaDbContext db, string? q,
                                                        string? action, string? from, string? to)
    {
        var query = db.AuditLogs.AsQueryable();
        if (!string.IsNullOrWhiteSpace(q))
        {
            // Both sides are lowercased so the match ignores case; null Target and Detail are
            // guarded before lowering.
            var term = q.Trim().ToLower();
            query = query.Where(x =>
                x.UserName.ToLower().Contains(term) ||
                x.Action .ToLower().Contains(term) ||
                (x.Target != null && x.Target.ToLower().Contains(term)) ||
                (x.Detail != null && x.Detail.ToLower().Contains(term)));
        }
        // Exact equality, so "Login" and "login" match only as the database collation allows.
        if (!string.IsNullOrWhiteSpace(action)) query = query.Where(x => x.Action == action);
        // An unparseable "from" is ignored silently, and the request returns unfiltered by start
        // date.
        if (!string.IsNullOrWhiteSpace(from) && DateTime.TryParse(from, out var dFrom))
            query = query.Where(x => x.At >= dFrom);
        // The upper bound is exclusive and one day past the parsed date, so a date-only "to" keeps
        // every entry of that whole day; an unparseable value drops the filter instead of failing.
        if (!string.IsNullOrWhiteSpace(to) && DateTime.TryParse(to, out var dTo))
            query = query.Where(x => x.At < dTo.AddDays(1));
        return query;
    }
}
