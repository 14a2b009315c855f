using Aegis.Security.Core.Abstractions;
using System.Security.Cryptography;
using System.Text;

namespace Aegis.Security.Infrastructure.Security;

/// <summary>
/// PBKDF2-SHA512 password hasher. Self-describing encoded form that carries its iteration count,
/// so hashes verify with the count they were made with; <see cref="NeedsRehash"/> flags hashes
/// that are not in this format.
/// </summary>
public sealed class Pbkdf2PasswordHasher : IPasswordHasher
{
    /// <summary>PBKDF2 iteration count new hashes are derived with.</summary>
    private const int Iterations = 210_000;
    /// <summary>Salt size in bytes.</summary>
    private const int SaltBytes = 16;
    /// <summary>Output hash size in bytes.</summary>
    private const int HashBytes = 64;
    /// <summary>Encoded-string prefix: algorithm.</summary>
    private const string Prefix = "$pbkdf2-sha512";

    public string Hash(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(SaltBytes);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA512, HashBytes);
        return $"{Prefix}$i={Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public bool Verify(string password, string encoded)
    {
        if (string.IsNullOrWhiteSpace(encoded) || !encoded.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        var parts = encoded.Split('$', StringSplitOptions.RemoveEmptyEntries);
        // expect: [pbkdf2-sha512, i=N, saltB64, hashB64]
        if (parts.Length < 4) return false;
        // This assumes the segment starts with "i=". A bad or missing number throws here instead
        // of returning false, because this line is outside the try.
        int iter = int.Parse(parts[1][2..]);
        byte[] salt, expected;
        try { salt = Convert.FromBase64String(parts[2]); expected = Convert.FromBase64String(parts[3]); }
        catch { return false; }
        // The iteration count and output length come from the stored hash, so older hashes still
        // verify with the settings they were made with.
        byte[] computed = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iter, HashAlgorithmName.SHA512, expected.Length);
        return CryptographicOperations.FixedTimeEquals(computed, expected);
    }

    /// <summary>
    /// Only the prefix is checked; a PBKDF2 hash with a lower iteration count is not flagged.
    /// </summary>
    public bool NeedsRehash(string encoded) => string.IsNullOrWhiteSpace(encoded) || !encoded.StartsWith(Prefix, StringComparison.Ordinal);
}
