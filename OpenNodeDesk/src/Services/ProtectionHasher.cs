using System.Security.Cryptography;
using System.Text;

namespace OpenNodeDesk.Services;

/// <summary>
/// Hashes the startup-protection passphrase and its recovery code with PBKDF2-SHA256 and a random
/// salt. Only the Base64 salt and hash are stored, never the passphrase itself.
/// </summary>
public static class ProtectionHasher
{
    private const int SaltBytes = 16;
    private const int HashBytes = 32;
    private const int Iterations = 100_000;

    // No 0/O, 1/I/L: a code read off the screen and typed back cannot be misread.
    private const string RecoveryAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    private const int RecoveryGroups = 4;
    private const int RecoveryGroupLength = 4;

    public static (string Salt, string Hash) Create(string input)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Derive(input, salt);
        return (Convert.ToBase64String(salt), Convert.ToBase64String(hash));
    }

    /// <summary>
    /// A blank or non-Base64 salt or hash never verifies, so a damaged store cannot unlock with
    /// any input.
    /// </summary>
    public static bool Verify(string input, string salt, string hash)
    {
        if (string.IsNullOrWhiteSpace(salt) || string.IsNullOrWhiteSpace(hash))
        {
            return false;
        }

        byte[] saltBytes;
        byte[] expected;
        try
        {
            saltBytes = Convert.FromBase64String(salt);
            expected = Convert.FromBase64String(hash);
        }
        catch (FormatException)
        {
            return false;
        }

        // Fixed-time comparison, so the time taken does not tell how much of the hash matched.
        return CryptographicOperations.FixedTimeEquals(Derive(input, saltBytes), expected);
    }

    /// <summary>Random code in dash-separated groups, for example 7KQM-R2XD-HB9T-W4NP.</summary>
    public static string GenerateRecoveryCode()
    {
        var groups = new string[RecoveryGroups];
        for (int i = 0; i < RecoveryGroups; i++)
        {
            groups[i] = RandomNumberGenerator.GetString(RecoveryAlphabet, RecoveryGroupLength);
        }
        return string.Join("-", groups);
    }

    /// <summary>
    /// Drops spaces and dashes and upper-cases, so a code typed in lower case or grouped
    /// differently still matches the code that was hashed.
    /// </summary>
    public static string NormalizeRecoveryCode(string? code)
    {
        if (code is null)
        {
            return "";
        }

        var sb = new StringBuilder(code.Length);
        foreach (var c in code)
        {
            if (c == '-' || char.IsWhiteSpace(c)) continue;
            sb.Append(char.ToUpperInvariant(c));
        }
        return sb.ToString();
    }

    public static bool VerifyRecovery(string input, string salt, string hash) =>
        Verify(NormalizeRecoveryCode(input), salt, hash);

    private static byte[] Derive(string input, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(input, salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
}
