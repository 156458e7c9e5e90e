/*
 * Makes random prefixed identifiers, normalizes names to trimmed invariant lowercase, and hashes
 * and checks secrets with salted PBKDF2-SHA256.
 */
using System.Security.Cryptography;

namespace GitManager.Core;

public static class IdGenerator
{
    /// <summary>
    /// 16 random bytes become 32 lowercase hex digits. Example: New("repo") gives "repo_" followed
    /// by 32 hex characters.
    /// </summary>
    public static string New(string prefix)
    {
        Span<byte> bytes = stackalloc byte[16]; RandomNumberGenerator.Fill(bytes);
        return prefix + "_" + Convert.ToHexString(bytes).ToLowerInvariant();
    }
}

public static class NameNormalizer
{
    public static string Normalize(string value) => value.Trim().ToLowerInvariant();
}

public static class PasswordHasher
{
    public const int DefaultIterations = 210000;
    public static PasswordHash HashSecret(string secret)
    {
        var salt = RandomNumberGenerator.GetBytes(32);
        // Uses a fresh 32-byte salt and a 32-byte key, stored as Base64 with the iteration count
        // so Verify can repeat the derivation.
        var hash = Rfc2898DeriveBytes.Pbkdf2(secret, salt, DefaultIterations, HashAlgorithmName.SHA256, 32);
        return new PasswordHash { Hash = Convert.ToBase64String(hash), Salt = Convert.ToBase64String(salt), Iterations = DefaultIterations, UpdatedAt = DateTimeOffset.UtcNow };
    }
    public static bool Verify(string secret, PasswordHash stored)
    {
        if (stored is null || !stored.Enabled || stored.HashAlgorithm != "PBKDF2-SHA256") return false;
        try
        {
            // Iterations outside 100000 to 10000000, a salt under 16 bytes, a hash not 32 bytes or
            // bad Base64 all give false. The final comparison takes the same time wherever the
            // bytes differ.
            if (stored.Iterations is < 100000 or > 10000000) return false;
            var salt = Convert.FromBase64String(stored.Salt); var expected = Convert.FromBase64String(stored.Hash);
            if (salt.Length < 16 || expected.Length != 32) return false;
            return CryptographicOperations.FixedTimeEquals(Rfc2898DeriveBytes.Pbkdf2(secret, salt, stored.Iterations, HashAlgorithmName.SHA256, expected.Length), expected);
        }
        catch (FormatException) { return false; }
    }
}
