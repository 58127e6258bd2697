/*
 * Checks licence handling at three levels. LicenseVerifier must refuse a malformed document, one
 * for another machine and one with a bad signature, each with its own reason. LicenseService must
 * raise alerts when its state file is edited or when a stored time is ahead of the clock, and the
 * command-line flags are run through StartTests.RunCli. LicenseGateTests switches the running app
 * to Inactive through AppFixture and checks which API routes are refused and which still answer,
 * then restores Active so later tests on the shared app fixture are not blocked.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Melritia.Infrastructure.Licensing;
using Xunit;

namespace Melritia.Tests;

public class LicenseVerifierTests
{
    /// <summary>
    /// Builds a licence whose dates are all valid: issued and active from yesterday, expiring in a
    /// year. A refusal can then only come from the machine code or signature passed in.
    /// </summary>
    private static string Doc(string machineCode, string signature) => JsonSerializer.Serialize(new
    {
        machineCode, customer = "某单位", serial = "LIC-001", periodText = "一年",
        issuedAt = DateTimeOffset.Now.AddDays(-1), notBefore = DateTimeOffset.Now.AddDays(-1), expireAt = DateTimeOffset.Now.AddYears(1), signature,
    });

    [Fact]
    public void RefusesNonLicenceOtherMachineAndBadSignature()
    {
        var here = MachineCode.Collect().Code;
        var notLicence = LicenseVerifier.Verify("hello", here);
        // The signature is bogus here too, but the reason asserted is the machine mismatch.
        var otherMachine = LicenseVerifier.Verify(Doc("0000-0000-0000-0000-0000", "MEUCIQ=="), here);
        // The machine code matches, so the 70-byte signature, never produced for this document, is
        // what must fail.
        var badSignature = LicenseVerifier.Verify(Doc(here, Convert.ToBase64String(new byte[70])), here);
        // Every refusal must also carry no Info, not just Ok false.
        Assert.All(new[] { notLicence, otherMachine, badSignature }, v => { Assert.False(v.Ok); Assert.Null(v.Info); });
        Assert.Contains("格式", notLicence.Reason);
        Assert.Contains("不属于本机", otherMachine.Reason);
        Assert.Contains("签名", badSignature.Reason);
    }

    [Fact]
    public void StateFileTamperingAndClockSetBackRaiseAlerts()
    {
        // A fresh temporary directory, so no earlier state file is read.
        var dir = Directory.CreateTempSubdirectory("melritia-lic").FullName;
        Assert.False(new LicenseService(dir).Status.AnchorAlert);
        Assert.False(new LicenseService(dir).Status.AnchorAlert);   // the state file it wrote verifies
        var state = Path.Combine(dir, "license.state");
        // Raises the counter by plain text replacement and leaves the rest of the file untouched.
        // This only works while the file is written with exactly that spacing; otherwise the
        // replace does nothing and the assertions below fail.
        File.WriteAllText(state, File.ReadAllText(state).Replace("\"clockBackCount\": 0", "\"clockBackCount\": 5"));
        var tampered = new LicenseService(dir).Status;
        Assert.True(tampered.AnchorAlert);
        // A failed state check also forces the licence to Inactive.
        Assert.Equal(LicenseState.Inactive, tampered.State);

        // Tomorrow's UTC tick count as text. The delegate returns it for whatever it is asked, and
        // the service is expected to read that as the clock having been set back.
        var future = DateTime.UtcNow.AddDays(1).Ticks.ToString();
        var setBack = new LicenseService(Directory.CreateTempSubdirectory("melritia-lic").FullName, _ => future).Status;
        Assert.True(setBack.ClockAlert);
        Assert.Contains("调早", setBack.ClockAlertText);
    }

    [Fact]
    public void CommandLineFlags()
    {
        // RunCli returns the exit code and the console text; informational flags exit with 0.
        var (code, mc) = StartTests.RunCli("--machine-code");
        Assert.Equal(0, code);
        Assert.Contains("本机机器码：" + MachineCode.Collect().Code, mc);
        Assert.Contains("系统标识 = ", mc);

        (code, var status) = StartTests.RunCli("--license-status");
        Assert.Equal(0, code);
        Assert.Contains("授权状态：未激活", status);
        Assert.Contains("尚未导入许可证", status);

        var lic = Path.GetTempFileName();
        // A JSON object holding only a machine code is still reported as a malformed licence, with
        // exit code 1.
        File.WriteAllText(lic, "{\"machineCode\":\"x\"}");
        (code, var import) = StartTests.RunCli("--import-license", lic);
        Assert.Equal(1, code);
        Assert.Contains("[失败] 许可证格式不正确", import);
    }
}

[Collection("app")]
public class LicenseGateTests(AppFixture f)
{
    [Fact]
    public async Task InactiveLicenceRefusesApiButPassesWhitelist()
    {
        // Changes the licence on the shared app; the finally block puts Active back even when an
        // assertion fails.
        AppFixture.SetLicense(f.Factory.Services, LicenseState.Inactive);
        try
        {
            // Business routes answer 403 with error LICENSE_INACTIVE, while ping, auth/me and the
            // licence routes below keep answering.
            var depts = await f.Admin.GetAsync("/api/depts");
            Assert.Equal(HttpStatusCode.Forbidden, depts.StatusCode);
            Assert.Equal("LICENSE_INACTIVE", (await depts.Json()).GetProperty("error").GetString());
            Assert.Equal(HttpStatusCode.OK, (await f.Client().GetAsync("/api/ping")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await f.Admin.GetAsync("/api/auth/me")).StatusCode);
            var st = await (await f.Client().GetAsync("/api/license/status")).Json();
            Assert.Equal("未激活", st.GetProperty("stateText").GetString());
            Assert.Equal(MachineCode.Collect().Code, (await (await f.Client().GetAsync("/api/license/machine-code")).Json()).GetProperty("code").GetString());
            // Import still needs a login while the licence is inactive: the anonymous client gets
            // 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await f.Client().PostAsJsonAsync("/api/license/import", new { content = "x" })).StatusCode);
            // An admin import of junk returns ok false, and the state stays Inactive.
            var imp = await (await f.Admin.PostAsJsonAsync("/api/license/import", new { content = "not a licence" })).Json();
            Assert.False(imp.GetProperty("ok").GetBoolean());
            Assert.Equal("Inactive", imp.GetProperty("state").GetString());
        }
        finally { AppFixture.SetLicense(f.Factory.Services, LicenseState.Active); }
    }
}
