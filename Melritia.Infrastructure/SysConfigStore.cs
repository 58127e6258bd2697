/*
 * Reads and writes single key/value rows of the MySQL sysconfigs table and opens a new connection
 * on each call. Get and Set catch every exception and return null or false, so a failure looks the
 * same as a missing value or a write that did nothing. GetOrCreate chains Get, a caller-supplied
 * factory, a fill-only Set and a second Get, so it returns whatever the table holds at the end.
 * NewSecret produces a random string that can serve as that factory.
 */
using MySqlConnector;

namespace Melritia.Infrastructure;

/// <summary>
/// sysconfigs 表的键值读写。
/// </summary>
public static class SysConfigStore
{
    /// <summary>读取一个配置项；不存在返回 null</summary>
    public static string? Get(string connStr, string key)
    {
        try
        {
            using var conn = new MySqlConnection(connStr);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "select ConfigValue from sysconfigs where ConfigKey=@k limit 1";
            cmd.Parameters.AddWithValue("@k", key);
            var v = cmd.ExecuteScalar();
            // Both a missing row (null) and SQL NULL (DBNull) map to null; other values go through
            // Convert.ToString.
            return v == null || v is DBNull ? null : Convert.ToString(v);
        }
        catch { return null; }
    }

    /// <summary>写入（覆盖）一个配置项；keepExisting 时只填补缺失或空白的值，已有的值不动</summary>
    public static bool Set(string connStr, string key, string value, string remark, string? by = null, bool keepExisting = false)
    {
        try
        {
            using var conn = new MySqlConnection(connStr);
            conn.Open();
            using var cmd = conn.CreateCommand();
            // A new row always gets IsSecret=1. For an existing key, keepExisting updates only
            // ConfigValue and only when that value is null or blank after trim, leaving Remark,
            // UpdatedAt and UpdatedBy as they were. Otherwise all four columns are overwritten.
            cmd.CommandText = @"
                insert into sysconfigs(ConfigKey,ConfigValue,Remark,IsSecret,UpdatedAt,UpdatedBy)
                values(@k,@v,@r,1,@t,@by)
                on duplicate key update " + (keepExisting
                ? "ConfigValue=if(trim(coalesce(ConfigValue,''))='', @v, ConfigValue)"
                : "ConfigValue=@v, Remark=@r, UpdatedAt=@t, UpdatedBy=@by");
            cmd.Parameters.AddWithValue("@k", key);
            cmd.Parameters.AddWithValue("@v", value);
            cmd.Parameters.AddWithValue("@r", remark);
            cmd.Parameters.AddWithValue("@t", DateTime.Now);
            // A null editor is stored as SQL NULL.
            cmd.Parameters.AddWithValue("@by", (object?)by ?? DBNull.Value);
            // Success means the server reported at least one affected row.
            return cmd.ExecuteNonQuery() > 0;
        }
        catch { return false; }
    }

    /// <summary>读取，不存在则用工厂生成并写入</summary>
    public static string? GetOrCreate(string connStr, string key, Func<string> factory, string remark)
    {
        var v = Get(connStr, key);
        // A whitespace-only value counts as missing, the same test the fill-only Set applies.
        if (!string.IsNullOrWhiteSpace(v)) return v;
        var created = factory();
        // The write keeps a value that is already stored (one a read error hid, or one another
        // process wrote meanwhile), and what is stored then is returned; if nothing is stored,
        // null is returned.
        Set(connStr, key, created, remark, keepExisting: true);
        v = Get(connStr, key);
        return string.IsNullOrWhiteSpace(v) ? null : v;
    }

    /// <summary>生成一串 384 位高熵密钥</summary>
    public static string NewSecret() =>
        Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(48));
}
