/*
 * Gives design-time EF Core tools a context built from DbConfig's connection string and pinned
 * server version, so a set MELRITIA_MYSQL also redirects migrations.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Melritia.Infrastructure;

/// <summary>
/// 设计时供 dotnet-ef 定位 DbContext。
/// </summary>
public class MelritiaDbContextFactory : IDesignTimeDbContextFactory<MelritiaDbContext>
{
    public MelritiaDbContext CreateDbContext(string[] args)
        => new(new DbContextOptionsBuilder<MelritiaDbContext>()
            .UseMySql(DbConfig.MySql, DbConfig.ServerVersion)
            .Options);
}
