using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace BusinessPlatform.Infrastructure.GoogleDrive;

/// <summary>
/// The Drive link's secrets: the saved refresh token, encrypted (AES-GCM) and bound to its
/// business, and the signed <c>state</c> that carries the shop and user through Google's sign-in.
/// The key is GoogleDrive:TokenKey (32 bytes, base64), or else one derived from
/// Aegis:Jwt:SymmetricKey under its own context.
/// </summary>
public sealed class DriveSecrets
{
    private const string Prefix = "v1:";
    private static readonly TimeSpan StateLifetime = TimeSpan.FromMinutes(15);
    private readonly byte[] _key;

    public DriveSecrets(IConfiguration config)
    {
        var configured = config["GoogleDrive:TokenKey"];
        _key = !string.IsNullOrWhiteSpace(configured)
            ? Convert.FromBase64String(configured)
            : HKDF.DeriveKey(
                HashAlgorithmName.SHA256,
                Encoding.UTF8.GetBytes(config["Aegis:Jwt:SymmetricKey"] ?? throw new InvalidOperationException(
                    "Aegis:Jwt:SymmetricKey is required.")),
                outputLength: 32,
                salt: Encoding.UTF8.GetBytes("cytanex.google-drive"),
                info: Encoding.UTF8.GetBytes("drive.v1"));
        if (_key.Length != 32) throw new InvalidOperationException("GoogleDrive:TokenKey must be 32 bytes (base64).");
    }

    /// <summary>Encrypts a refresh token for one business; it opens for that business only.</summary>
    public string Protect(string token, Guid businessId)
    {
        var plain = Encoding.UTF8.GetBytes(token);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(_key, 16);
        aes.Encrypt(nonce, plain, cipher, tag, businessId.ToByteArray());
        return Prefix + Convert.ToBase64String(nonce.Concat(tag).Concat(cipher).ToArray());
    }

    /// <summary>The token, or null when nothing is stored or it cannot be opened for this business.</summary>
    public string? Unprotect(string? stored, Guid businessId)
    {
        if (string.IsNullOrEmpty(stored) || !stored.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        try
        {
            var blob = Convert.FromBase64String(stored[Prefix.Length..]);
            if (blob.Length < 12 + 16) return null;
            var plain = new byte[blob.Length - 28];
            using var aes = new AesGcm(_key, 16);
            aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), plain, businessId.ToByteArray());
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return null; }
    }

    /// <summary>"business.user.issued.signature": tells the callback which shop and user began the sign-in.</summary>
    public string SignState(Guid businessId, Guid userId, DateTimeOffset now)
    {
        var body = $"{businessId:N}.{userId:N}.{now.ToUnixTimeSeconds()}";
        return body + "." + Sign(body);
    }

    /// <summary>The shop and user of a state this server signed in the last fifteen minutes, else null.</summary>
    public (Guid BusinessId, Guid UserId)? VerifyState(string? state, DateTimeOffset now)
    {
        var parts = state?.Split('.');
        if (parts is not { Length: 4 }) return null;
        var body = string.Join('.', parts[..3]);
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(body)), Encoding.ASCII.GetBytes(parts[3])))
            return null;
        if (!Guid.TryParseExact(parts[0], "N", out var businessId) || !Guid.TryParseExact(parts[1], "N", out var userId)
            || !long.TryParse(parts[2], out var issued))
            return null;
        var age = now - DateTimeOffset.FromUnixTimeSeconds(issued);
        return age >= TimeSpan.Zero && age <= StateLifetime ? (businessId, userId) : null;
    }

    private string Sign(string body)
        => Convert.ToBase64String(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes("state:" + body)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
