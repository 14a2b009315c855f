/*
 * Stores courier credentials encrypted as text and reads them back. The AES-GCM key is 32 bytes,
 * taken from Couriers:CredentialKey as base64 or else derived with HKDF-SHA256 from the JWT
 * symmetric key. Protect serializes the record to JSON and encrypts it under a fresh nonce.
 * Unprotect reverses the layout and reattaches the settings, which are never serialized. The class
 * also issues random tokens and compares them in constant time.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;

namespace BusinessPlatform.Infrastructure.Courier;

/// <summary>Decrypted provider config — the transport covers every provider's parameters.</summary>
internal sealed record CourierCredentials(
    bool   Sandbox         = false,
    string? ApiKey         = null,
    string? SecretKey      = null,
    string? ClientId       = null,      // Pathao
    string? ClientSecret   = null,      // Pathao
    string? Username       = null,      // Pathao
    string? Password       = null,      // Pathao
    int?    PathaoStoreId  = null,      // Pathao
    string? AccessToken    = null,
    string? RedxPickupStoreId = null,
    string? RedxPortalPhone   = null,
    string? RedxPortalPassword = null)
{
    /// <summary>The program's settings, where the clients read the couriers' addresses
    /// (Couriers:Steadfast:BaseUrl, …); set by CourierSecrets when it reads the keys, never stored.</summary>
    [JsonIgnore] public IConfiguration? Settings { get; init; }
}

/// <summary>
/// Credentials at rest — AES-GCM under Couriers:CredentialKey, or else a key
/// HKDF'd from Aegis:Jwt:SymmetricKey under its own context.
/// </summary>
public sealed class CourierSecrets
{
    private const string Prefix = "v1:";
    private readonly byte[] _key;
    private readonly IConfiguration _config;

    public CourierSecrets(IConfiguration config)
    {
        _config = config;
        // A configured key takes precedence, and a value that is not base64 throws FormatException
        // here. The fallback is deterministic, so the same JWT key yields the same credential key
        // on every start.
        var configured = config["Couriers:CredentialKey"];
        _key = !string.IsNullOrWhiteSpace(configured)
            ? Convert.FromBase64String(configured)!
            : HKDF.DeriveKey(
                HashAlgorithmName.SHA256,
                Encoding.UTF8.GetBytes(config["Aegis:Jwt:SymmetricKey"] ?? throw new InvalidOperationException(
                    "Aegis:Jwt:SymmetricKey is required.")),
                outputLength: 32,
                salt: Encoding.UTF8.GetBytes("cytanex.couriers"),
                info: Encoding.UTF8.GetBytes("credentials.v1"));

        // Keys of any other length are rejected, for example a base64 value of 16 bytes.
        if (_key.Length != 32) throw new InvalidOperationException("Couriers:CredentialKey must be 32 bytes (base64).");
    }

    internal string Protect(CourierCredentials creds)
    {
        var plain  = JsonSerializer.SerializeToUtf8Bytes(creds);
        // A new random nonce on each call means protecting the same credentials twice gives
        // different strings.
        var nonce  = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag    = new byte[16];
        using var aes = new AesGcm(_key, 16);
        aes.Encrypt(nonce, plain, cipher, tag);

        // The layout is nonce at bytes 0–11, tag at 12–27, then ciphertext the same length as the
        // JSON. For example, 100 bytes of JSON make a 128-byte blob.
        var blob = new byte[nonce.Length + tag.Length + cipher.Length];
        var o = 0;
        nonce.CopyTo(blob, o);  o += nonce.Length;
        tag.CopyTo(blob, o);    o += tag.Length;
        cipher.CopyTo(blob, o);
        return Prefix + Convert.ToBase64String(blob);
    }

    internal CourierCredentials? Unprotect(string? stored)
    {
        // Null, empty or unprefixed values yield null rather than an exception.
        if (string.IsNullOrEmpty(stored) || !stored.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        try
        {
            var blob   = Convert.FromBase64String(stored[Prefix.Length..]);
            // Anything under 28 bytes cannot hold a nonce and a tag.
            if (blob.Length < 12 + 16) return null;
            var cipher = new byte[blob.Length - 12 - 16];
            using var aes = new AesGcm(_key, 16);
            // A wrong key or altered bytes fail the tag check and throw CryptographicException,
            // which becomes null below.
            aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), cipher);
            return JsonSerializer.Deserialize<CourierCredentials>(cipher) is { } c ? c with { Settings = _config } : null;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException) { return null; }
    }

    /// <summary>
    /// 32 random bytes give 64 lowercase hex characters.
    /// </summary>
    internal static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    /// <summary>Compares a presented token with the expected one in constant time.</summary>
    internal static bool SameToken(string? presented, string expected) =>
        presented is not null
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(presented), Encoding.UTF8.GetBytes(expected));
}
