/*
 * Builds a per-meeting SQLite package file for tablet clients and can wrap the result in an
 * encrypted container. ExportAsync reads the meeting, its cadres and their related rows,
 * materials, appointment documents, dictionaries, the latest data package and a global PAD setting
 * through the EF context. It then writes all of them into a fresh SQLite file inside one
 * transaction, turning materials and documents into PDFs from a cache under PhotoRoot.
 * ExportEncryptedAsync runs ExportAsync into a temporary plain file, encodes those bytes with the
 * master key from MasterKey, and overwrites and deletes the plain file afterwards. PhotoRoot and
 * MatOrderOverride must be set before an export call to take effect.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Melritia.Domain.Entities;

namespace Melritia.Infrastructure;

/// <summary>
/// 按会议把干部信息打成 .db3 SQLite 数据包，客户端按 SQL 表读取。
/// </summary>
public class PackageExporter
{
    /// <summary>
    /// The EF context supplies the source rows and the connection string used to find the stored
    /// master key.
    /// </summary>
    private readonly MelritiaDbContext _db;
    public PackageExporter(MelritiaDbContext db) => _db = db;

    /// <summary>SM4 数据包主密钥（base64，32 字节原始）。存于 sys_config.PackageSm4Key，首次取用时生成后固定。</summary>
    public byte[] MasterKey()
    {
        // When the context has no connection string, the default MySQL configuration is used, so
        // the key is read from or created in that database instead.
        string b64 = SysConfigStore.GetOrCreate(
            _db.Database.GetConnectionString() ?? DbConfig.DefaultMySql,
            "PackageSm4Key", PackageCrypto.NewMasterKeyBase64,
            "数据包 SM4 主密钥（勿外泄；轮换需同时更新 APK）");
        if (string.IsNullOrWhiteSpace(b64)) throw new InvalidOperationException("取不到数据包主密钥：数据库不可用");  // 取不到绝不静默用强度为 0 的密钥
        // Text that is not valid base64 makes this call throw, so a damaged stored value stops the
        // export rather than yielding a key.
        var key = Convert.FromBase64String(b64);
        // A decoded key of any other length is rejected, so callers only ever receive exactly
        // MasterKeySize bytes.
        if (key.Length != PackageCrypto.MasterKeySize)
            throw new InvalidOperationException($"主密钥长度异常：{key.Length} 字节（应为 {PackageCrypto.MasterKeySize}）");
        return key;
    }

    /// <summary>照片根目录（uploads/photos，全路径）。为 null 则不嵌照片。</summary>
    public string? PhotoRoot { get; set; }

    /// <summary>客户端多份文件材料下拉顺序覆盖。为 null/空则沿用全局配置/包快照/默认。</summary>
    public List<string>? MatOrderOverride { get; set; }

    /// <summary>把个人头像（存为服务器路径 photos/&lt;id&gt;.png）读成 data:URI（base64 嵌入 cadres.photo）。过大则略过。</summary>
    private string? PhotoDataUri(string? photoPath)
    {
        // Either a missing root or a missing stored path means no photo is embedded, and the cadre
        // row then gets hasPhoto 0.
        if (string.IsNullOrWhiteSpace(PhotoRoot) || string.IsNullOrWhiteSpace(photoPath)) return null;
        try
        {
            // The stored path uses forward slashes, so it is converted to the local separator
            // before being joined under PhotoRoot.
            var p = Path.Combine(PhotoRoot, photoPath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(p)) return null;
            var bytes = File.ReadAllBytes(p);
            // The limit is 4 × 1024 × 1024 = 4,194,304 bytes; a 5 MB image, or an empty file,
            // yields null and the cadre is exported without a photo.
            if (bytes.Length == 0 || bytes.Length > 4 * 1024 * 1024) return null;   // 单张过大略过
            // 按文件头魔数判真实类型，不按文件名后缀猜。
            var mime = bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 0x50 ? "image/png"        // 89 50 = PNG
                     : bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8                  ? "image/jpeg"          // FF D8
                     : "image/png";
            // Bytes that start with neither header are still labelled image/png. Any I/O failure
            // falls into the catch and also yields null.
            return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
        }
        catch { return null; }
    }

    /// <summary>导出并整包 SM4 加密（内为 db3 明文）。</summary>
    public async Task<ExportResult> ExportEncryptedAsync(int meetingId, string outPath, string? generatedBy = null)
    {
        // The plain database sits next to the output file, so it is written to the same directory
        // that ExportAsync creates.
        var tmp = outPath + ".plain.tmp";
        try
        {
            // The counts and package number come from the plain export. Only the path, size and
            // encryption flag are replaced below.
            var r = await ExportAsync(meetingId, tmp, generatedBy);   // 明文 db3（与 .db3 导出同路径）
            var plain = await File.ReadAllBytesAsync(tmp);
            // MasterKey is called after the plain file exists, so a missing or malformed key still
            // throws inside the try and the finally block removes the plain file.
            var pkg = PackageCrypto.Encode(plain, MasterKey(), 0);
            await File.WriteAllBytesAsync(outPath, pkg);
            // Bytes reports the encrypted package length, not the length of the plain database.
            r.Path = outPath; r.Bytes = pkg.Length; r.Encrypted = true;
            return r;
        }
        finally { WipeAndDelete(tmp); }   // 明文 db3 用完即抹（防残留明文）
    }

    /// <summary>覆写后删除（防明文 db3 残留）。</summary>
    private static void WipeAndDelete(string path)
    {
        // Every failure is swallowed, so a locked or already removed file never hides the result
        // or the exception of the export.
        try
        {
            if (!File.Exists(path)) return;
            // The file length decides how many bytes are overwritten, so the whole original
            // content is replaced before deletion.
            var len = new FileInfo(path).Length;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                // A zero-filled buffer of at most 64 KiB is reused. For a 150,000-byte file the
                // loop writes 65,536, then 65,536, then 18,928 bytes. An empty file gets a
                // zero-length buffer, the loop is skipped, and the file is simply deleted.
                var buf = new byte[Math.Min(len, 64 * 1024)];
                long left = len;
                while (left > 0) { int w = (int)Math.Min(left, buf.Length); fs.Write(buf, 0, w); left -= w; }
                // Flush(true) asks the OS to push the zeros to the disk before the file is
                // deleted.
                fs.Flush(true);
            }
            File.Delete(path);
        }
        catch { /* best-effort，失败不影响主流程 */ }
    }

    /// <summary>
    /// Returns the first argument that is not null or whitespace, or "" when none is. With a blank
    /// config value, a package value of "manual" and a default of "expire", the result is "manual".
    /// </summary>
    private static string FirstNonEmpty(params string?[] vals) =>
        vals.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

    /// <summary>
    /// Writes a plain SQLite package for one meeting to outPath, replacing any file already there.
    /// It throws if the meeting does not exist. Per-file PDF and document failures are skipped, and
    /// the returned counts describe the rows that were read.
    /// </summary>
    public async Task<ExportResult> ExportAsync(int meetingId, string outPath, string? generatedBy = null)
    {
        var meeting = await _db.Meetings.FirstOrDefaultAsync(x => x.Id == meetingId)
                      ?? throw new InvalidOperationException($"会议不存在: {meetingId}");
        var deptsAll = await _db.Depts.OrderBy(x => x.Sort).ToListAsync();
        // Both maps are keyed by department Id and cover disabled departments too, so cadres and
        // documents of a disabled department still get a code and name.
        var deptCodeMap = deptsAll.ToDictionary(x => x.Id, x => x.Code);
        var deptNameMap = deptsAll.ToDictionary(x => x.Id, x => x.Name);   // 部门全名
        // A missing or unparsable pad.settings row leaves cfg null, and the settings then come
        // from the package row or from fixed defaults.
        PadGlobalCfg? cfg = null;
        try
        {
            var cfgRow = await _db.SysConfigs.FirstOrDefaultAsync(x => x.ConfigKey == "pad.settings");
            if (cfgRow?.ConfigValue != null) cfg = JsonSerializer.Deserialize<PadGlobalCfg>(cfgRow.ConfigValue, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch { cfg = null; }
        // The newest package of the meeting that is not destroyed is preferred. If every package
        // is destroyed, the newest one is used anyway. If there is no package at all, pkg is null
        // and every package-derived value falls back.
        var pkg = await _db.DataPackages.Where(x => x.MeetingId == meetingId && x.Status != "destroyed").OrderByDescending(x => x.Id).FirstOrDefaultAsync()
                  ?? await _db.DataPackages.Where(x => x.MeetingId == meetingId).OrderByDescending(x => x.Id).FirstOrDefaultAsync();

        // The meeting's cadre links are sorted by SortNo, and that order drives the insertion
        // order of the cadres table.
        var mcs = await _db.MeetingCadres.Where(x => x.MeetingId == meetingId).OrderBy(x => x.SortNo).ToListAsync();
        var cadreIds = mcs.Select(x => x.CadreId).ToList();

        var cadres = await _db.Cadres.Where(x => cadreIds.Contains(x.Id)).ToListAsync();
        var resumes = await _db.CadreResumes.Where(x => cadreIds.Contains(x.CadreId)).ToListAsync();
        var families = await _db.CadreFamilies.Where(x => cadreIds.Contains(x.CadreId)).ToListAsync();
        // Notes with no meeting apply to every meeting and are included along with the notes tied
        // to this meeting.
        var notes = await _db.CadreNotes.Where(x => cadreIds.Contains(x.CadreId) && (x.MeetingId == null || x.MeetingId == meetingId)).ToListAsync();
        var mats = await _db.Materials.Where(x => x.MeetingId == meetingId).ToListAsync();
        var docs = await _db.AppointDocs.Where(x => x.MeetingId == meetingId && x.IsDeleted == 0).ToListAsync();
        var dicts = await _db.DictItems.Where(x => x.Enabled == 1).OrderBy(x => x.Sort).ToListAsync();

        // Without a package there are no device bindings, so the query is skipped and an empty
        // list is used.
        var boundPadNos = pkg == null ? new List<string>() : await _db.PackageDevices
            .Join(_db.PadDevices, pd => pd.PadId, d => d.Id, (pd, d) => new { pd, d })
            .Where(x => x.pd.PackageId == pkg.Id)
            .Select(x => x.d.PadNo)
            .ToListAsync();
        // Material types enabled on the package, in their Sort order, form the package's own
        // dropdown order.
        var defaultOrder = pkg == null ? new List<string>() : await _db.PackageItems
            .Where(x => x.PackageId == pkg.Id && x.Enabled == 1)
            .OrderBy(x => x.Sort)
            .Select(x => x.MaterialType)
            .ToListAsync();
        // 下拉顺序：显式覆盖 > PAD 全局配置 > 包快照 > 默认
        List<string> matOrder;
        // An override applies only when it has at least one entry. An empty list falls through to
        // the next source, just like null does.
        if (MatOrderOverride != null && MatOrderOverride.Count > 0) matOrder = MatOrderOverride;
        else if (cfg?.matOrder != null && cfg.matOrder.Count > 0) matOrder = cfg.matOrder;
        else if (defaultOrder.Count > 0) matOrder = defaultOrder;
        else matOrder = new List<string> { "t30", "exam", "report", "note" };

        // The parent directory of the full path is created first, so a relative outPath into a
        // missing folder still works.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
        if (File.Exists(outPath)) File.Delete(outPath);   // 重复导出覆盖

        var sb = new SqliteConnectionStringBuilder { DataSource = outPath, Pooling = false };   // 不入池：池里的连接会留在已删的旧文件上
        await using var conn = new SqliteConnection(sb.ConnectionString);
        await conn.OpenAsync();
        // All table creation and inserts run in this single transaction, which is committed only
        // after the last insert.
        await using var tx = await conn.BeginTransactionAsync();

        // ===== 建表 =====
        await Exec(conn, """
            create table pkg_config(k text primary key, v text);
            create table depts(id integer primary key, code text, name text, sortNo integer, enabled integer);
            create table pad_bound(no text primary key);
            create table cadres(
              id integer primary key, deptCode text, deptName text, sortNo integer, issueNo text,
              name text, sex text, birth text, nation text, nativePlace text, birthPlace text,
              partyDate text, workDate text, health text, techPost text, expertise text,
              eduFullSchool text, eduFullMajor text, eduFullLevel text, eduFullDegree text,
              eduInSchool text, eduInMajor text, eduInLevel text, eduInDegree text,
              currentPost text, proposedPost text, dismissPost text,
              rewards text, exams text, appointReason text, kw text, perf text, care text, suggest text,
              result text, vote text, hasPhoto integer, photo text);
            create table resumes(id integer primary key, cadreId integer, sortNo integer, period text, content text);
            create table families(id integer primary key, cadreId integer, sortNo integer, relation text, name text, age text, political text, workUnit text);
            create table notes(id integer primary key, cadreId integer, fieldName text, content text, source text, author text, createdAt text);
            create table materials(id integer primary key, cadreId integer, type text, title text, fileName text,
              pages integer, version text, status text, uploadedBy text, uploadedAt text, seq integer);
            create table appointdocs(id integer primary key, deptCode text, docNo text, title text, persons integer,
              pages integer, version text, status text);
            create table doc_cadres(docId integer, cadreId integer, sort integer);
            /* 任免文件原件：上传的 Word 在出包时转 PDF 存这里，PAD 直接显示原件 */
            create table docfiles(docId integer primary key, fileName text, pages integer, size integer, data blob);
            /* 任免文件正文：按段落存文字，PAD 端渲染成原文版式并支持点人名跳审批表 */
            create table doclines(docId integer, seq integer, content text);
            create table dicts(type text, code text, label text);
            /* PAD 只能显示 PDF：Word 在出包时转 PDF 后存在这里（matId 与 materials.id 一一对应） */
            create table files(matId integer primary key, cadreId integer, type text, fileName text, mime text, size integer, data blob);
            create index ix_cadres_sort on cadres(sortNo);
            create index ix_resumes_cadre on resumes(cadreId, sortNo);
            create index ix_families_cadre on families(cadreId, sortNo);
            create index ix_notes_cadre on notes(cadreId);
            create index ix_materials_cadre on materials(cadreId, type);
            """);

        // ===== pkg_config =====
        var cfgMap = new Dictionary<string, string?>
        {
            ["formatVersion"] = "1",
            ["pkgNo"] = pkg?.PkgNo ?? ("PK" + DateTime.Now.ToString("yyyyMMdd-HHmm")),
            ["meetingId"] = meeting.Id.ToString(),
            ["meetingType"] = meeting.Type,
            ["sessionNo"] = meeting.SessionNo?.ToString(),
            ["meetingName"] = meeting.Name,
            ["heldAt"] = meeting.HeldAt?.ToString("yyyy-MM-dd HH:mm"),
            ["place"] = meeting.Place,
            ["host"] = meeting.Host,
            ["secret"] = meeting.Secret,
            ["secretStars"] = meeting.SecretStars,
            ["pwdLevel"] = meeting.PwdLevel,
            ["expireAt"] = (pkg?.ExpireAt != null && pkg.ExpireAt > DateTime.Now ? pkg.ExpireAt.Value
                           : (meeting.HeldAt ?? DateTime.Now).AddDays(7) > DateTime.Now ? (meeting.HeldAt ?? DateTime.Now).AddDays(7)
                           : DateTime.Now.AddDays(7)).ToString("yyyy-MM-dd HH:mm"),
            ["clearPolicy"] = FirstNonEmpty(cfg?.clearPolicy, pkg?.ClearPolicy, "expire"),
            ["watermark"] = FirstNonEmpty(cfg?.watermark, pkg?.Watermark),
            ["fontLevel"] = FirstNonEmpty(cfg?.fontLevel, pkg?.FontLevel, "big"),
            ["allowFontChange"] = (cfg?.allowFontChange ?? pkg?.AllowFontChange ?? 1).ToString(),
            ["switches"] = cfg != null ? cfg.SwitchesJson() : (pkg?.SwitchesJson ?? "{}"),
            ["matOrder"] = JsonSerializer.Serialize(matOrder),
            ["padBound"] = JsonSerializer.Serialize(boundPadNos),
            ["needPwd"] = pkg?.Encrypt == "sm4_pwd" ? "1" : "0",
            ["pwdHash"] = pkg?.PwdHash,
            ["generatedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            ["generatedBy"] = generatedBy ?? "system",
            ["cadreCount"] = cadres.Count.ToString(),
            ["deptCount"] = (meeting.Type == "buwu" ? deptsAll.Count(d => d.Enabled == 1) : 0).ToString(),
        };
        // Each cfgMap entry becomes one key/value row, and null values are stored as SQL NULL.
        // expireAt keeps a future package expiry; otherwise it uses the meeting time plus 7 days
        // if that is still ahead, otherwise now plus 7 days. A meeting 3 days ago gives 4 days
        // left; one 10 days ago gives now plus 7.
        foreach (var kv in cfgMap) await Exec(conn, "insert into pkg_config(k,v) values($k,$v)", ("$k", kv.Key), ("$v", (object?)kv.Value ?? DBNull.Value));

        // ===== depts =====
        foreach (var d in deptsAll.Where(x => x.Enabled == 1))
            await Exec(conn, "insert into depts(id,code,name,sortNo,enabled) values($a,$b,$c,$d,$e)",
                ("$a", d.Id), ("$b", d.Code), ("$c", d.Name), ("$d", d.Sort), ("$e", d.Enabled));

        // pad_bound
        foreach (var no in boundPadNos)
            await Exec(conn, "insert or ignore into pad_bound(no) values($a)", ("$a", no));

        // ===== cadres =====
        foreach (var mc in mcs)
        {
            // Links whose cadre row no longer exists are skipped, so the cadres table can hold
            // fewer rows than the meeting has links.
            var c = cadres.FirstOrDefault(x => x.Id == mc.CadreId);
            if (c == null) continue;
            // A cadre without a department, or with an Id missing from the map, gets NULL code and
            // name. Exec turns the null value into DBNull.
            var deptCode = c.DeptId != null && deptCodeMap.ContainsKey(c.DeptId.Value) ? deptCodeMap[c.DeptId.Value] : null;
            var deptName = c.DeptId != null && deptNameMap.ContainsKey(c.DeptId.Value) ? deptNameMap[c.DeptId.Value] : null;
            var photoUri = PhotoDataUri(c.PhotoPath);
            // Sort number, issue number, result and vote come from the meeting link, while
            // personal data comes from the cadre, so one cadre can carry different values in
            // different meetings.
            await Exec(conn, """
                insert into cadres(id,deptCode,deptName,sortNo,issueNo,name,sex,birth,nation,
                nativePlace,birthPlace,partyDate,workDate,health,techPost,expertise,
                eduFullSchool,eduFullMajor,eduFullLevel,eduFullDegree,eduInSchool,eduInMajor,eduInLevel,eduInDegree,
                currentPost,proposedPost,dismissPost,rewards,exams,appointReason,kw,perf,care,suggest,
                result,vote,hasPhoto,photo)
                values($id,$dc,$dn,$sn,$iss,$nm,$sex,$birth,$nat,$np,$bp,$pd,$wd,$h,$tp,$ex,
                       $efs,$efm,$efl,$efd,$eis,$eim,$eil,$eid,$cur,$prop,$dis,$rw,$exm,$ar,
                       $kw,$perf,$care,$sug,$res,$vote,$hp,$ph)
                """,
                ("$id", c.Id), ("$dc", deptCode!), ("$dn", deptName!), ("$sn", mc.SortNo), ("$iss", mc.IssueNo),
                ("$nm", c.Name), ("$sex", c.Sex), ("$birth", c.Birth), ("$nat", c.Nation),
                ("$np", c.NativePlace), ("$bp", c.BirthPlace), ("$pd", c.PartyDate), ("$wd", c.WorkDate), ("$h", c.Health),
                ("$tp", c.TechPost), ("$ex", c.Expertise),
                ("$efs", c.EduFullSchool), ("$efm", c.EduFullMajor), ("$efl", c.EduFullLevel), ("$efd", c.EduFullDegree),
                ("$eis", c.EduInSchool), ("$eim", c.EduInMajor), ("$eil", c.EduInLevel), ("$eid", c.EduInDegree),
                ("$cur", c.CurrentPost), ("$prop", c.ProposedPost), ("$dis", c.DismissPost),
                ("$rw", c.Rewards), ("$exm", c.Exams), ("$ar", c.AppointReason),
                ("$kw", c.Kw), ("$perf", c.Perf), ("$care", c.Care), ("$sug", c.Suggest),
                ("$res", mc.Result), ("$vote", mc.Vote),
                ("$hp", photoUri != null ? 1 : 0), ("$ph", (object?)photoUri ?? DBNull.Value));
        }

        // ===== resumes/families/notes =====
        foreach (var rm in resumes)
            await Exec(conn, "insert into resumes(cadreId,sortNo,period,content) values($a,$b,$c,$d)",
                ("$a", rm.CadreId), ("$b", rm.Sort), ("$c", rm.Period), ("$d", rm.Content));
        // The id column is left out for resumes, families and notes, so SQLite assigns new row ids
        // instead of copying the source ids.
        foreach (var fa in families)
            await Exec(conn, """
                insert into families(cadreId,sortNo,relation,name,age,political,workUnit)
                values($a,$b,$c,$d,$e,$f,$g)
                """,
                ("$a", fa.CadreId), ("$b", fa.Sort), ("$c", fa.Relation), ("$d", fa.Name),
                ("$e", fa.Age), ("$f", fa.Political), ("$g", fa.WorkUnit));
        // Creation time is stored as minute-precision text, as are the other exported timestamps
        // apart from generatedAt.
        foreach (var nt in notes)
            await Exec(conn, """
                insert into notes(cadreId,fieldName,content,source,author,createdAt)
                values($a,$b,$c,$d,$e,$f)
                """,
                ("$a", nt.CadreId), ("$b", nt.FieldName), ("$c", nt.Content),
                ("$d", nt.Source), ("$e", nt.Author), ("$f", nt.CreatedAt.ToString("yyyy-MM-dd HH:mm")));

        // ===== materials（+ 把 Word/图片 转 PDF 存进包，PAD 端只显示 PDF） =====
        var pdfCount = 0;
        // Every material row is exported whether or not a PDF can be produced. The files table
        // only gets entries for materials whose PDF is found and non-empty.
        foreach (var m in mats)
        {
            await Exec(conn, """
                insert into materials(id,cadreId,type,title,fileName,pages,version,status,uploadedBy,uploadedAt,seq)
                values($id,$a,$b,$c,$d,$e,$f,$g,$h,$i,$j)
                """,
                ("$id", m.Id), ("$a", m.CadreId), ("$b", m.Type), ("$c", m.Title), ("$d", m.FileName),
                ("$e", m.Pages), ("$f", m.Version), ("$g", m.Status), ("$h", m.UploadedBy),
                ("$i", m.UploadedAt?.ToString("yyyy-MM-dd HH:mm")), ("$j", m.Seq));

            // Both a missing FilePath and a missing PhotoRoot give null here, and that material
            // simply has no files row.
            var pdf = MaterialPdf(m);              // Word/图片 → PDF（已缓存则复用）
            if (pdf == null) continue;
            try
            {
                var pdfBytes = await File.ReadAllBytesAsync(pdf);
                // An empty PDF is treated as no PDF and is not counted.
                if (pdfBytes.Length == 0) continue;
                // matId reuses the material Id, so each material has at most one file row, and a
                // repeat insert replaces the earlier one.
                await Exec(conn, "insert or replace into files(matId,cadreId,type,fileName,mime,size,data)\n" +
                    "                    values($a,$b,$c,$d,$e,$f,$g)",
                    ("$a", m.Id), ("$b", m.CadreId), ("$c", m.Type), ("$d", PdfName(m)),
                    ("$e", "application/pdf"), ("$f", pdfBytes.LongLength), ("$g", pdfBytes));
                // pdfCount counts both material PDFs and appointment-document PDFs added below.
                pdfCount++;
            }
            catch { /* 单份 PDF 进包失败 → PAD 端回退占位文案，不影响整体 */ }
        }

        // ===== appointdocs =====
        foreach (var doc in docs)
            await Exec(conn, """
                insert into appointdocs(id,deptCode,docNo,title,persons,pages,version,status)
                values($a,$b,$c,$d,$e,$f,$g,$h)
                """,
                ("$a", doc.Id), ("$b", doc.DeptId != null && deptCodeMap.ContainsKey(doc.DeptId.Value) ? deptCodeMap[doc.DeptId.Value] : "single"), ("$c", doc.DocNo), ("$d", doc.Title),
                ("$e", doc.Persons), ("$f", doc.Pages), ("$g", doc.Version), ("$h", doc.Status));

        // 任免文件原件：把上传的 Word 转 PDF 存进包，PAD 端直接显示原件（任免表）
        foreach (var doc in docs)
        {
            // Errors for one document are logged and the loop moves on to the next document, so
            // one bad file does not abort the package.
            try
            {
                // Document paths are resolved under the same PhotoRoot as photos and materials.
                if (string.IsNullOrWhiteSpace(doc.FilePath) || string.IsNullOrWhiteSpace(PhotoRoot)) continue;
                var abs = Path.Combine(PhotoRoot.Replace('/', Path.DirectorySeparatorChar), doc.FilePath.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(abs)) continue;
                // The cache name includes the document Id and Version, so a new version gets its
                // own cached PDF.
                var pdf = PdfConverter.ToPdf(abs, Path.Combine(PhotoRoot, "_pdfcache"), $"doc_{doc.Id}_{doc.Version}");
                if (pdf == null) continue;                 // 转换失败 → PAD 端回退正文版式
                // No empty-file check is made here, unlike for materials, so a zero-length PDF is
                // still stored.
                var pdfBytes = await File.ReadAllBytesAsync(pdf);
                // A blank title becomes "任免文件" plus the Id. ".pdf" is appended unless the name
                // already ends with it in any letter case.
                var dispName = string.IsNullOrWhiteSpace(doc.Title) ? "任免文件" + doc.Id : doc.Title;
                if (!dispName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) dispName += ".pdf";
                await Exec(conn, "insert or replace into docfiles(docId,fileName,pages,size,data) values($a,$b,$c,$d,$e)",
                    ("$a", doc.Id), ("$b", dispName), ("$c", doc.Pages), ("$d", (long)pdfBytes.Length), ("$e", pdfBytes));
                pdfCount++;
                var plainText = DocNameMatcher.ExtractText(abs, out _);   // Word 抽正文 → 逐段入包，PAD 端渲染原文版式+点名字跳审批表
                // Text is only extracted after the PDF row is written, so a document whose text
                // extraction fails keeps its docfiles row without any doclines.
                if (!string.IsNullOrWhiteSpace(plainText))
                {
                    int seq = 0;
                    // Carriage returns are removed so that CRLF and LF text split the same way.
                    var paras = plainText.Replace("\r", "").Split('\n');
                    // seq counts only the stored non-empty lines. "A\r\n\r\nB" becomes "A", "" and
                    // "B", which are stored as seq 0 "A" and seq 1 "B".
                    for (int i = 0; i < paras.Length; i++)
                    {
                        var line = paras[i].Trim();
                        if (line.Length == 0) continue;
                        // Lines are cut to 400 characters, and the loop stops after 400 stored
                        // lines, so one document adds at most 400 rows.
                        if (line.Length > 400) line = line.Substring(0, 400);   // 防单行过长
                        await Exec(conn, "insert into doclines(docId,seq,content) values($a,$b,$c)",
                            ("$a", doc.Id), ("$b", seq++), ("$c", line));
                        if (seq >= 400) break;   // 每份最多 400 行
                    }
                }
            }
            catch (Exception ex) { Console.WriteLine($"[pkg] 任免文件 #{doc.Id} 写入失败：{ex.Message}"); }
        }

        // ===== doc_cadres =====
        var docIdsForLinks = docs.Select(x => x.Id).ToList();
        // With no documents the link query is skipped entirely.
        if (docIdsForLinks.Count > 0)
        {
            var links = await _db.AppointDocCadres
                .Where(x => docIdsForLinks.Contains(x.DocId))
                .ToListAsync();
            // Links are copied for every exported document, including links to cadres that are not
            // in this meeting's cadres table.
            foreach (var link in links)
                await Exec(conn, "insert into doc_cadres(docId,cadreId,sort) values($a,$b,$c)",
                    ("$a", link.DocId), ("$b", link.CadreId), ("$c", link.Sort));
        }

        // ===== dicts =====
        foreach (var it in dicts)
            await Exec(conn, "insert into dicts(type,code,label) values($a,$b,$c)",
                ("$a", it.Type), ("$b", it.Code), ("$c", it.Label));

        // Commit has to come before closing. Otherwise none of the tables or rows would be
        // persisted in the output file.
        await tx.CommitAsync();
        await conn.CloseAsync();

        // The size is read after the connection is closed, so it reflects the file as finally
        // written.
        var fi = new FileInfo(outPath);
        // The counts are the numbers of source rows read, not rows inserted. Skipped cadres and
        // materials without a PDF are still counted in Cadres and Materials.
        return new ExportResult
        {
            Path = outPath, Bytes = fi.Length,
            PkgNo = cfgMap["pkgNo"] ?? "", Cadres = cadres.Count, Resumes = resumes.Count,
            Families = families.Count, Notes = notes.Count, Materials = mats.Count,
            PdfFiles = pdfCount, Docs = docs.Count, PadBound = boundPadNos.Count
        };
    }

    /// <summary>本地材料 → PDF 路径；Word/图片转 PDF（缓存复用）。</summary>
    private string? MaterialPdf(Material m)
    {
        // Without a stored path or a configured root there is nothing to convert, and the caller
        // skips the files row.
        if (string.IsNullOrWhiteSpace(m.FilePath) || string.IsNullOrWhiteSpace(PhotoRoot))
            return null;
        // Forward slashes in both the root and the stored path are converted before joining, so
        // paths stored with "/" resolve on any platform.
        var abs = Path.Combine(PhotoRoot.Replace('/', Path.DirectorySeparatorChar), m.FilePath.Replace('/', Path.DirectorySeparatorChar));
        // Converted PDFs are cached in _pdfcache under PhotoRoot, keyed by material Id and
        // Version, so an unchanged material reuses the earlier conversion.
        var cacheDir = Path.Combine(PhotoRoot, "_pdfcache");
        return PdfConverter.ToPdf(abs, cacheDir, $"{m.Id}_{m.Version}");
    }

    /// <summary>给 PDF 起个显示名（Word 改 .pdf 后缀）。</summary>
    private static string PdfName(Material m) =>
        (string.IsNullOrWhiteSpace(m.FileName) ? "材料" + m.Id : Path.GetFileNameWithoutExtension(m.FileName)) + ".pdf";

    /// <summary>
    /// Runs one parameterized statement on the connection. Each tuple supplies a parameter name and
    /// a value, and a null value is sent as DBNull.
    /// </summary>
    private static async Task Exec(SqliteConnection conn, string sql, params (string name, object value)[] ps)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // AddWithValue infers the SQLite type from the runtime value, so byte arrays are stored as
        // blobs and strings as text.
        foreach (var (name, value) in ps) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }
}
