using System.Security.Cryptography;
using System.Text;
using FenteBex.MAUI.Shared.Data;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>PIN hashing settings.</summary>
public sealed class PosPinOptions
{
    /// <summary>Algorithm used to hash the PIN.</summary>
    public const string Algorithm = "PBKDF2-SHA256";

    /// <summary>Number of PBKDF2 iterations.</summary>
    public int Iterations { get; set; } = 210_000;
}

/// <summary>PBKDF2-SHA256: 16 B salt, 32 B hash, both as base64.</summary>
public static class PosPinHasher
{
    public const int SaltBytes = 16;
    public const int HashBytes = 32;

    public static (string Hash, string Salt) Hash(string pin, int iterations)
    {
        // A fresh random salt per call means hashing the same PIN twice gives different pairs, so
        // both Hash and Salt must be stored.
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var derived = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(pin), salt, iterations, HashAlgorithmName.SHA256, HashBytes);
        return (Convert.ToBase64String(derived), Convert.ToBase64String(salt));
    }

    /// <summary>
    /// The iteration count must equal the one used when hashing, or a correct PIN will not verify.
    /// </summary>
    public static bool Verify(string pin, string hashBase64, string saltBase64, int iterations)
    {
        try
        {
            var expected = Convert.FromBase64String(hashBase64);
            var derived = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(pin), Convert.FromBase64String(saltBase64),
                iterations, HashAlgorithmName.SHA256, expected.Length);
            // The fixed-time comparison keeps the time taken from depending on how many leading
            // bytes match.
            return CryptographicOperations.FixedTimeEquals(derived, expected);
        }
        // Corrupt base64 in the file must not crash the login — it counts as a "wrong PIN".
        catch (FormatException) { return false; }
    }
}

/// <summary>User entry in the administration screen.</summary>
public sealed class PosUserInput
{
    public int? Id { get; set; }
    public string Name { get; set; } = "";
    public PosRole Role { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>PIN entered in the UI.</summary>
    public string Pin { get; set; }
}

public sealed record PosLoginResult(
    PosLoginStatus Status, PosUserInfo User, string Message, DateTime? LockedUntil = null)
{
    public bool Ok => Status == PosLoginStatus.Ok;
}

public sealed record PosApproval(PosUserInfo Manager, PosPermission Permission, DateTime AtUtc);
