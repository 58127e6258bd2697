/*
 * Derives a short, readable code from four host identifiers. Collect reads each one through Safe,
 * so a failing or missing source becomes an empty string and marks the result degraded instead of
 * throwing. The joined values are hashed, so a change to any of them, such as the host name or the
 * chosen network card, changes the code. When the result is degraded, a stored code passed in by
 * the caller replaces the computed one, while Parts still reports what was read this time.
 */
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Melritia.Infrastructure.Licensing;

/// <summary>
/// 本机机器码：采集无需管理员权限即可读取的 4 项标识（系统标识、网卡 MAC、处理器型号、主机名），
/// 按序以 '|' 连接后取 SM3，前 20 位大写十六进制每 4 位一组用 '-' 分隔，便于口头报读。
/// 有采集项取不到时为降级状态；此时若给出已保存的机器码，沿用已保存的。
/// </summary>
public sealed class MachineCode
{
    public string Code { get; private init; } = "";
    /// <summary>采集项（名称 → 值，按固定顺序；取不到为空串）</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Parts { get; private init; } = [];
    public bool Degraded { get; private init; }

    public static MachineCode Collect(string? stored = null)
    {
        var parts = new List<KeyValuePair<string, string>>
        {
            new("系统标识", Safe(SystemId)),
            new("网卡MAC", Safe(PrimaryMac)),
            new("处理器", Safe(CpuModel)),
            new("主机名", Safe(() => Environment.MachineName)),
        };
        bool degraded = parts.Any(p => p.Value.Length == 0);
        // Only the first 20 hex characters of the SM3 digest are kept; Chunk(4) makes five groups,
        // giving a 24-character code in the form XXXX-XXXX-XXXX-XXXX-XXXX.
        var hex = Convert.ToHexString(Sm3.Hash(Encoding.UTF8.GetBytes(string.Join('|', parts.Select(p => p.Value)))))[..20];
        var code = string.Join('-', hex.Chunk(4).Select(c => new string(c)));
        // A blank stored value is ignored, and the computed code is used even when degraded.
        return new MachineCode { Code = degraded && !string.IsNullOrWhiteSpace(stored) ? stored.Trim() : code, Parts = parts, Degraded = degraded };
    }

    /// <summary>
    /// Trims the value and maps null and any exception to an empty string.
    /// </summary>
    private static string Safe(Func<string?> read) { try { return read()?.Trim() ?? ""; } catch { return ""; } }

    /// <summary>Linux 的 machine-id；Windows 的 MachineGuid（普通用户可读）。</summary>
    private static string? SystemId()
    {
        if (OperatingSystem.IsWindows())
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return k?.GetValue("MachineGuid")?.ToString();
        }
        // Off Windows, the first of the two files with non-whitespace content wins; a read error
        // is caught by Safe.
        foreach (var p in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            if (File.Exists(p) && File.ReadAllText(p).Trim() is { Length: > 0 } id) return id;
        return null;
    }

    /// <summary>
    /// First physical NIC by name, so the choice does not depend on enumeration order. Link state
    /// is ignored (an unplugged cable keeps the code), and locally administered (random/virtual)
    /// addresses are skipped.
    /// </summary>
    private static string? PrimaryMac()
    {
        var mac = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) && IsPhysical(n))
            .OrderBy(n => n.Name, StringComparer.Ordinal)
            .Select(n => n.GetPhysicalAddress().GetAddressBytes())
            .FirstOrDefault(b => b.Length == 6 && (b[0] & 0x02) == 0 && b.Any(x => x != 0));
        // Formatted as uppercase hex pairs joined by ':'.
        return mac is null ? null : BitConverter.ToString(mac).Replace('-', ':');
    }

    private static bool IsPhysical(NetworkInterface n) => OperatingSystem.IsLinux()
        ? Directory.Exists($"/sys/class/net/{n.Name}/device")   // 只有真实设备才有 device 链接
        : !Regex.IsMatch(n.Description, @"virtual|vmware|hyper-v|vpn|bluetooth|pseudo|\b(tap|tun)\b", RegexOptions.IgnoreCase);

    private static string? CpuModel()
    {
        if (OperatingSystem.IsWindows())
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = hklm.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            return k?.GetValue("ProcessorNameString")?.ToString();
        }
        if (!File.Exists("/proc/cpuinfo")) return null;
        // x86 reports "model name"; many ARM kernels only report "Hardware".
        var kv = File.ReadLines("/proc/cpuinfo").Select(l => l.Split(':', 2)).Where(a => a.Length == 2).ToList();
        // Split(':', 2) keeps any colon inside the value; Safe trims the space that follows the
        // separator.
        return kv.FirstOrDefault(a => a[0].Trim() == "model name")?[1] ?? kv.FirstOrDefault(a => a[0].Trim() == "Hardware")?[1];
    }
}
