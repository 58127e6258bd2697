/*
 * Fields of a license that passed both the machine-code and the signature checks; LicenseVerifier
 * fills it from the parsed document.
 */
namespace Melritia.Infrastructure.Licensing;

/// <summary>许可证内容（已验签的字段）。</summary>
public sealed class LicenseInfo
{
    public string MachineCode { get; set; } = "";
    public string Customer { get; set; } = "";
    public string Serial { get; set; } = "";
    public string PeriodText { get; set; } = "";
    public DateTimeOffset IssuedAt { get; set; }
    public DateTimeOffset NotBefore { get; set; }
    public DateTimeOffset ExpireAt { get; set; }
}
