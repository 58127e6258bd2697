/*
 * Implements SM4 block encryption with single-block and CBC entry points. Every public call
 * expands the 16-byte key into 32 round keys with RoundKeys and then runs Crypt, which performs
 * the 32 rounds on one 16-byte block; decryption reuses the same rounds with the keys in reverse
 * order. EncryptCbc pads with PKCS#7 and chains each block into the next, and DecryptCbc undoes
 * the chaining, then checks and strips the padding. No state is shared between calls.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Melritia.Infrastructure;

/// <summary>
/// SM4 分组密码（GB/T 32907-2016）—— 手写实现，128 位密钥、128 位分组，CBC 模式 + PKCS#7 填充
/// </summary>
public static class Sm4
{
    /// <summary>
    /// Byte substitution table used by Tau; it is indexed by one byte, so any value 0–255 is a
    /// valid index.
    /// </summary>
    private static readonly byte[] Sbox =
    {
        0xd6, 0x90, 0xe9, 0xfe, 0xcc, 0xe1, 0x3d, 0xb7, 0x16, 0xb6, 0x14, 0xc2, 0x28, 0xfb, 0x2c, 0x05,
        0x2b, 0x67, 0x9a, 0x76, 0x2a, 0xbe, 0x04, 0xc3, 0xaa, 0x44, 0x13, 0x26, 0x49, 0x86, 0x06, 0x99,
        0x9c, 0x42, 0x50, 0xf4, 0x91, 0xef, 0x98, 0x7a, 0x33, 0x54, 0x0b, 0x43, 0xed, 0xcf, 0xac, 0x62,
        0xe4, 0xb3, 0x1c, 0xa9, 0xc9, 0x08, 0xe8, 0x95, 0x80, 0xdf, 0x94, 0xfa, 0x75, 0x8f, 0x3f, 0xa6,
        0x47, 0x07, 0xa7, 0xfc, 0xf3, 0x73, 0x17, 0xba, 0x83, 0x59, 0x3c, 0x19, 0xe6, 0x85, 0x4f, 0xa8,
        0x68, 0x6b, 0x81, 0xb2, 0x71, 0x64, 0xda, 0x8b, 0xf8, 0xeb, 0x0f, 0x4b, 0x70, 0x56, 0x9d, 0x35,
        0x1e, 0x24, 0x0e, 0x5e, 0x63, 0x58, 0xd1, 0xa2, 0x25, 0x22, 0x7c, 0x3b, 0x01, 0x21, 0x78, 0x87,
        0xd4, 0x00, 0x46, 0x57, 0x9f, 0xd3, 0x27, 0x52, 0x4c, 0x36, 0x02, 0xe7, 0xa0, 0xc4, 0xc8, 0x9e,
        0xea, 0xbf, 0x8a, 0xd2, 0x40, 0xc7, 0x38, 0xb5, 0xa3, 0xf7, 0xf2, 0xce, 0xf9, 0x61, 0x15, 0xa1,
        0xe0, 0xae, 0x5d, 0xa4, 0x9b, 0x34, 0x1a, 0x55, 0xad, 0x93, 0x32, 0x30, 0xf5, 0x8c, 0xb1, 0xe3,
        0x1d, 0xf6, 0xe2, 0x2e, 0x82, 0x66, 0xca, 0x60, 0xc0, 0x29, 0x23, 0xab, 0x0d, 0x53, 0x4e, 0x6f,
        0xd5, 0xdb, 0x37, 0x45, 0xde, 0xfd, 0x8e, 0x2f, 0x03, 0xff, 0x6a, 0x72, 0x6d, 0x6c, 0x5b, 0x51,
        0x8d, 0x1b, 0xaf, 0x92, 0xbb, 0xdd, 0xbc, 0x7f, 0x11, 0xd9, 0x5c, 0x41, 0x1f, 0x10, 0x5a, 0xd8,
        0x0a, 0xc1, 0x31, 0x88, 0xa5, 0xcd, 0x7b, 0xbd, 0x2d, 0x74, 0xd0, 0x12, 0xb8, 0xe5, 0xb4, 0xb0,
        0x89, 0x69, 0x97, 0x4a, 0x0c, 0x96, 0x77, 0x7e, 0x65, 0xb9, 0xf1, 0x09, 0xc5, 0x6e, 0xc6, 0x84,
        0x18, 0xf0, 0x7d, 0xec, 0x3a, 0xdc, 0x4d, 0x20, 0x79, 0xee, 0x5f, 0x3e, 0xd7, 0xcb, 0x39, 0x48,
    };

    /// <summary>
    /// Four fixed words XORed into the key words before expansion.
    /// </summary>
    private static readonly uint[] FK = { 0xa3b1bac6, 0x56aa3350, 0x677d9197, 0xb27022dc };

    /// <summary>CK[i] 的第 j 字节为 (4i+j)·7 mod 256。</summary>
    private static readonly uint[] CK = Enumerable.Range(0, 32).Select(i =>
        (uint)((4 * i * 7) & 0xff) << 24 | (uint)(((4 * i + 1) * 7) & 0xff) << 16
      | (uint)(((4 * i + 2) * 7) & 0xff) << 8 | (uint)(((4 * i + 3) * 7) & 0xff)).ToArray();

    /// <summary>
    /// Callers pass shift counts from 2 to 24, all within 1–31.
    /// </summary>
    private static uint Rotl(uint x, int n) => (x << n) | (x >> (32 - n));

    /// <summary>非线性变换 τ：四个字节分别过 S 盒。</summary>
    private static uint Tau(uint a) =>
        (uint)Sbox[a >> 24] << 24 | (uint)Sbox[(a >> 16) & 0xff] << 16 | (uint)Sbox[(a >> 8) & 0xff] << 8 | Sbox[a & 0xff];

    /// <summary>
    /// Round-function transform: S-box substitution, then XOR with four rotations of the result.
    /// </summary>
    private static uint T(uint x) { var b = Tau(x); return b ^ Rotl(b, 2) ^ Rotl(b, 10) ^ Rotl(b, 18) ^ Rotl(b, 24); }
    /// <summary>
    /// Key-schedule transform: substitution, then two rotations instead of T's four.
    /// </summary>
    private static uint TKey(uint x) { var b = Tau(x); return b ^ Rotl(b, 13) ^ Rotl(b, 23); }

    /// <summary>密钥扩展，得到 32 个轮密钥（加密顺序）。</summary>
    private static uint[] RoundKeys(byte[] key)
    {
        // Checked here, so every entry point, EncryptBlock and DecryptBlock included, rejects a
        // wrong key length.
        if (key.Length != 16) throw new ArgumentException($"SM4 密钥必须 16 字节，实际 {key.Length}");
        // The first four slots hold the masked key and the other 32 hold the generated words; each
        // new word uses the previous four, and rk[i] equals k[i + 4].
        var k = new uint[36];
        for (int i = 0; i < 4; i++) k[i] = BinaryPrimitives.ReadUInt32BigEndian(key.AsSpan(i * 4)) ^ FK[i];
        var rk = new uint[32];
        for (int i = 0; i < 32; i++) rk[i] = k[i + 4] = k[i] ^ TKey(k[i + 1] ^ k[i + 2] ^ k[i + 3] ^ CK[i]);
        return rk;
    }

    /// <summary>32 轮迭代 + 反序变换；解密只是轮密钥倒序使用。</summary>
    private static void Crypt(uint[] rk, bool decrypt, ReadOnlySpan<byte> input, Span<byte> output)
    {
        // Block words are read big-endian, the same way they are written back.
        uint x0 = BinaryPrimitives.ReadUInt32BigEndian(input), x1 = BinaryPrimitives.ReadUInt32BigEndian(input[4..]),
             x2 = BinaryPrimitives.ReadUInt32BigEndian(input[8..]), x3 = BinaryPrimitives.ReadUInt32BigEndian(input[12..]);
        for (int i = 0; i < 32; i++)
        {
            // Decryption walks rk from the last key to the first; otherwise the loop is identical.
            var x4 = x0 ^ T(x1 ^ x2 ^ x3 ^ rk[decrypt ? 31 - i : i]);
            x0 = x1; x1 = x2; x2 = x3; x3 = x4;
        }
        // The last four state words are written in reverse order, which is the final reverse
        // transformation.
        BinaryPrimitives.WriteUInt32BigEndian(output, x3);
        BinaryPrimitives.WriteUInt32BigEndian(output[4..], x2);
        BinaryPrimitives.WriteUInt32BigEndian(output[8..], x1);
        BinaryPrimitives.WriteUInt32BigEndian(output[12..], x0);
    }

    /// <summary>
    /// Expands the key on every call, so encrypting many single blocks repeats the key expansion
    /// each time.
    /// </summary>
    private static byte[] Block(byte[] key, byte[] block, bool decrypt)
    {
        if (block.Length != 16) throw new ArgumentException($"SM4 分组必须 16 字节，实际 {block.Length}");
        var o = new byte[16];
        Crypt(RoundKeys(key), decrypt, block, o);
        return o;
    }

    /// <summary>单块加密（16 字节）</summary>
    public static byte[] EncryptBlock(byte[] key, byte[] block) => Block(key, block, false);

    /// <summary>单块解密（16 字节）</summary>
    public static byte[] DecryptBlock(byte[] key, byte[] block) => Block(key, block, true);

    /// <summary>SM4-CBC 加密，PKCS#7 填充：密文长度总是 16 的倍数，且至少比明文多 1 字节。</summary>
    public static byte[] EncryptCbc(byte[] key, byte[] iv, byte[] data)
    {
        if (iv.Length != 16) throw new ArgumentException($"IV 必须 16 字节，实际 {iv.Length}");
        var rk = RoundKeys(key);
        // Padding is always added: 0 input bytes give 16 bytes of 0x10, 15 give one 0x01, 16 give
        // a full extra block, and 17 give 15 bytes of 0x0F.
        int pad = 16 - data.Length % 16;
        var buf = new byte[data.Length + pad];
        Buffer.BlockCopy(data, 0, buf, 0, data.Length);
        buf.AsSpan(data.Length).Fill((byte)pad);

        // Copied so the chaining updates never write into the caller's IV array.
        var prev = (byte[])iv.Clone();
        var tmp = new byte[16];
        for (int off = 0; off < buf.Length; off += 16)
        {
            for (int i = 0; i < 16; i++) tmp[i] = (byte)(buf[off + i] ^ prev[i]);
            // Writing straight into buf works because this block's plaintext is already combined
            // into tmp.
            Crypt(rk, false, tmp, buf.AsSpan(off, 16));
            // The ciphertext just written becomes the chaining value for the next block.
            buf.AsSpan(off, 16).CopyTo(prev);
        }
        return buf;
    }

    /// <summary>SM4-CBC 解密，去掉 PKCS#7 填充后返回原文；长度或填充不对抛 CryptographicException。</summary>
    public static byte[] DecryptCbc(byte[] key, byte[] iv, byte[] data)
    {
        if (iv.Length != 16) throw new ArgumentException($"IV 必须 16 字节，实际 {iv.Length}");
        // Empty or ragged input is rejected before any key work.
        if (data.Length == 0 || data.Length % 16 != 0)
            throw new CryptographicException($"密文长度 {data.Length} 不是 16 的正整数倍");
        var rk = RoundKeys(key);
        var buf = new byte[data.Length];
        // Output goes to a separate buffer because the original ciphertext blocks are still needed
        // for chaining.
        for (int off = 0; off < data.Length; off += 16)
        {
            Crypt(rk, true, data.AsSpan(off, 16), buf.AsSpan(off, 16));
            // The previous ciphertext block (or the IV for the first block) is XORed in after decryption.
            for (int i = 0; i < 16; i++) buf[off + i] ^= off == 0 ? iv[i] : data[off - 16 + i];
        }

        // The last byte gives the pad length, which must be 1–16 and repeated in each of the last
        // pad bytes; for example, plaintext ending 03 03 03 loses those three bytes.
        int pad = buf[^1];
        bool bad = pad < 1 || pad > 16;
        for (int i = 1; !bad && i <= pad; i++) bad = buf[^i] != pad;
        if (bad) throw new CryptographicException("填充错误：密钥不正确或数据已损坏");
        // A pad of 16 removes a whole block, so a 16-byte ciphertext that holds only padding
        // returns an empty array.
        return buf[..^pad];
    }
}
