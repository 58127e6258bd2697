/*
 * Hashes and verifies passwords with PBKDF2-SHA256, and checks password strength. Hash draws a
 * 16-byte random salt and stores the iteration count, the lowercase hex salt and the 32-byte hex
 * hash, joined by '$'. Verify splits that string and re-derives with the stored count and length.
 * It then compares in constant time, so records written with another iteration count still verify.
 */
using System.Security.Cryptography;
using System.Text;

namespace Melritia.Api.Auth;

/// <summary>
/// 口令哈希：PBKDF2-SHA256（口令随机盐 + 不可逆）
/// 格式：iterations$saltHex$hashHex。
/// </summary>
public static class PasswordHasher
{
    /// <summary>
    /// This is only the default for Hash; changing it leaves existing records verifiable because
    /// Verify reads the count from each record.
    /// </summary>
    public const int DefaultIterations = 60_000;

    /// <summary>生成加盐口令哈希。返回 (stored, saltHex)。</summary>
    public static (string Stored, string SaltHex) Hash(string password, int iterations = DefaultIterations)
    {
        var saltBytes = RandomNumberGenerator.GetBytes(16);
        var saltHex = Convert.ToHexString(saltBytes).ToLowerInvariant();
        var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), saltBytes, iterations, HashAlgorithmName.SHA256, 32);
        // The stored value looks like "60000$" plus 32 hex salt characters, then "$" plus 64 hex
        // hash characters. The salt hex is also returned on its own.
        return ($"{iterations}${saltHex}${Convert.ToHexString(hash).ToLowerInvariant()}", saltHex);
    }

    /// <summary>校验口令。</summary>
    public static bool Verify(string password, string stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return false;
        var parts = stored.Split('$');
        // A malformed record or a non-positive count returns false rather than throwing.
        if (parts.Length != 3 || !int.TryParse(parts[0], out var iter) || iter <= 0)
            return false;
        byte[] saltBytes, expected;
        try
        {
            // FromHexString throws on odd-length or non-hex text, and the catch turns that into
            // false.
            saltBytes = Convert.FromHexString(parts[1]);
            expected = Convert.FromHexString(parts[2]);
        }
        catch { return false; }
        // The output length is taken from the stored hash, so hashes of other lengths can still be
        // compared.
        var h = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), saltBytes, iter, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(h, expected);
    }

    /// <summary>强口令规则：长度 ≥8 且含大写、小写、数字、符号；返回失败则附带原因。</summary>
    public static (bool Ok, string Reason) CheckStrength(string pwd)
    {
        if (string.IsNullOrEmpty(pwd) || pwd.Length < 8) return (false, "口令长度不得少于 8 位");
        if (!pwd.Any(char.IsUpper)) return (false, "口令需包含大写字母");
        if (!pwd.Any(char.IsLower)) return (false, "口令需包含小写字母");
        if (!pwd.Any(char.IsDigit)) return (false, "口令需包含数字");
        // A symbol is any character that is neither a letter nor a digit, so a space qualifies.
        // Checks run in order, and only the first failure's reason is returned.
        if (!pwd.Any(c => !char.IsLetterOrDigit(c))) return (false, "口令需包含符号");
        return (true, "");
    }
}
