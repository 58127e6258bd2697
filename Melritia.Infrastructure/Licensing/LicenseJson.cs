/*
 * Case-insensitive names let camelCase keys such as machineCode bind to the PascalCase properties
 * LicenseVerifier deserializes.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Melritia.Infrastructure.Licensing;

/// <summary>锚文件与许可证文本共用的 JSON 选项：属性名不区分大小写，缩进输出，中文不转义。</summary>
public static class LicenseJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
