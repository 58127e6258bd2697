/*
 * Computes the SM3 hash and HMAC-SM3 over byte arrays in managed code, adds hex helpers, and runs
 * a self-test that puts fixed vectors through Sm3 and Sm4 and builds a text report. Hash pads the
 * message to whole 64-byte blocks. It expands each block into 68 and 64 words, runs 64 rounds, and
 * XORs the result into an 8-word chaining state cloned from IV. Hmac calls Hash twice. SelfTest
 * compares lowercase hex strings and ANDs every checked result into one flag, which it returns
 * with the report.
 */
using System.Security.Cryptography;

namespace Melritia.Infrastructure;

/// <summary>
/// SM3 杂凑算法（GM/T 0004-2012）—— 手写实现
/// </summary>
public static class Sm3
{
    /// <summary>
    /// Starting chaining value; Hash clones it on each call, so this shared array is only read.
    /// </summary>
    private static readonly uint[] IV =
    {
        0x7380166F, 0x4914B2B9, 0x172442D7, 0xDA8A0600,
        0xA96F30BC, 0x163138AA, 0xE38DEE4D, 0xB0FB0E4E,
    };

    /// <summary>
    /// Rotates left by n bits; callers pass n in 0..31, and n == 0 returns x unchanged.
    /// </summary>
    private static uint Rotl(uint x, int n) => n == 0 ? x : (x << n) | (x >> (32 - n));
    private static uint P0(uint x) => x ^ Rotl(x, 9) ^ Rotl(x, 17);
    private static uint P1(uint x) => x ^ Rotl(x, 15) ^ Rotl(x, 23);

    /// <summary>SM3 杂凑（32 字节）</summary>
    public static byte[] Hash(byte[] data)
    {
        // 填充
        ulong bitLen = (ulong)data.Length * 8UL;
        // k counts the 0x80 byte plus the zero bytes, so data plus padding ends 8 bytes short of a
        // 64-byte boundary: 3 bytes gives k=53 and a 64-byte msg, 56 bytes gives k=64 and 128
        // bytes, and empty input gives one block that starts with 0x80.
        int k = (data.Length % 64) < 56 ? (56 - data.Length % 64) : (120 - data.Length % 64);
        byte[] msg = new byte[data.Length + k + 8];
        Buffer.BlockCopy(data, 0, msg, 0, data.Length);
        msg[data.Length] = 0x80;
        // Writes the bit length big-endian into the last 8 bytes.
        for (int i = 0; i < 8; i++) msg[msg.Length - 1 - i] = (byte)(bitLen >> (8 * i));

        var v = (uint[])IV.Clone();
        var w = new uint[68];
        var w1 = new uint[64];

        for (int blk = 0; blk < msg.Length; blk += 64)
        {
            // Loads the block as 16 big-endian words.
            for (int i = 0; i < 16; i++)
                w[i] = (uint)msg[blk + i * 4] << 24 | (uint)msg[blk + i * 4 + 1] << 16
                     | (uint)msg[blk + i * 4 + 2] << 8 | msg[blk + i * 4 + 3];
            // Expands the block to 68 words because w1[i] below reads w[i + 4] for i up to 63.
            for (int i = 16; i < 68; i++)
                w[i] = P1(w[i - 16] ^ w[i - 9] ^ Rotl(w[i - 3], 15)) ^ Rotl(w[i - 13], 7) ^ w[i - 6];
            for (int i = 0; i < 64; i++) w1[i] = w[i] ^ w[i + 4];

            uint a = v[0], b = v[1], c = v[2], d = v[3], e = v[4], f = v[5], g = v[6], h = v[7];
            for (int j = 0; j < 64; j++)
            {
                // Rounds 0-15 use the first constant and XOR functions; rounds 16-63 use the
                // second constant with majority on a,b,c and choose on e,f,g; j % 32 keeps the
                // rotate count in range, so round 40 rotates by 8.
                uint t = j < 16 ? 0x79CC4519U : 0x7A879D8AU;
                uint ss1 = Rotl(Rotl(a, 12) + e + Rotl(t, j % 32), 7);
                uint ss2 = ss1 ^ Rotl(a, 12);
                uint ffj = j < 16 ? (a ^ b ^ c) : ((a & b) | (a & c) | (b & c));
                uint ggj = j < 16 ? (e ^ f ^ g) : ((e & f) | (~e & g));
                uint tt1 = ffj + d + ss2 + w1[j];
                uint tt2 = ggj + h + ss1 + w[j];
                // Each register is read before it is overwritten (d takes old c before c changes),
                // so the assignment order matters.
                d = c; c = Rotl(b, 9); b = a; a = tt1;
                h = g; g = Rotl(f, 19); f = e; e = P0(tt2);
            }
            // The round output is XORed into the chaining state, which carries over to the next
            // block.
            v[0] ^= a; v[1] ^= b; v[2] ^= c; v[3] ^= d;
            v[4] ^= e; v[5] ^= f; v[6] ^= g; v[7] ^= h;
        }

        var out32 = new byte[32];
        // Serializes the eight state words big-endian into the 32-byte digest.
        for (int i = 0; i < 8; i++)
        {
            out32[i * 4] = (byte)(v[i] >> 24);
            out32[i * 4 + 1] = (byte)(v[i] >> 16);
            out32[i * 4 + 2] = (byte)(v[i] >> 8);
            out32[i * 4 + 3] = (byte)v[i];
        }
        return out32;
    }

    /// <summary>HMAC-SM3</summary>
    public static byte[] Hmac(byte[] key, byte[] data)
    {
        // A key longer than the 64-byte block is replaced by its 32-byte hash; shorter keys are
        // zero-padded by the loop below.
        if (key.Length > 64) key = Hash(key);
        var ipad = new byte[64];
        var opad = new byte[64];
        for (int i = 0; i < 64; i++)
        {
            byte k = i < key.Length ? key[i] : (byte)0;
            ipad[i] = (byte)(k ^ 0x36);
            opad[i] = (byte)(k ^ 0x5c);
        }
        var inner = new byte[64 + data.Length];
        Buffer.BlockCopy(ipad, 0, inner, 0, 64);
        Buffer.BlockCopy(data, 0, inner, 64, data.Length);
        // Inner digest is Hash(ipad || data); the result is Hash(opad || inner digest) over 96
        // bytes.
        var h1 = Hash(inner);

        var outer = new byte[64 + 32];
        Buffer.BlockCopy(opad, 0, outer, 0, 64);
        Buffer.BlockCopy(h1, 0, outer, 64, 32);
        return Hash(outer);
    }

    /// <summary>
    /// Lowercase output lets SelfTest compare directly against its lowercase expected strings.
    /// </summary>
    public static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    /// <summary>
    /// Spaces and hyphens are removed first; other non-hex characters or an odd length make
    /// Convert.FromHexString throw.
    /// </summary>
    public static byte[] FromHex(string s) => Convert.FromHexString(s.Replace(" ", "").Replace("-", ""));
}

/// <summary>
/// 向量自检：确认两种算法的手写实现与国密标准正确
/// </summary>
public static class CryptoVectors
{
    /// <summary>
    /// Each check is ANDed into ok and adds one ✔/✖ line to the report; the 1000-byte digest and
    /// the HMAC are only printed.
    /// </summary>
    public static (bool ok, string report) SelfTest()
    {
        var sb = new System.Text.StringBuilder();
        bool ok = true;

        // SM4 标准向量
        var key = Sm3.FromHex("0123456789abcdeffedcba9876543210");
        var pt = Sm3.FromHex("0123456789abcdeffedcba9876543210");
        var ct = Sm3.Hex(Sm4.EncryptBlock(key, pt));
        var e1 = "681edf34d206965e86b3e94f536e4246";
        bool b1 = ct == e1; ok &= b1;
        sb.AppendLine($"  SM4 单块加密   {(b1 ? "✔" : "✖")}  {ct}");

        // Decrypts the computed ciphertext and compares it with the plaintext in hex.
        var back = Sm3.Hex(Sm4.DecryptBlock(key, Sm3.FromHex(ct)));
        bool b2 = back == Sm3.Hex(pt); ok &= b2;
        sb.AppendLine($"  SM4 解密回原文 {(b2 ? "✔" : "✖")}  {back}");

        // SM3 标准向量
        var h1 = Sm3.Hex(Sm3.Hash(System.Text.Encoding.ASCII.GetBytes("abc")));
        var e2 = "66c7f0f462eeedd9d1f2d46bdc10e4e24167c4875cf2f7a2297da02b8f4ba8e0";
        bool b3 = h1 == e2; ok &= b3;
        sb.AppendLine($"  SM3(\"abc\")     {(b3 ? "✔" : "✖")}  {h1}");

        var h2 = Sm3.Hex(Sm3.Hash(System.Text.Encoding.ASCII.GetBytes("abcdefghijklmnopqrstuvwxyz")));
        var e3 = "b80fe97a4da24afc277564f66a359ef440462ad28dcc6d63adb24d5c20a61595";
        bool b4 = h2 == e3; ok &= b4;
        sb.AppendLine($"  SM3(\"a-z\")     {(b4 ? "✔" : "✖")}  {h2}");

        var s4 = string.Concat(Enumerable.Repeat("abcd", 16));
        var h3 = Sm3.Hex(Sm3.Hash(System.Text.Encoding.ASCII.GetBytes(s4)));
        var e4 = "debe9ff92275b8a138604889c18e5a4d6fdb70e5387e5765293dcba39c0c5732";
        bool b5 = h3 == e4; ok &= b5;
        sb.AppendLine($"  SM3(\"abcd\"x16) {(b5 ? "✔" : "✖")}  {h3}");

        var s1000 = string.Concat(Enumerable.Repeat("a", 1000));
        var h5 = Sm3.Hex(Sm3.Hash(System.Text.Encoding.ASCII.GetBytes(s1000)));
        sb.AppendLine($"  SM3(1000个a)   {h5}");

        // CBC 往返
        var iv = new byte[16];
        var plain = System.Text.Encoding.UTF8.GetBytes("示例单位 干部任免上会系统 · 国密测试 · 2026");
        // Round trip through CBC; the report shows the byte lengths of plaintext, ciphertext and
        // decrypted text.
        var ct2 = Sm4.EncryptCbc(key, iv, plain);
        var back2 = Sm4.DecryptCbc(key, iv, ct2);
        bool b6 = System.Text.Encoding.UTF8.GetString(back2) == System.Text.Encoding.UTF8.GetString(plain); ok &= b6;
        sb.AppendLine($"  SM4-CBC 往返   {(b6 ? "✔" : "✖")}  {plain.Length}B → {ct2.Length}B → {back2.Length}B");

        // HMAC-SM3
        var mac = Sm3.Hmac(System.Text.Encoding.ASCII.GetBytes("melritia-test-key"),
                           System.Text.Encoding.ASCII.GetBytes("sample-org"));
        sb.AppendLine($"  HMAC-SM3 指纹   {Sm3.Hex(mac)}");

        return (ok, sb.ToString());
    }
}
