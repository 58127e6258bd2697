/*
 * Tests the package pipeline at two levels. The first level covers the SM4 block and CBC
 * primitives and the RMSPKG01 container on their own. The second runs the admin package routes end
 * to end against the shared app fixture. The route tests build a meeting with two cadres through
 * TestData, then generate, export, check, download, destroy or verify packages. They read the
 * written .pkg files from the fixture's AppData folder and look up package ids through a scoped
 * MelritiaDbContext. The verifier test alters copies of an exported SQLite file and expects
 * exactly one matching error for each alteration.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Melritia.Infrastructure;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Melritia.Tests;

/// <summary>
/// These crypto tests need no fixture. Keys, IVs and data are random on each run, so the tests
/// assert round trips rather than fixed ciphertexts, apart from the one standard block.
/// </summary>
public class PackageCryptoTests
{
    [Fact]
    public void Sm4_StandardVector_And_CbcRoundTripOfOddLength()
    {
        // The key also serves as the plaintext block, which is the layout of the standard example
        // that the expected hex comes from.
        var k = Convert.FromHexString("0123456789abcdeffedcba9876543210");
        var c = Sm4.EncryptBlock(k, k);
        Assert.Equal("681edf34d206965e86b3e94f536e4246", Convert.ToHexStringLower(c));
        Assert.Equal(k, Sm4.DecryptBlock(k, c));
        var iv = RandomNumberGenerator.GetBytes(16);
        // 37 bytes is two full blocks plus 5, so padding fills out a third block and the
        // ciphertext is 48 bytes. The odd length checks that DecryptCbc removes exactly the
        // padding that was added.
        var data = RandomNumberGenerator.GetBytes(37);
        var ct = Sm4.EncryptCbc(k, iv, data);
        Assert.Equal(48, ct.Length);
        // first block is E(p0 xor iv): chaining, not ECB
        Assert.Equal(Sm4.EncryptBlock(k, data[..16].Select((b, i) => (byte)(b ^ iv[i])).ToArray()), ct[..16]);
        Assert.Equal(data, Sm4.DecryptCbc(k, iv, ct));
        // Only the ok flag of the returned tuple is checked.
        Assert.True(CryptoVectors.SelfTest().ok);
    }

    [Fact]
    public void PackageCrypto_RejectsFlippedByte_And_WrongKey()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        // The plaintext starts like a SQLite file and contains multi-byte UTF-8 text, like the
        // payloads real packages carry.
        var plain = Encoding.UTF8.GetBytes("SQLite format 3 数据包");
        var pkg = PackageCrypto.Encode(plain, key);
        // Encoded packages start with an 8-byte ASCII magic.
        Assert.Equal("RMSPKG01", Encoding.ASCII.GetString(pkg, 0, 8));
        Assert.Equal(plain, PackageCrypto.Decode(pkg, key));
        var bad = (byte[])pkg.Clone();
        bad[PackageCrypto.HeaderSize] ^= 1;   // padding stays valid: only the MAC can catch it
        Assert.Throws<CryptographicException>(() => PackageCrypto.Decode(bad, key));
        // A different random key must throw the same CryptographicException rather than return
        // altered bytes.
        Assert.Throws<CryptographicException>(() => PackageCrypto.Decode(pkg, RandomNumberGenerator.GetBytes(32)));
        Assert.True(PackageCrypto.SelfTest().ok);
    }
}

/// <summary>
/// The shared "app" collection lets these tests use one fixture: its Admin client, Factory services
/// and AppData folder.
/// </summary>
[Collection("app")]
public class PackageTests(AppFixture f)
{
    /// <summary>
    /// Creates a meeting with two cadres, gives each one exam material, and returns the meeting id.
    /// With secondWithoutResume the second cadre is imported from LRMX with an empty JianLi, which
    /// gives the meeting check a cadre without resume records.
    /// </summary>
    private async Task<int> MeetingAsync(bool secondWithoutResume = false)
    {
        var m = await TestData.CreateMeetingAsync(f.Admin);
        for (var i = 0; i < 2; i++)
        {
            var c = secondWithoutResume && i == 1
                ? (await TestData.ImportLrmxAsync(f.Admin, m, TestData.LrmxXml(TestData.Name(), resume: ""))).GetProperty("cadreId").GetInt32()
                : await TestData.AddCadreAsync(f.Admin, m);
            await TestData.UploadMaterialAsync(f.Admin, m, c, "exam");
        }
        return m;
    }

    /// <summary>
    /// Posts a generate request and returns the JSON body without checking the status. The defaults
    /// are order t30, exam, report; SM4; expiry ten days ahead in local yyyy-MM-dd HH:mm; and one
    /// pad, PAD-01. Passing c lets another client send the same request.
    /// </summary>
    private async Task<JsonElement> GenerateAsync(int meetingId, HttpClient? c = null, string[]? matOrder = null, string? expireAt = null) =>
        await (await (c ?? f.Admin).PostAsJsonAsync("/api/admin/packages/generate", new
        {
            meetingId, matOrder = matOrder ?? new[] { "t30", "exam", "report" }, encrypt = "sm4",
            expireAt = expireAt ?? DateTime.Now.AddDays(10).ToString("yyyy-MM-dd HH:mm"), padNos = new[] { "PAD-01" },
        })).Json();

    /// <summary>
    /// Generates a package for a fresh meeting and fails with the response text if ok is false. It
    /// then finds the package's database id by pkgNo in its own scope, because the by-id routes
    /// take the id while the response gives only the number.
    /// </summary>
    private async Task<(string no, int id)> GeneratedAsync()
    {
        var j = await GenerateAsync(await MeetingAsync());
        Assert.True(j.GetProperty("ok").GetBoolean(), j.ToString());
        var no = j.GetProperty("pkgNo").GetString()!;
        using var s = f.Factory.Services.CreateScope();
        return (no, s.ServiceProvider.GetRequiredService<MelritiaDbContext>().DataPackages.Single(x => x.PkgNo == no).Id);
    }

    /// <summary>
    /// Generated packages are stored as packages/&lt;pkgNo&gt;.pkg under the fixture's AppData.
    /// </summary>
    private string PkgFile(string pkgNo) => Path.Combine(f.AppData, "packages", pkgNo + ".pkg");

    [Fact]
    public async Task PadSettings_EditedDefault_PutThenGet_ReachesThePackage()
    {
        // Deletes the stored pad.settings row so the first GET returns defaults. Running it again
        // in finally keeps this test's watermark out of other tests.
        Task Clear() => AccountTests.DbAsync(f, db => db.SysConfigs.Where(x => x.ConfigKey == "pad.settings").ExecuteDeleteAsync());
        await Clear();
        try
        {
            // The test starts from the returned settings and sends the whole dictionary back, so
            // the PUT carries every key and not only the two edited ones.
            var edited = (await f.Admin.GetFromJsonAsync<Dictionary<string, object>>("/api/admin/pad-settings"))!;
            foreach (var key in new[] { "watermark", "fontLevel", "matOrder" }) Assert.True(edited.ContainsKey(key), key);   // the names the package reads
            var banner = "机密★ " + TestData.Name();
            edited["watermark"] = banner;
            edited["matOrder"] = new[] { "exam", "t30" };
            var put = await (await f.Admin.PutAsJsonAsync("/api/admin/pad-settings", edited)).Json();
            Assert.True(put.GetProperty("success").GetBoolean());
            var get = await f.Admin.GetFromJsonAsync<JsonElement>("/api/admin/pad-settings");
            Assert.Equal(banner, get.GetProperty("watermark").GetString());
            Assert.False(string.IsNullOrEmpty(get.GetProperty("updatedAt").GetString()));
            // A new meeting with no settings of its own must take the edited global watermark and
            // order. matOrder comes back as a JSON array inside a string.
            var chk = await f.Admin.GetFromJsonAsync<JsonElement>($"/api/admin/packages/{await MeetingAsync()}/check");
            Assert.Equal((banner, "[\"exam\",\"t30\"]"), (chk.GetProperty("watermark").GetString(), chk.GetProperty("matOrder").GetString()));
        }
        finally { await Clear(); }
    }

    [Fact]
    public async Task MeetingSettings_AreSavedAndGoIntoThePackage()
    {
        var m = await MeetingAsync();
        // Per-meeting settings: the PUT response already holds a pkgNo, and the check route must
        // report that same number together with the saved watermark and order.
        var r = await (await f.Admin.PutAsJsonAsync($"/api/admin/packages/{m}/settings",
            new { watermark = "水印" + TestData.Name(), matOrder = new[] { "exam", "t30" } })).Json();
        Assert.True(r.GetProperty("ok").GetBoolean());
        Assert.StartsWith("PK", r.GetProperty("pkgNo").GetString());
        var chk = await f.Admin.GetFromJsonAsync<JsonElement>($"/api/admin/packages/{m}/check");
        Assert.Equal(r.GetProperty("pkgNo").GetString(), chk.GetProperty("pkgNo").GetString());
        Assert.StartsWith("水印", chk.GetProperty("watermark").GetString());
        Assert.Equal("[\"exam\",\"t30\"]", chk.GetProperty("matOrder").GetString());
    }

    [Fact]
    public async Task Generate_WritesEncryptedPackageFile()
    {
        var m = await MeetingAsync();
        var j = await GenerateAsync(m);
        Assert.True(j.GetProperty("ok").GetBoolean(), j.ToString());
        Assert.Equal(2, j.GetProperty("cadres").GetInt32());
        var no = j.GetProperty("pkgNo").GetString()!;
        // Package numbers are PK, eight digits, a hyphen and two digits.
        Assert.Matches(@"^PK\d{8}-\d{2}$", no);
        var bytes = await File.ReadAllBytesAsync(PkgFile(no));
        Assert.Equal("RMSPKG01", Encoding.ASCII.GetString(bytes, 0, 8));
        // The size in the response must equal the byte length of the file on disk.
        Assert.Equal(j.GetProperty("size").GetInt64(), bytes.Length);
    }

    [Fact]
    public async Task Generate_Refusals()
    {
        var m = await MeetingAsync();
        // Each run creates a fresh clerk limited to scope 本处室. The random suffix keeps reruns
        // against the same database from colliding on the account name.
        var acc = "pk" + Guid.NewGuid().ToString("N")[..8];
        var u = await (await f.Admin.PostAsJsonAsync("/api/admin/users", new { account = acc, name = TestData.Name("李"), role = "clerk", dept = "yichu", scope = "本处室", password = "Abc@12345" })).Json();
        Assert.True(u.GetProperty("ok").GetBoolean(), u.ToString());
        var own = f.Client(await f.LoginAsync(acc, "Abc@12345"));
        // The scope-limited clerk gets 403 on generate, and msg names the scope.
        var r = await own.PostAsJsonAsync("/api/admin/packages/generate", new { meetingId = m, matOrder = new[] { "t30" }, encrypt = "sm4" });
        Assert.Equal(HttpStatusCode.Forbidden, r.StatusCode);
        Assert.Contains("本处室", (await r.Json()).GetProperty("msg").GetString());
        var (_, pkgId) = await GeneratedAsync();
        // The clerk also cannot download a package the admin generated.
        Assert.Equal(HttpStatusCode.Forbidden, (await own.GetAsync($"/api/admin/packages/by-id/{pkgId}/file")).StatusCode);
        // A past expiry and an unknown material type each come back with ok false and a msg naming
        // the expiry or the bad type, not an error status.
        var past = await GenerateAsync(m, expireAt: "2000-01-01 00:00");
        Assert.False(past.GetProperty("ok").GetBoolean());
        Assert.Contains("有效期", past.GetProperty("msg").GetString());
        var bad = await GenerateAsync(m, matOrder: new[] { "t30", "photo" });
        Assert.False(bad.GetProperty("ok").GetBoolean());
        Assert.Contains("photo", bad.GetProperty("msg").GetString());
    }

    [Fact]
    public async Task Export_DownloadsPackageEncryptedWithMasterKey_TwiceBackToBack()
    {
        var m = await MeetingAsync();
        for (var i = 0; i < 2; i++)   // the second export overwrites the first one's file
        {
            var r = await f.Admin.GetAsync($"/api/admin/packages/{m}/export");
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            var bytes = await r.Content.ReadAsByteArrayAsync();
            Assert.Equal("RMSPKG01", Encoding.ASCII.GetString(bytes, 0, 8));
            using var s = f.Factory.Services.CreateScope();
            // Export encrypts with the exporter's MasterKey, so the test builds an exporter on a
            // scoped context to obtain that key. The decrypted payload must begin with the 16-byte
            // SQLite header.
            var plain = PackageCrypto.Decode(bytes, new PackageExporter(s.ServiceProvider.GetRequiredService<MelritiaDbContext>()).MasterKey());
            Assert.StartsWith("SQLite format 3", Encoding.ASCII.GetString(plain, 0, 16));
        }
    }

    [Fact]
    public async Task MeetingCheck_ReportsCadreWithoutResume()
    {
        var m = await MeetingAsync(secondWithoutResume: true);
        for (var i = 0; i < 2; i++)   // the second check rebuilds the same temporary file
        {
            var chk = await f.Admin.GetFromJsonAsync<JsonElement>($"/api/admin/packages/{m}/check");
            // One of the two cadres has no resume. The check therefore has ok false, still counts
            // both cadres, and lists the missing-resume error.
            Assert.False(chk.GetProperty("ok").GetBoolean());
            Assert.Equal(2, chk.GetProperty("counts").GetProperty("cadres").GetInt32());
            Assert.Contains(chk.GetProperty("errors").EnumerateArray(), e => e.GetString()!.Contains("1 名干部没有简历记录"));
        }
    }

    [Fact]
    public async Task ByIdFile_DownloadsTheStoredPackage()
    {
        var (no, id) = await GeneratedAsync();
        var r = await f.Admin.GetAsync($"/api/admin/packages/by-id/{id}/file");
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.Equal(await File.ReadAllBytesAsync(PkgFile(no)), await r.Content.ReadAsByteArrayAsync());
        // An id that has no package gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await f.Admin.GetAsync("/api/admin/packages/by-id/999999/file")).StatusCode);
    }

    [Fact]
    public async Task ByIdCheck_DecryptsAndVerifies()
    {
        var (no, id) = await GeneratedAsync();
        var j = await f.Admin.GetFromJsonAsync<JsonElement>($"/api/admin/packages/by-id/{id}/check");
        Assert.True(j.GetProperty("ok").GetBoolean(), j.ToString());
        Assert.StartsWith("校验通过", j.GetProperty("summary").GetString());
        Assert.Equal(no, j.GetProperty("pkgNo").GetString());
        var c = j.GetProperty("counts");
        Assert.Equal(2, c.GetProperty("cadres").GetInt32());
        // The default LRMX resume has two lines, so 2 cadres give 4 resume rows. There are 4
        // materials but only 2 PDF files, one per uploaded exam, so not every material row carries
        // a PDF.
        Assert.Equal(4, c.GetProperty("resumes").GetInt32());
        Assert.Equal(4, c.GetProperty("materials").GetInt32());
        Assert.Equal(2, c.GetProperty("pdfFiles").GetInt32());
        // matOrder echoes the default order GenerateAsync sent.
        Assert.Equal("[\"t30\",\"exam\",\"report\"]", j.GetProperty("matOrder").GetString());
    }

    [Fact]
    public async Task Destroy_DeletesFile_ThenSaysAlreadyDestroyed()
    {
        var (no, id) = await GeneratedAsync();
        Assert.True(File.Exists(PkgFile(no)));
        var d1 = await (await f.Admin.PostAsync($"/api/admin/packages/{id}/destroy", null)).Json();
        Assert.True(d1.GetProperty("success").GetBoolean());
        Assert.Contains("文件已删除", d1.GetProperty("message").GetString());
        Assert.False(File.Exists(PkgFile(no)));
        // Destroying a second time on the same id is answered with an already-destroyed message
        // rather than an error, and the file route then gives 404.
        var d2 = await (await f.Admin.PostAsync($"/api/admin/packages/{id}/destroy", null)).Json();
        Assert.Contains("已销毁", d2.GetProperty("message").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await f.Admin.GetAsync($"/api/admin/packages/by-id/{id}/file")).StatusCode);
    }

    [Fact]
    public async Task Verifier_ReportsAlteredPackages()
    {
        var m = await MeetingAsync();
        Assert.True((await GenerateAsync(m)).GetProperty("ok").GetBoolean());
        // All alterations work on copies in a temp folder, so good.db stays unchanged between
        // cases.
        var dir = Directory.CreateTempSubdirectory("pkgver").FullName;
        var good = Path.Combine(dir, "good.db");
        using (var s = f.Factory.Services.CreateScope())
            await new PackageExporter(s.ServiceProvider.GetRequiredService<MelritiaDbContext>()).ExportAsync(m, good);
        Assert.True(PackageVerifier.Verify(good).Ok);
        // Each case changes one row and names the single error it must produce. The changes are a
        // wrong cadreCount, a gap in sortNo, an altered name, and a matOrder without t30.
        var cases = new (string sql, string error)[]
        {
            ("update pkg_config set v='3' where k='cadreCount'", "cadreCount=3 与实际 2 不一致"),
            ("update cadres set sortNo=3 where sortNo=2", "上会顺序不连续：第 2 位是 3"),
            ("update cadres set name='Ã¥Â¼ÂµÃ¤Â¸' where sortNo=1", "姓名异常"),
            ("update pkg_config set v='[\"exam\",\"report\"]' where k='matOrder'", "缺少必需材料类型：t30"),
        };
        foreach (var (sql, error) in cases)
        {
            var p = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".db");
            File.Copy(good, p);
            // Each update must affect exactly one row; if it touched none, the case would test
            // nothing.
            using (var c = new SqliteConnection("Data Source=" + p)) { c.Open(); using var cmd = c.CreateCommand(); cmd.CommandText = sql; Assert.Equal(1, cmd.ExecuteNonQuery()); }
            var v = PackageVerifier.Verify(p);
            Assert.False(v.Ok);
            Assert.Contains(v.Errors, e => e.Contains(error));
            // Single checks that one change produces one error and not a cascade of follow-on
            // errors.
            Assert.Single(v.Errors);
        }
        // Pooled SQLite connections can keep the copied files open, so the pools are cleared
        // before the folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(dir, true);
    }
}
