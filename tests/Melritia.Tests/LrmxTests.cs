/*
 * Tests the .lrmx cadre file both end to end and in isolation. LrmxTests posts XML built by
 * TestData.LrmxXml to the import endpoint as a dry run, a first import and a re-import, then
 * exports the cadre and compares the parsed export with the parsed source. A second test checks
 * that the report department limits what an own-department account sees, and that it survives
 * export and re-import. LrmxImporterTests calls the static parsing helpers directly, and
 * DocNameMatcherTests runs the name matcher over a plain-text appointment document.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Melritia.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Melritia.Tests;

[Collection("app")]
public class LrmxTests(AppFixture f)
{
    /// <summary>
    /// Four lines, where the indented third line starting with 其间 belongs to the entry above it.
    /// That is why the dry run and the import count 3 resumes, not 4.
    /// </summary>
    const string Resume = "2001.09--2005.07  某大学学习\n2005.07--2015.03  某单位科员\n  其间：2008.09--2010.07 在职研究生学习\n2015.03--至今  某局副局长";

    [Fact]
    public async Task Lrmx_DryRun_Import_Reimport_ExportRoundTrip()
    {
        var m = await TestData.CreateMeetingAsync(f.Admin);
        // A random name and 12 hex characters of ID card make each run a new cadre, not a match
        // for one left by another test on the shared app.
        string name = TestData.Name(), idCard = "110101" + Guid.NewGuid().ToString("N")[..12];
        // A 300-byte photo with its first eight bytes set and zeros after. The import must store
        // exactly these bytes as uploads/photos/{id}.png.
        var png = new byte[300]; new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }.CopyTo(png, 0);
        // Splices the photo element in front of the <Version> marker, which the generated XML must
        // contain.
        var xml = TestData.LrmxXml(name, idCard, Resume).Replace("<Version>", $"<ZhaoPian>{Convert.ToBase64String(png)}</ZhaoPian><Version>");

        // The dry run only reports: the later import still has created true. The counts are 3
        // resumes (see Resume) and 1 family member from the generated XML.
        var dry = await TestData.ImportLrmxAsync(f.Admin, m, xml, dryRun: 1);
        Assert.True(dry.GetProperty("dryRun").GetBoolean());
        Assert.Equal((name, "1980.01", 3, 1, true), (dry.GetProperty("name").GetString(), dry.GetProperty("birth").GetString(),
            dry.GetProperty("resumes").GetInt32(), dry.GetProperty("family").GetInt32(), dry.GetProperty("hasPhoto").GetBoolean()));

        // The real import creates the cadre at version v1, saves the photo and puts the cadre on
        // the meeting's roster.
        var r1 = await TestData.ImportLrmxAsync(f.Admin, m, xml);
        var id = r1.GetProperty("cadreId").GetInt32();
        Assert.True(r1.GetProperty("created").GetBoolean());
        Assert.Equal((3, 1, true, true, "v1"), (r1.GetProperty("resumes").GetInt32(), r1.GetProperty("family").GetInt32(),
            r1.GetProperty("photo").GetBoolean(), r1.GetProperty("onRoster").GetBoolean(), r1.GetProperty("version").GetString()));
        Assert.Equal(png, File.ReadAllBytes(Path.Combine(f.AppData, "uploads", "photos", id + ".png")));
        // The source XML is also kept exactly once, under uploads/{meeting}/{cadre} with a t30_
        // prefix.
        Assert.Single(Directory.GetFiles(Path.Combine(f.AppData, "uploads", m.ToString(), id.ToString()), "t30_*.lrmx"));

        // Same name and ID card with only the current post changed. It matches the existing cadre,
        // so created is false, the id is the same and the version becomes v2.
        var r2 = await TestData.ImportLrmxAsync(f.Admin, m, xml.Replace("某局副局长</XianRenZhiWu>", "某局局长</XianRenZhiWu>"));
        Assert.False(r2.GetProperty("created").GetBoolean());
        Assert.Equal((id, "v2"), (r2.GetProperty("cadreId").GetInt32(), r2.GetProperty("version").GetString()));
        var roster = (await f.Admin.GetFromJsonAsync<JsonElement>($"/api/meetings/{m}/cadres")).EnumerateArray().Where(x => x.GetProperty("id").GetInt32() == id);
        Assert.Equal("某局局长", Assert.Single(roster).GetProperty("currentPost").GetString());

        // The export begins with three fixed bytes, which are skipped before the rest is decoded
        // as UTF-8 and parsed by the same importer.
        var bytes = await f.Admin.GetByteArrayAsync($"/api/admin/cadres/{id}/lrmx");
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        var back = LrmxImporter.ParseText(Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
        var src = LrmxImporter.ParseText(xml);
        Assert.Equal((name, "1980.01", idCard, "某局局长", "某局局长", "男"), (back.Name, back.Birth, back.IdCard, back.CurrentPost, back.ProposedPost, back.Sex));
        // Resumes and family are compared as ordered sequences, so both order and text must
        // survive the round trip.
        Assert.Equal(src.Resumes.Select(x => (x.Period, x.Content)), back.Resumes.Select(x => (x.Period, x.Content)));
        Assert.Equal(src.Family.Select(x => (x.Relation, x.Name, x.Birth, x.Political, x.WorkUnit)), back.Family.Select(x => (x.Relation, x.Name, x.Birth, x.Political, x.WorkUnit)));
        Assert.Equal(png, back.Photo);
    }

    [Fact]
    public async Task Lrmx_ReportDeptScopesRoster_ExportReimportKeepsDeptAndDegreeSchools()
    {
        var m = await TestData.CreateMeetingAsync(f.Admin);
        // Wraps LrmxXml with a report department (ChengBaoDanWei) and the two degree-school
        // fields, spliced in before <Version>.
        static string Xml(string name, string dept) => TestData.LrmxXml(name).Replace("<Version>", $"<ChengBaoDanWei>{dept}</ChengBaoDanWei>" +
            "<QuanRiZhiJiaoYu_XueWei_BiYeYuanXiaoXi>浙江大学</QuanRiZhiJiaoYu_XueWei_BiYeYuanXiaoXi><ZaiZhiJiaoYu_XueWei_BiYeYuanXiaoXi>中央党校</ZaiZhiJiaoYu_XueWei_BiYeYuanXiaoXi><Version>");
        var name = TestData.Name();
        var a = (await TestData.ImportLrmxAsync(f.Admin, m, Xml(name, "干部一处"))).GetProperty("cadreId").GetInt32();
        var b = (await TestData.ImportLrmxAsync(f.Admin, m, Xml(TestData.Name(), "干部二处"))).GetProperty("cadreId").GetInt32();
        var own = (await AccountTests.UserAsync(f)).C;   // 本处室 account of 干部一处
        // The own-department account may export the cadre in its department (200) but gets 403 for
        // the other department's cadre.
        Assert.Equal((HttpStatusCode.OK, HttpStatusCode.Forbidden), ((await own.GetAsync($"/api/admin/cadres/{a}/lrmx")).StatusCode, (await own.GetAsync($"/api/admin/cadres/{b}/lrmx")).StatusCode));
        // Seen lists the roster ids this account can see for meeting m.
        async Task<int[]> Seen() => (await own.GetFromJsonAsync<JsonElement>($"/api/meetings/{m}/cadres")).EnumerateArray().Select(x => x.GetProperty("id").GetInt32()).ToArray();
        Assert.Equal(new[] { a }, await Seen());

        await TestData.ImportLrmxAsync(f.Admin, m, Xml(name, "没有这个处室"));   // no match: the department stays
        var bytes = await f.Admin.GetByteArrayAsync($"/api/admin/cadres/{a}/lrmx");
        // Skips the three leading bytes, as in the round-trip test.
        var text = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        var back = LrmxImporter.ParseText(text);
        // After the unmatched re-import the report department is still the original one, and both
        // degree schools are exported.
        Assert.Equal(("干部一处", "浙江大学", "中央党校"), (back.ReportDept, back.EduFullDegreeSchool, back.EduInDegreeSchool));
        // Clears the department directly in the database, so only the next import can set it
        // again.
        await AccountTests.DbAsync(f, async db => (await db.Cadres.FirstAsync(x => x.Id == a)).DeptId = null);
        // Importing the exported text matches the same cadre, and Seen shows it back in the
        // own-department view, so DeptId was set again from ChengBaoDanWei.
        Assert.Equal(a, (await TestData.ImportLrmxAsync(f.Admin, m, text)).GetProperty("cadreId").GetInt32());
        Assert.Equal(new[] { a }, await Seen());
    }
}

public class LrmxImporterTests
{
    [Fact]
    public void SplitResume_KeepsQijianAndBracketedPeriodsInEntry()
    {
        // Resume2 puts the 其间 line flush left and a bracketed period inside the last entry;
        // neither of them may start a new entry.
        var r = LrmxImporter.SplitResume(Resume2);
        Assert.Equal(new[] { "2001.09--2005.07", "2005.07--2015.03", "2015.03--至今" }, r.Select(x => x.Period));
        // A continuation line is joined to its entry's content with a newline.
        Assert.Equal("某单位科员\n其间：2008.09--2010.07 在职研究生学习", r[1].Content);
        Assert.Equal("某局副局长（2016.01--2016.06 挂职锻炼）", r[2].Content);
    }
    [Theory]
    [InlineData("2018.09--至今")]
    [InlineData("2021.03—至今")]
    [InlineData("2019.01至今")]
    public void SplitResume_PeriodToNowStartsEntry(string period)
    {
        // Three ways of writing an open-ended period (double hyphen, em dash, nothing) must each
        // start a new entry after an ordinary one.
        var r = LrmxImporter.SplitResume($"2015.07--2018.09 某局科长\n{period} 某县县长");
        Assert.Equal(new[] { "2015.07--2018.09", period }, r.Select(x => x.Period));
        Assert.Equal(("某局科长", "某县县长"), (r[0].Content, r[1].Content));
    }

    const string Resume2 = "2001.09--2005.07 某大学学习\n2005.07--2015.03 某单位科员\n其间：2008.09--2010.07 在职研究生学习\n2015.03--至今 某局副局长（2016.01--2016.06 挂职锻炼）";

    /// <summary>
    /// Six-digit yyyymm and eight-digit yyyymmdd births both become yyyy.mm, e.g. 19980715 gives
    /// 1998.07 with the day dropped; 000000 gives null.
    /// </summary>
    [Theory]
    [InlineData("199807", "1998.07")]
    [InlineData("19980715", "1998.07")]
    [InlineData("000000", null)]
    public void Date6_NormalisesBirth(string raw, string? want) =>
        Assert.Equal(want, LrmxImporter.ParseText(TestData.LrmxXml("张三", birth: raw)).Birth);
}

public class DocNameMatcherTests
{
    [Fact]
    public void Match_AmbiguousName_UnknownAfterMianqu_Title()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("h6dnm").FullName, "doc.txt");
        File.WriteAllText(path, "某委〔2026〕3号\n关于张三等同志职务调整的通知\n任命张三同志为某局局长；\n李四同志任某处处长；\n免去王五同志的某处处长职务。\n");
        // Roster ids 2 and 3 share one name to produce the ambiguous case.
        var r = DocNameMatcher.Match(path, [(1, "张三"), (2, "李四"), (3, "李四")]);
        Assert.True(r.TextOk);
        // A name with one roster id goes to InFile, a name with two goes to Ambiguous with both
        // ids, and a name in the text with no roster entry goes to UnknownNames.
        Assert.Equal((1, "张三"), (Assert.Single(r.InFile).Id, r.InFile[0].Name));
        var amb = Assert.Single(r.Ambiguous);
        Assert.Equal("李四", amb.Name);
        Assert.Equal([2, 3], amb.Ids);
        Assert.Equal(new[] { "王五" }, r.UnknownNames);
        // The title is the line after the document-number line, not the first line of the file.
        Assert.Equal("关于张三等同志职务调整的通知", DocNameMatcher.ExtractTitle(File.ReadAllText(path)));
    }
}
