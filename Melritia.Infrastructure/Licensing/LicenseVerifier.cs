/*
 * Checks a license text against this machine and the vendor's SM2 key. Verify parses the JSON into
 * LicenseDoc, requires the four strings and a signature, and compares the machine codes after
 * normalizing both. It then rebuilds the signed text with Canonical and checks the signature with
 * the key loaded at type initialization. Each failure returns a VerifyResult with a reason and no
 * Info.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Melritia.Infrastructure.Licensing;

/// <summary>
/// 许可证验签（SM2，曲线 sm2p256v1）。许可证文本是一个 UTF-8 JSON 对象：
///   machineCode, customer, serial, periodText   字符串（必需，可为空串）
///   issuedAt, notBefore, expireAt               ISO 8601 时间，如 "2026-01-01T00:00:00+08:00"（必需）
///   signature                                   Base64 编码的 SM2 签名（DER：SEQUENCE { r, s }），
///                                               SM3 杂凑，用户 ID 取默认值 "1234567812345678"
/// 签名原文为下列 7 项按序以 '|' 连接后的 UTF-8 字节：
///   machineCode|customer|serial|periodText|issuedAt|notBefore|expireAt
/// 字符串项中的 '\' 写作 "\\"、'|' 写作 "\|"；时间项为 UTC Unix 秒（十进制整数）。
/// 校验顺序：解析 → 机器码 → 签名。
/// </summary>
public static class LicenseVerifier
{
    /// <summary>
    /// 服务方 SM2 公钥：曲线点的十六进制（04||X||Y 或压缩形式 02/03||X）。不随源码发布；
    /// 解不出合法曲线点时一律拒绝。
    /// </summary>
    private const string VendorPublicKey = "<vendor-sm2-public-key-placeholder>";

    /// <summary>
    /// Null when the hex does not decode to a usable point, which makes every Verify that reaches
    /// the signature step fail.
    /// </summary>
    private static readonly ECPublicKeyParameters? PublicKey = LoadKey(VendorPublicKey);

    /// <summary>
    /// JsonRequired makes a missing key throw, which Verify turns into the format failure; the
    /// strings stay nullable so an explicit null can be checked afterwards, and Signature is
    /// checked by hand.
    /// </summary>
    private sealed class LicenseDoc
    {
        [JsonRequired] public string? MachineCode { get; set; }
        [JsonRequired] public string? Customer { get; set; }
        [JsonRequired] public string? Serial { get; set; }
        [JsonRequired] public string? PeriodText { get; set; }
        [JsonRequired] public DateTimeOffset IssuedAt { get; set; }
        [JsonRequired] public DateTimeOffset NotBefore { get; set; }
        [JsonRequired] public DateTimeOffset ExpireAt { get; set; }
        public string? Signature { get; set; }
    }

    public static VerifyResult Verify(string content, string machineCode)
    {
        LicenseDoc? doc;
        // Any parse exception, including a malformed date, yields the same format message as a
        // missing field.
        try { doc = JsonSerializer.Deserialize<LicenseDoc>(content.Trim(), LicenseJson.Options); }
        catch (Exception) { doc = null; }
        // An explicit JSON null in a string field is treated like a missing field.
        if (doc is null || doc.MachineCode is null || doc.Customer is null || doc.Serial is null || doc.PeriodText is null)
            return Fail("许可证格式不正确：不是有效的许可证文件，或缺少必需字段。");
        if (string.IsNullOrWhiteSpace(doc.Signature))
            return Fail("许可证格式不正确：缺少签名。");

        // Example: "ab12-cd34 " and "AB12CD34" both normalize to AB12CD34 and match.
        if (Normalize(doc.MachineCode) != Normalize(machineCode))
            return Fail($"许可证不属于本机：许可证机器码为 {doc.MachineCode}，本机机器码为 {machineCode}。");

        if (PublicKey is null)
            return Fail("许可证签名无法验证：未配置服务方公钥。");
        // The signed text is rebuilt from the parsed values, so the times are compared as whole
        // Unix seconds: the same instant written with another offset verifies, and fractions of a
        // second are not covered.
        if (!VerifySignature(PublicKey, Canonical(doc), doc.Signature))
            return Fail("许可证签名无效：内容可能已被修改，或并非服务方签发。");

        // NotBefore and ExpireAt are copied out as they are; Verify does not compare them with the
        // clock.
        return new VerifyResult
        {
            Ok = true,
            Info = new LicenseInfo
            {
                MachineCode = doc.MachineCode, Customer = doc.Customer, Serial = doc.Serial, PeriodText = doc.PeriodText,
                IssuedAt = doc.IssuedAt, NotBefore = doc.NotBefore, ExpireAt = doc.ExpireAt,
            },
        };
    }

    private static VerifyResult Fail(string reason) => new() { Ok = false, Reason = reason };

    /// <summary>机器码比较时忽略大小写、空白与连字符。</summary>
    private static string Normalize(string code) =>
        new string(code.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()).ToUpperInvariant();

    private static string Canonical(LicenseDoc d)
    {
        // Backslash is escaped before '|' so the backslash added for a pipe is not doubled; a
        // customer A|B becomes A\|B.
        static string Esc(string s) => s.Replace("\\", "\\\\").Replace("|", "\\|");
        static string Sec(DateTimeOffset t) => t.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        return string.Join('|', Esc(d.MachineCode!), Esc(d.Customer!), Esc(d.Serial!), Esc(d.PeriodText!),
            Sec(d.IssuedAt), Sec(d.NotBefore), Sec(d.ExpireAt));
    }

    /// <summary>
    /// Bad Base64, a malformed signature or any other exception counts as an invalid signature.
    /// </summary>
    private static bool VerifySignature(ECPublicKeyParameters key, string text, string signatureBase64)
    {
        try
        {
            var sig = Convert.FromBase64String(signatureBase64.Trim());
            var msg = Encoding.UTF8.GetBytes(text);
            var signer = new SM2Signer();   // SM3 + 默认用户 ID
            signer.Init(false, key);
            signer.BlockUpdate(msg, 0, msg.Length);
            return signer.VerifySignature(sig);
        }
        catch (Exception) { return false; }
    }

    private static ECPublicKeyParameters? LoadKey(string hex)
    {
        try
        {
            var x9 = GMNamedCurves.GetByName("sm2p256v1");
            // DecodePoint rejects points that are not on the curve.
            var q = x9.Curve.DecodePoint(Sm3.FromHex(hex));
            // The point at infinity is refused too; any exception, such as bad hex, also yields
            // null.
            return q.IsInfinity ? null : new ECPublicKeyParameters(q, new ECDomainParameters(x9));
        }
        catch (Exception) { return null; }
    }
}
