using System.Security.Cryptography;
using System.Text;

namespace LandeRia;

/// <summary>PBKDF2 (SHA-256) with a random salt per password; hash and salt are Base64.</summary>
public static class PasswordHasher
{
    /// <summary>
    /// Changing any of these makes every stored hash fail Verify, because the hash is not stored
    /// with them.
    /// </summary>
    private const int Iterations = 100_000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    public static (string Hash, string Salt) HashPassword(string password)
    {
        // A new random salt on every call means the same password gives a different hash each
        // time.
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        return (Convert.ToBase64String(Derive(password, salt)), Convert.ToBase64String(salt));
    }

    public static bool Verify(string password, string hash, string salt)
    {
        try
        {
            // The comparison time does not depend on where the bytes differ. A stored hash of
            // another length gives false.
            return CryptographicOperations.FixedTimeEquals(
                Derive(password, Convert.FromBase64String(salt)), Convert.FromBase64String(hash));
        }
        catch (FormatException)
        {
            // Bad Base64 in the stored hash or salt counts as a mismatch, not an error.
            return false;
        }
    }

    private static byte[] Derive(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
}
