/*
 * Hashes a password with a random 16-byte salt and 100,000 PBKDF2-SHA256 iterations. Verification
 * recomputes the hash using the salt, iteration count and length read back from the stored string.
 */
using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Salted PBKDF2 (SHA-256) password hashes, stored as "iterations.salt.hash" (Base64 parts).
/// </summary>
public class PasswordHasher
{
    private const int Iterations = 100_000;
    private const int SaltSize = 16;
    private const int HashSize = 32;

    public string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashSize);
        // For example "100000." followed by 24 Base64 characters of salt and 44 of hash. Base64
        // has no '.', so the split is unambiguous.
        return $"{Iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(hash)}";
    }

    public bool VerifyPassword(string password, string? passwordHash)
    {
        var parts = passwordHash?.Split('.');
        if (parts is not { Length: 3 } || !int.TryParse(parts[0], out var iterations))
            return false;

        var expected = Convert.FromBase64String(parts[2]);
        // Reading the count and length from the stored hash lets hashes made with other settings
        // still verify. Malformed Base64 throws FormatException.
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[1]), iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
