namespace Melritia.Infrastructure.Licensing;

/// <summary>许可证校验结果：Ok 为 false 时 Reason 给出中文原因，Info 仅在通过时有值。</summary>
public sealed class VerifyResult
{
    public bool Ok { get; init; }
    public string Reason { get; init; } = "";
    public LicenseInfo? Info { get; init; }
}
