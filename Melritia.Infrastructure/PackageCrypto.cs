/*
 * Wraps a byte array in a self-describing encrypted package: a fixed 84-byte header followed by
 * ciphertext. Encode and Decode both call DeriveKeys with the master key and the package's salt,
 * so each side derives the same encryption key and MAC key. Encode writes every header field
 * before computing the MAC over header bytes [0,52) plus the ciphertext, then stores it at
 * [52,84). Decode checks the key length, magic, version and size bound, then recomputes and
 * compares the MAC before it decrypts, and finally checks the length. ReadHeader parses the same
 * fields without any MAC check, and SelfTest runs the whole pipeline on random data.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Melritia.Infrastructure;

/// <summary>
/// 数据包加密 —— 全栈入口。
///
/// 密钥模型：一把「主密钥」锁住一切。
///   用主密钥加密所有程序包和数据包 —— 客户拿到也看不进去
///   每个包都是「自洽」的 —— 长度、版本、校验内嵌在头部
///
/// 格式（自描述，84 字节头 + 密文）：
///   [0..8)   magic   "RMSPKG01"  —— 一眼看出是本系统的包
///   [8]      version　          —— 1
///   [9]      flags              —— 保留（如：含授权文件）
///   [10..12) 保留
///   [12..28) salt   16B 随机     → 每包独立子密钥，salt 不保密但绑定到密文
///   [28..44) IV     16B 随机     → 每包独立，同一明文两次加密结果不同
///   [44..52) plainSize           → 明文长度，解密后的长度必须与之一致
///   [52..84) HMAC   32B          → 覆盖 header[0,52)+密文，验不过直接拒，绝不解出半截密文
///   [84..]   SM4-CBC 密文
///
/// 认证加密方式：SM4-CBC + HMAC-SM3（先验 MAC，再解密）。
/// </summary>
public static class PackageCrypto
{
    public static readonly byte[] Magic = Encoding.ASCII.GetBytes("RMSPKG01");
    public const byte Version = 1;
    public const int HeaderSize = 84;
    public const int SaltSize = 16;
    public const int IvSize = 16;
    public const int HmacSize = 32;
    public const int MasterKeySize = 32;

    /// <summary>生成一把新主密钥。</summary>
    public static string NewMasterKeyBase64()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(MasterKeySize));

    /// ════════════════════════════════════════════════════
    /// 判断
    /// ════════════════════════════════════════════════════
    public static bool IsEncryptedPackage(byte[] head)
        => head.Length >= Magic.Length && head.AsSpan(0, Magic.Length).SequenceEqual(Magic);

    public static (bool encrypted, byte version, byte flags, long plainSize) ReadHeader(byte[] pkg)
    {
        // Packages shorter than the header or with the wrong magic give an all-false tuple instead
        // of throwing. Nothing here is authenticated, so the returned version and size are only as
        // reliable as the bytes passed in.
        if (pkg.Length < HeaderSize || !IsEncryptedPackage(pkg))
            return (false, 0, 0, 0);
        var version = pkg[8];
        var flags = pkg[9];
        var plainSize = BinaryPrimitives.ReadInt64BigEndian(pkg.AsSpan(44, 8));
        return (true, version, flags, plainSize);
    }

    /// ════════════════════════════════════════════════════
    /// 加密（服务器打包时用）
    /// ════════════════════════════════════════════════════
    public static byte[] Encode(byte[] plain, byte[] masterKey, byte flags = 0)
    {
        if (masterKey.Length != MasterKeySize)
            throw new ArgumentException($"主密钥必须 {MasterKeySize} 字节，实际 {masterKey.Length}");

        // A fresh salt and IV on each call give new subkeys and different ciphertext even for
        // identical input, which SelfTest's randomization check relies on.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var iv   = RandomNumberGenerator.GetBytes(IvSize);   // SM4-CBC 没有 GCM 那样的 12 字节 nonce

        var (encKey, macKey) = DeriveKeys(masterKey, salt);

        var ct = Sm4.EncryptCbc(encKey, iv, plain);

        // header 先写完（除 HMAC 外），再把密文接在后面一起计算 HMAC
        var pkg = new byte[HeaderSize + ct.Length];
        Buffer.BlockCopy(Magic, 0, pkg, 0, Magic.Length);
        pkg[8] = Version;
        pkg[9] = flags;
        // 保留 [10]~[12)
        Buffer.BlockCopy(salt, 0, pkg, 12, SaltSize);
        Buffer.BlockCopy(iv,   0, pkg, 28, IvSize);
        // The int length is stored as a big-endian Int64, the same width and byte order that
        // ReadHeader and Decode read back.
        BinaryPrimitives.WriteInt64BigEndian(pkg.AsSpan(44, 8), plain.Length);
        Buffer.BlockCopy(ct, 0, pkg, HeaderSize, ct.Length);

        // HMAC 覆盖 header[0,52) + 密文 —— 任何人改了长度/版本/salt/iv/密文都验不过
        var bind = new byte[52 + ct.Length];
        // Bytes [0,52) hold magic, version, flags, the reserved bytes, salt, IV and plainSize. The
        // MAC slot is not yet filled, so it is left out. For example, a 304-byte ciphertext gives
        // a 356-byte bind buffer and a 388-byte package.
        Buffer.BlockCopy(pkg, 0, bind, 0, 52);
        Buffer.BlockCopy(ct,  0, bind, 52, ct.Length);
        var mac = Sm3.Hmac(macKey, bind);
        // The MAC fills the last 32 header bytes, so 52 + HmacSize = 84 = HeaderSize.
        Buffer.BlockCopy(mac, 0, pkg, 52, HmacSize);

        return pkg;
    }

    /// ════════════════════════════════════════════════════
    /// 解密（客户端收到包后用）
    /// ════════════════════════════════════════════════════
    public static byte[] Decode(byte[] pkg, byte[] masterKey)
    {
        // A bad key length raises ArgumentException, while format and integrity failures raise
        // CryptographicException. Callers that catch only the latter will see the former
        // propagate.
        if (masterKey.Length != MasterKeySize)
            throw new ArgumentException("主密钥长度不正确");
        if (pkg.Length < HeaderSize || !IsEncryptedPackage(pkg))
            throw new CryptographicException("不是有效的数据包文件（魔数不匹配）");

        var version = pkg[8];
        if (version != Version)
            throw new CryptographicException($"数据包版本 {version} 不受支持（需要 {Version}）");

        var plainSize = BinaryPrimitives.ReadInt64BigEndian(pkg.AsSpan(44, 8));
        // Only sizes from 1 to 536870912 bytes (512 MiB) are accepted, so a header claiming zero
        // or a negative length is rejected before any key work is done.
        if (plainSize <= 0 || plainSize > 512 * 1024 * 1024L)
            throw new CryptographicException("头部记录的长度异常，文件可能已损坏");

        var salt = pkg.AsSpan(12, SaltSize).ToArray();
        var iv   = pkg.AsSpan(28, IvSize).ToArray();
        var mac  = pkg.AsSpan(52, HmacSize).ToArray();
        // Everything after byte 84 is taken as ciphertext, and this may be empty.
        var ct   = pkg.AsSpan(HeaderSize).ToArray();

        var (encKey, macKey) = DeriveKeys(masterKey, salt);

        // 先验 HMAC，再解密 —— 验不过绝不把密文喂给 SM4（padding oracle 防线）
        var bind = new byte[52 + ct.Length];
        Buffer.BlockCopy(pkg, 0, bind, 0, 52);
        Buffer.BlockCopy(ct,  0, bind, 52, ct.Length);
        // FixedTimeEquals takes the same time wherever the MACs differ. A wrong master key derives
        // a different macKey, so it fails here, before decryption.
        if (!CryptographicOperations.FixedTimeEquals(Sm3.Hmac(macKey, bind), mac))
            throw new CryptographicException("校验失败：密钥不匹配或文件已被篡改");

        var plain = Sm4.DecryptCbc(encKey, iv, ct);

        // 解密结果的长度必须与头部记录的 plainSize 一致
        if (plain.Length != plainSize)
            throw new CryptographicException($"长度校验失败：头部 {plainSize}，实际 {plain.Length}");

        return plain;
    }

    /// ════════════════════════════════════════════════════
    /// 从 masterKey + salt 派生两个独立子密钥
    ///   encKey = HMAC(masterKey, salt || 0x01)[0,16)  → SM4-128 只要 16 字节
    ///   macKey = HMAC(masterKey, salt || 0x02)        → SM3-HMAC 用 32 字节
    ///
    /// 不做密钥交换 —— 用一把主密钥，任何机器都能解开任何包。
    /// </summary>
    private static (byte[] encKey, byte[] macKey) DeriveKeys(byte[] masterKey, byte[] salt)
    {
        // Appending 0x01 here and 0x02 below makes two 17-byte inputs from a 16-byte salt, so the
        // two HMAC outputs and the keys taken from them differ.
        var s1 = new byte[salt.Length + 1]; Buffer.BlockCopy(salt, 0, s1, 0, salt.Length); s1[^1] = 0x01;
        var k1 = Sm3.Hmac(masterKey, s1);

        var s2 = new byte[salt.Length + 1]; Buffer.BlockCopy(salt, 0, s2, 0, salt.Length); s2[^1] = 0x02;
        var mac = Sm3.Hmac(masterKey, s2);

        // Only the first 16 bytes of k1 become the encryption key, while the MAC key keeps the
        // full HMAC output.
        return (k1[..16], mac);              // SM4-128 的子密钥只要 16 字节
    }

    /// ════════════════════════════════════════════════════
    /// 自检 —— 验包格式：往返、头部、篡改检测、错误密钥拒绝、两次结果不同
    /// </summary>
    public static (bool ok, string report) SelfTest()
    {
        var sb = new StringBuilder();
        var ok = true;

        var masterKey = RandomNumberGenerator.GetBytes(MasterKeySize);
        // 自检用较小的包
        var plain = new byte[300];
        RandomNumberGenerator.Fill(plain);

        // —— 包格式 ——
        var pkg = Encode(plain, masterKey);
        // This Decode is outside any try, so a failure in the round trip throws out of SelfTest
        // instead of being reported.
        var rt  = Decode(pkg, masterKey).AsSpan().SequenceEqual(plain);
        ok &= rt;
        sb.AppendLine($"  包格式 往返        {(rt ? "✔" : "✖")}  {plain.Length}B → {pkg.Length}B（头部 {HeaderSize}B）");

        var (enc, ver, flags, size) = ReadHeader(pkg);
        var hdrOk = enc && ver == Version && size == plain.Length;
        ok &= hdrOk;
        sb.AppendLine($"  包格式 头部        {(hdrOk ? "✔" : "✖")}  version={ver} flags={flags} plainSize={size}");

        var tampered = (byte[])pkg.Clone();
        // Flipping one bit of ciphertext byte 10 (package offset 94) changes MAC-covered data, so
        // Decode must throw.
        tampered[HeaderSize + 10] ^= 0x01;
        var tamperedRejected = false;
        try { Decode(tampered, masterKey); } catch (CryptographicException) { tamperedRejected = true; }
        ok &= tamperedRejected;
        sb.AppendLine($"  包格式 篡改检测    {(tamperedRejected ? "✔ 已拒绝" : "✖ 未拒绝")}");

        // The wrong key has the correct length, so rejection comes from the MAC check as a
        // CryptographicException, not from the length check's ArgumentException.
        var wrongKey = RandomNumberGenerator.GetBytes(MasterKeySize);
        var wrongRejected = false;
        try { Decode(pkg, wrongKey); } catch (CryptographicException) { wrongRejected = true; }
        ok &= wrongRejected;
        sb.AppendLine($"  包格式 错误密钥    {(wrongRejected ? "✔ 已拒绝" : "✖ 未拒绝")}");

        var pkg2 = Encode(plain, masterKey);
        // A second Encode of the same plaintext and key must differ because of the new salt and
        // IV.
        var varied = !pkg.AsSpan().SequenceEqual(pkg2);
        ok &= varied;
        sb.AppendLine($"  包格式 随机化      {(varied ? "✔ 两次密文不同" : "✖ 相同（salt/iv 固定了）")}");

        // ok is true only if all five checks passed, and the report has one line per check.
        return (ok, sb.ToString());
    }
}
