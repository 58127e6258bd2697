/*
 * Opens an exported SQLite package read-only and fills a VerifyReport in stages: required tables,
 * required config keys, row counts, then cross-checks between config and data. Verify owns the
 * connection and passes it to Count for each table count, so a missing or unreadable table yields
 * -1 instead of aborting the run. Other exceptions inside the checks end the run with Fatal set.
 * Ok becomes true only when the last stage finishes with no missing tables, no missing config and
 * no errors, and VerifyReport.Human turns the result into text.
 */
using Microsoft.Data.Sqlite;

namespace Melritia.Infrastructure;

/// <summary>
/// 人事数据包核验：导出后做一次结构与完整性自检，
/// 把缺表、缺配置、数据不一致等问题在导出当下暴露出来。
/// </summary>
public static class PackageVerifier
{
    /// <summary>包有效所必需的表。</summary>
    static readonly string[] RequiredTables =
        { "pkg_config", "depts", "pad_bound", "cadres", "resumes", "families",
          "notes", "materials", "appointdocs", "dicts" };

    /// <summary>包有效所必需的配置键。</summary>
    static readonly string[] RequiredConfig =
        { "pkgNo", "meetingName", "secret", "expireAt", "clearPolicy",
          "watermark", "fontLevel", "matOrder", "padBound", "cadreCount" };

    /// <summary>
    /// Errors from opening or querying the package are caught and reported through Fatal, and an
    /// early return before the final stage leaves Ok at its default false.
    /// </summary>
    public static VerifyReport Verify(string path)
    {
        var rep = new VerifyReport { Path = path };
        if (!File.Exists(path)) { rep.Fatal = "文件不存在"; return rep; }
        rep.Bytes = new FileInfo(path).Length;

        try
        {
            // Pooling is off so the file handle is released when the connection is disposed, and
            // ReadOnly keeps verification from altering the package.
            var csb = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            using var conn = new SqliteConnection(csb.ConnectionString);
            conn.Open();

            // 1. 表结构齐不齐
            var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "select name from sqlite_master where type='table'";
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) tables.Add(rd.GetString(0));
            }
            foreach (var t in RequiredTables)
                if (!tables.Contains(t)) rep.MissingTables.Add(t);

            // 2. 配置项齐不齐
            var cfg = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Without pkg_config, cfg stays empty and every RequiredConfig key is then reported
            // missing.
            if (tables.Contains("pkg_config"))
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "select k, v from pkg_config";
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read()) cfg[rd.GetString(0)] = rd.IsDBNull(1) ? "" : rd.GetString(1);
                }
            // A key that is present but blank or whitespace counts as missing, and duplicate keys
            // in the table keep the last row read.
            foreach (var k in RequiredConfig)
                if (!cfg.ContainsKey(k) || string.IsNullOrWhiteSpace(cfg[k])) rep.MissingConfig.Add(k);

            rep.PkgNo = cfg.GetValueOrDefault("pkgNo", "");
            rep.MeetingName = cfg.GetValueOrDefault("meetingName", "");
            rep.ExpireAt = cfg.GetValueOrDefault("expireAt", "");
            rep.Watermark = cfg.GetValueOrDefault("watermark", "");
            rep.MatOrder = cfg.GetValueOrDefault("matOrder", "");

            // 3. 业务数据计数
            rep.Cadres = Count(conn, "cadres");
            // Each count is -1 when its table is absent, because Count swallows the query error.
            rep.Resumes = Count(conn, "resumes");
            rep.Families = Count(conn, "families");
            rep.Notes = Count(conn, "notes");
            rep.Materials = Count(conn, "materials");

            // PDF 正文：files 表有就记一笔，体积 sum(size) 列入报告，连同 docfiles / doclines
            if (tables.Contains("files"))
            {
                // Each sum runs in its own try, so a files or docfiles table without a size column
                // leaves those fields at 0 without stopping the rest.
                try
                {
                    using var cm = conn.CreateCommand();
                    cm.CommandText = "select count(*), ifnull(sum(size),0) from files";
                    using var rd = cm.ExecuteReader();
                    if (rd.Read()) { rep.PdfFiles = rd.GetInt32(0); rep.PdfBytes = rd.GetInt64(1); }
                }
                catch { }
                try
                {
                    using var cm = conn.CreateCommand();
                    cm.CommandText = "select count(*), ifnull(sum(size),0) from docfiles";
                    using var rd = cm.ExecuteReader();
                    if (rd.Read()) { rep.DocFiles = rd.GetInt32(0); rep.DocBytes = rd.GetInt64(1); }
                }
                catch { }
                // DocLines is counted only inside this branch, so without a files table it stays 0
                // even if doclines exists.
                rep.DocLines = Count(conn, "doclines");
            }
            rep.Docs = Count(conn, "appointdocs");
            rep.PadBound = Count(conn, "pad_bound");

            // 4. 互相一致性（缺 cadres / resumes 表时无从比对，报告到缺表为止）
            if (rep.MissingTables.Contains("cadres") || rep.MissingTables.Contains("resumes")) return rep;
            // A missing or non-numeric cadreCount skips this comparison, and the missing key is
            // already reported in MissingConfig.
            if (int.TryParse(cfg.GetValueOrDefault("cadreCount"), out var declared) && declared != rep.Cadres)
                rep.Errors.Add($"配置 cadreCount={declared} 与实际 {rep.Cadres} 不一致");

            // The sorted sortNo values must run 1, 2, 3 and so on exactly. For [1,2,4] the loop
            // fails at i=2, reports position 3 holding 4, and stops at that first gap.
            var orders = new List<int>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "select sortNo from cadres order by sortNo";
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) orders.Add(rd.GetInt32(0));
            }
            for (int i = 0; i < orders.Count; i++)
                if (orders[i] != i + 1) { rep.Errors.Add($"上会顺序不连续：第 {i + 1} 位是 {orders[i]}"); break; }

            var bad = new List<string>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "select name from cadres";
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    // Null names become empty strings, which fail the pattern and appear as blank
                    // entries in the list.
                    var n = rd.IsDBNull(0) ? "" : rd.GetString(0);
                    // 中文 2-8 字（含少数民族点号），其余视为乱码
                    if (!System.Text.RegularExpressions.Regex.IsMatch(n, @"^[\u4e00-\u9fa5·]{2,8}$")) bad.Add(n);
                }
            }
            if (bad.Count > 0) rep.Errors.Add("姓名异常（疑似乱码）：" + string.Join(",", bad));

            using (var cmd = conn.CreateCommand())
            {
                // Counts cadres that have no resume row whose cadreId matches their id.
                cmd.CommandText = @"select count(*) from cadres cd
                                  where not exists(select 1 from resumes r where r.cadreId = cd.id)";
                var orphan = Convert.ToInt32(cmd.ExecuteScalar());
                if (orphan > 0) rep.Errors.Add($"{orphan} 名干部没有简历记录");
            }

            // This runs only when matOrder is non-empty, since a blank value was already flagged
            // as missing config. The test is a substring match on the raw text, so any value
            // containing both t30 and exam passes.
            if (!string.IsNullOrEmpty(rep.MatOrder))
            {
                foreach (var k in new[] { "t30", "exam" })
                    if (!rep.MatOrder.Contains(k)) rep.Errors.Add($"下发清单缺少必需材料类型：{k}");
            }

            // This is the only place Ok becomes true, so reports that returned early or hit the
            // catch stay failing.
            rep.Ok = rep.MissingTables.Count == 0 && rep.MissingConfig.Count == 0 && rep.Errors.Count == 0;
        }
        catch (Exception ex)
        {
            rep.Fatal = ex.GetType().Name + ": " + ex.Message;
            rep.Ok = false;
        }
        return rep;
    }

    /// <summary>
    /// Returns -1 instead of throwing when the table is missing or the query fails, so one absent
    /// table does not abort Verify.
    /// </summary>
    static int Count(SqliteConnection conn, string table)
    {
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "select count(*) from " + table;
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
        catch { return -1; }
    }
}

/// <summary>
/// Filled by PackageVerifier.Verify, where a count of -1 means that table could not be counted.
/// </summary>
public class VerifyReport
{
    public string Path { get; set; } = "";
    public long Bytes { get; set; }
    public bool Ok { get; set; }
    public string? Fatal { get; set; }

    public string PkgNo { get; set; } = "";
    public string MeetingName { get; set; } = "";
    public string ExpireAt { get; set; } = "";
    public string Watermark { get; set; } = "";
    public string MatOrder { get; set; } = "";

    public int Cadres { get; set; }
    public int PdfFiles { get; set; }
    public int DocFiles { get; set; }
    public long DocBytes { get; set; }
    public int DocLines { get; set; }
    public long PdfBytes { get; set; }
    public int Resumes { get; set; }
    public int Families { get; set; }
    public int Notes { get; set; }
    public int Materials { get; set; }
    public int Docs { get; set; }
    public int PadBound { get; set; }

    public List<string> MissingTables { get; } = new();
    public List<string> MissingConfig { get; } = new();
    public List<string> Errors { get; } = new();

    /// <summary>
    /// When Fatal is set, only the status, file line and fatal message are printed, since the other
    /// fields may never have been filled.
    /// </summary>
    public string Human()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(Ok ? "✔ 数据包校验通过" : "✘ 数据包校验未通过");
        sb.AppendLine($"  文件     {Path}  ({Bytes / 1024.0:F1} KB)");
        if (Fatal != null) { sb.AppendLine("  致命     " + Fatal); return sb.ToString(); }
        sb.AppendLine($"  包号     {PkgNo}");
        sb.AppendLine($"  会议     {MeetingName}");
        sb.AppendLine($"  有效期至 {ExpireAt}");
        sb.AppendLine($"  水印     {Watermark}");
        sb.AppendLine($"  下发清单 {MatOrder}");
        sb.AppendLine($"  干部 {Cadres} / 简历 {Resumes} / 家庭 {Families} / 批注 {Notes} / 材料 {Materials} / 任免文件 {Docs} / 绑定设备 {PadBound}");
        if (MissingTables.Count > 0) sb.AppendLine("  缺表     " + string.Join(",", MissingTables));
        if (MissingConfig.Count > 0) sb.AppendLine("  缺配置   " + string.Join(",", MissingConfig));
        foreach (var e in Errors) sb.AppendLine("  问题     " + e);
        return sb.ToString();
    }
}
