using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BusinessPlatform.Desktop.Sync;

/// <summary>The v1 scheme's failure reasons, and the machine codes they're reported in.</summary>
public enum LanHubSignFailure
{
    None,
    BadSignature,
    ClockSkew,
}

/// <summary>
/// Hub keys, device keys, and the HMAC signing of LAN hub requests and responses.
/// </summary>
public static class LanHubSigning
{
    private const string RequestVersion = "BLH1";
    private const string ResponseVersion = "BLH1R";

    /// <summary>A hub key is 32 bytes (256-bit HMAC).</summary>
    public const int KeyBytes = 32;

    /// <summary>The per-device salts mixed into the device-key derivation below are 16 bytes.</summary>
    public const int SaltBytes = 16;

    /// <summary>How far a request's timestamp may be from the hub's clock, either way.</summary>
    public static readonly TimeSpan ClockWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// 5 minutes is 300000 ms.
    /// </summary>
    private static readonly long ClockWindowMs = (long)ClockWindow.TotalMilliseconds;

    // ---- canonical strings
    public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>The wire spelling of a rejection: <c>bad_signature</c> or <c>clock_skew</c>.</summary>
    public static string Code(this LanHubSignFailure failure) => failure switch
    {
        LanHubSignFailure.BadSignature => "bad_signature",
        LanHubSignFailure.ClockSkew => "clock_skew",
        _ => null,
    };

    /// <summary>Lowercase hex SHA-256 of the request body; the hash of no bytes when there is no body.</summary>
    public static string BodyDigest(ReadOnlySpan<byte> body) => Convert.ToHexStringLower(SHA256.HashData(body));

    /// <summary>Method, path-and-query, device, business, timestamp, nonce, and the body's hash — all of them, so nothing on the request can be altered under a valid signature.</summary>
    public static string RequestCanonical(string method, string pathAndQuery, string deviceId, Guid businessId, long timestampMs, string nonce, ReadOnlySpan<byte> body)
        => Lines(RequestVersion, method.ToUpperInvariant(), pathAndQuery, deviceId, businessId.ToString("D"),
            timestampMs.ToString(CultureInfo.InvariantCulture), nonce, BodyDigest(body));

    /// <summary>Status and body hash are signed, and each response pairs with its request by nonce.</summary>
    public static string ResponseCanonical(string nonce, int status, string contentDigest)
        => Lines(ResponseVersion, nonce, status.ToString(CultureInfo.InvariantCulture), contentDigest);

    /// <summary>
    /// Throws on a null or wrong-length key, unlike the Verify methods, which return false.
    /// </summary>
    public static string SignRequest(byte[] key, string method, string pathAndQuery, string deviceId, Guid businessId, long timestampMs, string nonce, ReadOnlySpan<byte> body)
        => Mac(RequireKey(key), RequestCanonical(method, pathAndQuery, deviceId, businessId, timestampMs, nonce, body));

    public static string SignResponse(byte[] key, string nonce, int status, string contentDigest)
        => Mac(RequireKey(key), ResponseCanonical(nonce, status, contentDigest));

    public static bool VerifyRequestSignature(byte[] key, string method, string pathAndQuery, string deviceId, Guid businessId, long timestampMs, string nonce, string signature, ReadOnlySpan<byte> body)
    {
        // A wrong-length key can never have produced a valid mac.
        if (key == null || key.Length != KeyBytes || !IsToken(method, SaltBytes) || !IsToken(pathAndQuery, 2048) ||
            !IsToken(deviceId, 64) || !IsToken(nonce, 64)) return false;
        return Verify(key, RequestCanonical(method, pathAndQuery, deviceId, businessId, timestampMs, nonce, body), signature);
    }

    public static bool VerifyResponse(byte[] key, string nonce, int status, string contentDigest, string signature)
    {
        // A content digest longer than 64 characters, such as anything but a 64-character hex
        // SHA-256, is refused.
        if (key == null || key.Length != KeyBytes || !IsToken(nonce, 64) || !IsToken(contentDigest, 64)) return false;
        return Verify(key, ResponseCanonical(nonce, status, contentDigest), signature);
    }

    // ---- request verification: the LAN gate's single entry point for hub authentication
    //
    // Signature before nonce: checking the nonce first would let unauthenticated traffic fill the
    // nonce cache.
    public static LanHubSignFailure VerifyRequest(byte[] key, string method, string pathAndQuery, string deviceId,
        string businessId, string timestamp, string nonce, string signature, ReadOnlySpan<byte> body,
        long nowMs, LanHubNonceCache nonces)
    {
        // Malformed input is reported as a bad signature, not a separate reason, so callers only
        // ever see the two codes.
        if (string.IsNullOrEmpty(method) || string.IsNullOrEmpty(pathAndQuery) || !IsToken(deviceId, 64) ||
            !IsToken(nonce, 64) || !IsToken(timestamp, 20) || !Guid.TryParse(businessId, out var id) ||
            !long.TryParse(timestamp, NumberStyles.None, CultureInfo.InvariantCulture, out var ms))
            return LanHubSignFailure.BadSignature;
        if (!VerifyRequestSignature(key, method, pathAndQuery, deviceId, id, ms, nonce, signature, body))
            return LanHubSignFailure.BadSignature;
        long skew;
        // A huge timestamp could overflow the subtraction; checked turns that into a skew
        // rejection instead of a wrapped value.
        try { skew = checked(ms - nowMs); }
        catch (OverflowException) { return LanHubSignFailure.ClockSkew; }
        if (skew > ClockWindowMs || skew < -ClockWindowMs) return LanHubSignFailure.ClockSkew;
        // The nonce is claimed only after the signature and clock both pass, so a rejected request
        // never spends a nonce.
        if (!nonces.TryUse(id, deviceId, nonce)) return LanHubSignFailure.BadSignature;
        return LanHubSignFailure.None;
    }

    // ---- snapshot digest: one lowercase hex SHA-256 over the snapshot's content hash, cursor and series
    public static string SnapshotDigest(string sha256Hex, string cursor, string series)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Lines(sha256Hex, cursor ?? "", series ?? ""))));

    /// <summary>
    /// 16 random bytes encode to 22 base64url characters, inside the 64-character nonce limit.
    /// </summary>
    public static string NewNonce() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(SaltBytes));

    public static byte[] NewKey() => RandomNumberGenerator.GetBytes(KeyBytes);

    /// <summary>The outcome, or "none" when there is none, with ";diverged" appended when the row diverged.</summary>
    public static string ReplayDigest(string outcome, bool diverged) => (string.IsNullOrEmpty(outcome) ? "none" : outcome) + (diverged ? ";diverged" : "");

    /// <summary>
    /// A device's key: HMAC-SHA256 under the shop key over the label
    /// "BLH1-dev\n" + business id + "\n" + device id + "\n", followed by the device's salt.
    /// </summary>
    public static byte[] DeriveDeviceKey(byte[] shopKey, byte[] salt, Guid businessId, string deviceId)
    {
        // A null key or salt throws NullReferenceException here rather than ArgumentException.
        if (shopKey.Length != KeyBytes) throw new ArgumentException("A shop key is 32 bytes.", nameof(shopKey));
        if (salt.Length != SaltBytes) throw new ArgumentException("A key salt is 16 bytes.", nameof(salt));
        // Binding the shop and the device into the label keeps one device's key useless for another.
        var label = Encoding.UTF8.GetBytes($"BLH1-dev\n{businessId:D}\n{deviceId}\n");
        // The HMAC input is the label bytes immediately followed by the 16 salt bytes.
        return HMACSHA256.HashData(shopKey.AsSpan(), [.. label, .. salt]);
    }

    // ---- internals
    private static byte[] RequireKey(byte[] key)
    {
        if (key is null) throw new ArgumentNullException(nameof(key));
        if (key.Length != KeyBytes) throw new ArgumentException($"A hub key is {KeyBytes} bytes; this one is {key.Length}.", nameof(key));
        return key;
    }

    private static string Mac(byte[] key, string canonical)
        => Base64Url.EncodeToString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(canonical)));

    private static bool Verify(byte[] key, string canonical, string signature)
    {
        // Anything longer than 128 characters or carrying a line break is refused before decoding.
        if (!IsToken(signature, 128)) return false;
        byte[] presented;
        // A signature that isn't valid base64url is a failed verification, not an exception.
        try { presented = Base64Url.DecodeFromChars(signature.AsSpan()); }
        catch (FormatException) { return false; }
        // Constant-time comparison keeps timing from revealing how many leading bytes matched; a
        // decoded length other than 32 bytes simply fails.
        return CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(canonical)), presented);
    }

    // CR/LF may never reach a signed string: a path or device id carrying them would let two
    // different requests canonicalise identically.
    private static bool IsToken(string value, int maxLength = 64) => !string.IsNullOrEmpty(value) && value.Length <= maxLength && value.IndexOfAny(['\n', '\r']) < 0;

    /// <summary>
    /// The '\n' join is why IsToken refuses line breaks in every signed field.
    /// </summary>
    private static string Lines(params string[] parts) => string.Join('\n', parts);
}
