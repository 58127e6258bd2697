/*
 * Decides whether the product runs as Active, ReadOnly or Inactive, and does all of the work for
 * one check inside a single lock in Refresh. Each Refresh reads up to three time anchors: a keyed
 * JSON file, a Windows registry value and a caller-supplied key/value store. It takes their
 * maximum as the last trusted time and compares the UTC clock against it to choose the time the
 * license is judged at. It then pushes the anchors forward, on the first call and afterwards no
 * more often than every ten minutes, and verifies license.lic through LicenseVerifier against the
 * machine code. The constructor and Import both end by calling Refresh, and Status hands back the
 * latest result.
 */
using System.Text.Json;

namespace Melritia.Infrastructure.Licensing;

/// <summary>
/// 判定许可证状态（锁内自包含：读锚→机器码→时钟判分支→授权文件）。
/// 判定时间取 UTC 当前；时间被调早超过 2 小时或超前超过 30 天时，按锚中的历史最大值判定并告警。
/// </summary>
public sealed class LicenseService
{
    private readonly string _dataDir;
    /// <summary>
    /// Optional getter and setter for an external key/value store, used as the third anchor and to
    /// record import details.
    /// </summary>
    private readonly Func<string, string>? _anchorGet;
    private readonly Action<string, string>? _anchorSet;
    private readonly object _sync = new();
    /// <summary>
    /// Last result of Refresh; it is replaced as a whole rather than changed, and read through
    /// Status under _sync.
    /// </summary>
    private LicenseStatus _status = new();
    /// <summary>
    /// UTC ticks of the last anchor write; it stays zero until the first Refresh, which forces that
    /// first write.
    /// </summary>
    private long _lastAnchorWriteTicks;
    /// <summary>
    /// Highest effective time seen by this process, so the effective time cannot move backwards
    /// even when every stored anchor is removed.
    /// </summary>
    private long _inMemoryMaxSeen;

    public DateTime LastRefreshUtc { get; private set; } = DateTime.MinValue;

    public LicenseService(string dataDir, Func<string, string>? anchorGet = null, Action<string, string>? anchorSet = null)
    {
        _dataDir = dataDir;
        _anchorGet = anchorGet;
        _anchorSet = anchorSet;
        Directory.CreateDirectory(_dataDir);
        // Runs a full check so that Status is filled before the constructor returns.
        Refresh();
    }

    public LicenseStatus Status { get { lock (_sync) return _status; } }

    public string LicensePath => Path.Combine(_dataDir, LicenseFileName);
    private string AnchorPath => Path.Combine(_dataDir, AnchorFileName);

    // === 锚：多处保存 + HMAC。任一处损坏/篡改 → 至少仍有一处生效（取多锚最大值）；多处皆失效才退回运行时钟。 ===
    public const string LicenseFileName = "license.lic";
    private const string AnchorFileName = "license.state";
    private const string RegPath = @"SOFTWARE\Melritia";
    private const string RegValue = "State";

    private sealed class AnchorState
    {
        [System.Text.Json.Serialization.JsonPropertyName("maxSeenUtc")] public long MaxSeenUtc { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("activatedUtc")] public long ActivatedUtc { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("serial")] public string Serial { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("machineCode")] public string MachineCode { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("clockBackCount")] public int ClockBackCount { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("lastBackUtc")] public long LastBackUtc { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("mac")] public string Mac { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("accumulatedMinutes")] public long AccumulatedMinutes { get; set; }

        /// <summary>
        /// Input to the anchor digest: every field except Mac, joined by '|' in a fixed order, so
        /// reordering or adding fields here makes every existing anchor file fail verification.
        /// </summary>
        public string Canonical() => string.Join('|', MaxSeenUtc, ActivatedUtc, Serial, MachineCode, ClockBackCount, LastBackUtc, AccumulatedMinutes);
    }

    private string MacOf(AnchorState s) => Sm2.HmacHex(AnchorKey, s.Canonical());

    /// <summary>
    /// A missing file returns null with tampered false, while a null result, a Mac mismatch
    /// (compared ignoring case) or any exception returns null with tampered true.
    /// </summary>
    private AnchorState? ReadAnchorFile(out bool tampered)
    {
        tampered = false;
        try
        {
            if (!File.Exists(AnchorPath)) return null;
            var st = System.Text.Json.JsonSerializer.Deserialize<AnchorState>(File.ReadAllText(AnchorPath, System.Text.Encoding.UTF8), LicenseJson.Options);
            if (st is null) { tampered = true; return null; }
            if (!string.Equals(st.Mac, MacOf(st), StringComparison.OrdinalIgnoreCase)) { tampered = true; return null; }
            return st;
        }
        catch { tampered = true; return null; }
    }

    private void WriteAnchorFile(AnchorState st)
    {
        // Mac is recomputed just before serializing so the stored digest matches the fields
        // written; write errors are ignored.
        try { st.Mac = MacOf(st); File.WriteAllText(AnchorPath, System.Text.Json.JsonSerializer.Serialize(st, LicenseJson.Options), new System.Text.UTF8Encoding(false)); }
        catch { }
    }

    private long? ReadRegistryAnchor()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // The value has the form "ticks:digest", with the digest taken over "REG|" plus the
            // tick count; any other shape, a non-numeric tick part or a digest mismatch yields
            // null.
            var raw = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\" + RegPath, RegValue, null)?.ToString();
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var parts = raw!.Split(':');
            if (parts.Length != 2) return null;
            if (!long.TryParse(parts[0], out var ticks)) return null;
            return string.Equals(Sm2.HmacHex(AnchorKey, $"REG|{ticks}"), parts[1], StringComparison.OrdinalIgnoreCase) ? ticks : null;
        }
        catch { return null; }
    }

    private void WriteRegistryAnchor(long ticks)
    {
        if (!OperatingSystem.IsWindows()) return;
        try { using var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegPath); k?.SetValue(RegValue, ticks + ":" + Sm2.HmacHex(AnchorKey, $"REG|{ticks}")); }
        catch { }
    }

    private long? ReadDbAnchor()
    {
        if (_anchorGet is null) return null;
        // Stored as a plain tick count under the key "LicenseMaxSeenAt"; an unparsable value or a
        // throwing callback yields null.
        try { return long.TryParse(_anchorGet("LicenseMaxSeenAt"), out var t) ? t : null; }
        catch { return null; }
    }

    private void WriteDbAnchor(long ticks)
    {
        if (_anchorSet is null) return;
        try { _anchorSet("LicenseMaxSeenAt", ticks.ToString()); } catch { }
    }
    private static readonly byte[] AnchorKey = Sm2.Hash(System.Text.Encoding.UTF8.GetBytes("<anchor-key-placeholder>"));

    public LicenseStatus Refresh()
    {
        lock (_sync)
        {
            LastRefreshUtc = DateTime.UtcNow;
            var st = ReadAnchorFile(out bool anchorTampered);
            // The machine code saved in the anchor is passed to MachineCode.Collect when it is
            // non-empty; otherwise null is passed.
            var mc = MachineCode.Collect(st?.MachineCode is { Length: > 0 } ? st.MachineCode : null);
            var now = DateTimeOffset.UtcNow;

            var anchors = new List<long>();
            if (st is not null) anchors.Add(st.MaxSeenUtc);
            var regTicks = ReadRegistryAnchor();
            if (regTicks.HasValue) anchors.Add(regTicks.Value);
            var dbTicks = ReadDbAnchor();
            if (dbTicks.HasValue) anchors.Add(dbTicks.Value);

            // With no anchor at all, priorMax is 0, the clock checks below are skipped and the
            // current clock is used as it is.
            long priorMax = anchors.Count == 0 ? 0L : anchors.Max();
            // Raises an alert when the file failed its check or the anchors disagree; for example,
            // file 100, registry 100 and store 90 give two distinct values.
            bool anchorAlert = anchorTampered || (anchors.Count > 0 && anchors.Distinct().Count() > 1);

            bool clockAlert = false;
            string alertText = "";
            bool ahead = false;
            long used = now.UtcTicks;
            if (priorMax > 0)
            {
                // Example: an anchor at 12:00 with the clock at 09:00 gives −3 h, which is below
                // −2 h, so the anchor time is used; a clock at 11:00 (−1 h) is tolerated and used.
                var delta = TimeSpan.FromTicks(now.UtcTicks - priorMax);
                if (delta < TimeSpan.FromHours(-2))
                {
                    clockAlert = true;
                    used = priorMax;
                    alertText = $"检测到系统时间被调早（判定时间按历史记录 {new DateTimeOffset(priorMax, TimeSpan.Zero).ToLocalTime():yyyy-MM-dd HH:mm}），" +
                                $"本机时间：{now.ToLocalTime():yyyy-MM-dd HH:mm}。授权不会因此延长。";
                }
                else if (delta > TimeSpan.FromDays(30))
                {
                    // A forward jump of more than 30 days, such as 40 days past the anchor, is
                    // also replaced by the anchor time and marked as ahead.
                    clockAlert = true;
                    used = priorMax;
                    ahead = true;
                    alertText = $"检测到系统时间异常（比历史记录超前 {(int)delta.TotalDays} 天），已按历史时间判定。请检查本机日期时间设置（常见原因是主板电池没电）。";
                }
            }

            used = new DateTimeOffset(used, TimeSpan.Zero).UtcTicks;

            // 进程内单调底线（锚被删改时的兜底）
            long effective = ahead ? Math.Max(priorMax, _inMemoryMaxSeen)
                                   : Math.Max(Math.Max(priorMax, now.UtcTicks), _inMemoryMaxSeen);
            // When the clock is ahead it is left out, so a forward jump does not raise the
            // anchors; otherwise effective is the largest of the anchors, the clock and the
            // in-process floor, and the floor is raised to it.
            _inMemoryMaxSeen = effective;

            // 刷新锚
            var nowState = st ?? new AnchorState();
            // Minutes since the stored MaxSeenUtc, taken before that field is overwritten; a
            // stored 10:00 with the clock at 10:25 gives 25.
            var deltaM = nowState.MaxSeenUtc > 0 && now.UtcTicks > nowState.MaxSeenUtc
                ? (now.UtcTicks - nowState.MaxSeenUtc) / TimeSpan.FromMinutes(1).Ticks : 0;
            nowState.MaxSeenUtc = effective;
            if (nowState.ActivatedUtc == 0) nowState.ActivatedUtc = now.UtcTicks;
            nowState.MachineCode = mc.Code;
            // Only gaps under 43,200 minutes (30 days) are added, so a 31-day gap adds nothing.
            if (deltaM > 0 && deltaM < 60 * 24 * 30) nowState.AccumulatedMinutes += deltaM; // 仅把正常流逝计入累计，防倒拨/快进刷水
            if (clockAlert) { nowState.ClockBackCount += 1; nowState.LastBackUtc = now.UtcTicks; }
            // The state is read again from disk on every call, so counter and minute changes last
            // only on a call that reaches this write.
            if (_lastAnchorWriteTicks == 0 || (now.UtcTicks - _lastAnchorWriteTicks) > TimeSpan.FromMinutes(10).Ticks)
            {
                WriteAnchorFile(nowState);
                WriteRegistryAnchor(effective);
                WriteDbAnchor(effective);
                _lastAnchorWriteTicks = now.UtcTicks;
            }

            // 授权文件
            if (!File.Exists(LicensePath))
                return _status = Mk(LicenseState.Inactive, "尚未导入许可证。请把本机机器码提供给服务方，导入 license.lic 后即可使用。");
            string content;
            try { content = File.ReadAllText(LicensePath, System.Text.Encoding.UTF8); }
            catch (Exception ex) { return _status = Mk(LicenseState.Inactive, "许可证文件读取失败：" + ex.Message); }

            // The check uses the code collected above, so a license issued for another machine
            // fails here with the verifier's reason.
            var v = VerifyContent(content, mc.Code);
            if (!v.Ok || v.Info is null)
                return _status = Mk(LicenseState.Inactive, v.Reason);

            var info = v.Info;
            nowState.Serial = info.Serial;
            var iss = info.IssuedAt.ToUniversalTime().UtcTicks;
            // The judged time is never earlier than the license's issue time.
            if (used < iss) used = iss;
            // Whole days left, rounded down: 2.9 days to expiry gives 2, and negative results are
            // clamped to 0.
            var days = (int)Math.Floor((info.ExpireAt.ToUniversalTime() - new DateTimeOffset(used, TimeSpan.Zero)).TotalDays);
            if (days < 0) days = 0;

            var usedAt = new DateTimeOffset(used, TimeSpan.Zero);
            // NotBefore is tested before expiry, and an expired license gives ReadOnly rather than
            // Inactive.
            if (usedAt < info.NotBefore.ToUniversalTime())
                return _status = Mk(LicenseState.Inactive, $"许可证尚未生效：生效日为 {info.NotBefore.ToLocalTime():yyyy-MM-dd HH:mm}。", info);
            if (usedAt > info.ExpireAt.ToUniversalTime())
                return _status = Mk(LicenseState.ReadOnly, $"授权已于 {info.ExpireAt.ToLocalTime():yyyy-MM-dd} 到期，当前为只读状态；导入新许可证后立即恢复。", info);

            return _status = Mk(LicenseState.Active, "", info, daysLeft: days);

            // Local helper that reads the current used value, the alerts and nowState; without
            // license info, Serial falls back to the anchor's value and ExpireAt stays null.
            LicenseStatus Mk(LicenseState state, string reason, LicenseInfo? info = null, int daysLeft = 0) => new()
            {
                State = state, MachineCode = mc.Code, Customer = info?.Customer ?? "", Serial = info?.Serial ?? nowState.Serial, PeriodText = info?.PeriodText ?? "",
                NotBefore = info?.NotBefore, ExpireAt = info?.ExpireAt, DaysLeft = daysLeft, Reason = reason, NowUsed = new DateTimeOffset(used, TimeSpan.Zero).ToLocalTime(),
                ClockAlert = clockAlert, ClockAlertText = alertText, AnchorAlert = anchorAlert, ClockBackCount = nowState.ClockBackCount,
                MachineDegraded = mc.Degraded
            };
        }
    }

    /// <summary>校验许可证内容与本机机器码。</summary>
    public static VerifyResult VerifyContent(string content, string currentMachineCode) =>
        LicenseVerifier.Verify(content, currentMachineCode);

    public (bool ok, string message) Import(string content)
    {
        // Collects the machine code without the anchor's stored value, unlike Refresh.
        var mc = MachineCode.Collect(null);
        var v = VerifyContent(content, mc.Code);
        // Invalid content is rejected before anything is written, so an existing license.lic is
        // kept.
        if (!v.Ok) return (false, v.Reason);
        LicenseStatus result;
        try { Directory.CreateDirectory(_dataDir); File.WriteAllText(LicensePath, content, new System.Text.UTF8Encoding(false)); }
        catch (Exception ex) { return (false, "许可证写入失败：" + ex.Message); }
        // Copies the serial, the customer and the local import time into the caller's store,
        // ignoring any failure there.
        try { _anchorSet?.Invoke("LicenseSerial", v.Info!.Serial); _anchorSet?.Invoke("LicenseCustomer", v.Info!.Customer); _anchorSet?.Invoke("LicenseActivatedAt", DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss")); } catch { }
        result = Refresh();
        // Once the file is written the flag is true whether Refresh reports Active, ReadOnly or
        // Inactive; only the message differs.
        return (result.State == LicenseState.Active ? (true, $"许可证导入成功，有效期至 {result.ExpireAt?.ToLocalTime().ToString("yyyy-MM-dd")}。") :
                result.State == LicenseState.ReadOnly ? (true, $"许可证已导入，但该许可证已于 {result.ExpireAt?.ToLocalTime().ToString("yyyy-MM-dd")} 到期，系统仍为只读状态。") :
                (true, $"许可证已导入，但当前不可用：{result.Reason}"));
    }
}

public enum LicenseState { Inactive = 0, Active = 1, ReadOnly = 2 }

public sealed class LicenseStatus
{
    public LicenseState State { get; init; }
    /// <summary>
    /// Display text, where any value other than Active or ReadOnly reads as not activated.
    /// </summary>
    public string StateText => State switch { LicenseState.Active => "正常", LicenseState.ReadOnly => "只读（授权已到期）", _ => "未激活" };
    public string MachineCode { get; init; } = "";
    public string Customer { get; init; } = "";
    public string Serial { get; init; } = "";
    public string PeriodText { get; init; } = "";
    public DateTimeOffset? NotBefore { get; init; }
    public DateTimeOffset? ExpireAt { get; init; }
    public int DaysLeft { get; init; }
    public string Reason { get; init; } = "";
    /// <summary>
    /// Time the check was judged at, shown in local time; after a clock alert it is the anchor time
    /// rather than the clock.
    /// </summary>
    public DateTimeOffset NowUsed { get; init; }
    public bool ClockAlert { get; init; }
    public string ClockAlertText { get; init; } = "";
    public bool AnchorAlert { get; init; }
    public int ClockBackCount { get; init; }
    public bool MachineDegraded { get; init; }

    /// <summary>供"版本信息"页显示授权详情。</summary>
    public LicenseInfo? ToInfo()
    {
        // ExpireAt is null whenever the status was built without license info, so no details come
        // back then; IssuedAt is not kept in the status and returns as MinValue.
        if (ExpireAt is null) return null;
        return new LicenseInfo { MachineCode = MachineCode, Customer = Customer, Serial = Serial, IssuedAt = DateTimeOffset.MinValue,
            NotBefore = NotBefore ?? DateTimeOffset.MinValue, ExpireAt = ExpireAt.Value, PeriodText = PeriodText };
    }
}
