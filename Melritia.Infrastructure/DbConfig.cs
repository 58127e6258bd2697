using Microsoft.EntityFrameworkCore;

namespace Melritia.Infrastructure;

/// <summary>MySQL 连接配置（环境变量 MELRITIA_MYSQL 可覆盖）。</summary>
public static class DbConfig
{
    /// <summary>
    /// The pool keeps 2 to 40 connections. Idle ones close after 60 s, and any connection is
    /// recycled after 300 s.
    /// </summary>
    public const string DefaultMySql = "server=127.0.0.1;port=3307;database=melritia;user=melritia;password='';CharSet=utf8mb4;SslMode=None;AllowPublicKeyRetrieval=true;ConnectionTimeout=10;DefaultCommandTimeout=30;MinimumPoolSize=2;MaximumPoolSize=40;ConnectionIdleTimeout=60;ConnectionLifeTime=300";

    /// <summary>
    /// A set MELRITIA_MYSQL replaces the whole default string. Fields are not merged, so the variable
    /// must carry every setting it needs.
    /// </summary>
    public static string MySql => Environment.GetEnvironmentVariable("MELRITIA_MYSQL") ?? DefaultMySql;

    // 固定到 MySQL 5.7.25，运行时与迁移时使用同一服务器版本。
    public static MySqlServerVersion ServerVersion => new(new Version(5, 7, 25));
}
