namespace Melritia.Infrastructure.Licensing;

/// <summary>
/// 授权模块用到的国密杂凑辅助：SM3 摘要与 HMAC-SM3（基于手写的 <see cref="Sm3"/>）。
/// SM2 验签本身由 <see cref="LicenseVerifier"/> 借助 BouncyCastle 完成。
/// </summary>
public static class Sm2
{
    /// <summary>SM3 摘要（32 字节）</summary>
    public static byte[] Hash(byte[] data) => Sm3.Hash(data);

    /// <summary>HMAC-SM3(key, UTF-8(text))，小写十六进制</summary>
    public static string HmacHex(byte[] key, string text) => Sm3.Hex(Sm3.Hmac(key, System.Text.Encoding.UTF8.GetBytes(text)));
}
