using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// A refusal that is NOT signed: 403 not_local / not_paired / not_shared,
/// 404 (the path is not a known device endpoint), or a 401 clock_skew that
/// still carries the server's time. SignAs != null only for the
/// revoked-device 403 revoked, which is signed with the device's own key so
/// that it can tell revoked apart from merely unpaired.
/// </summary>
public sealed record LanPeerRefusal(
    int Status,
    string Code,
    DateTimeOffset? ServerTimeUtc = null,
    LanHubPeer? SignAs = null);

/// <summary>
/// Authenticates an inbound LAN request against the hub. Every decision below
/// is taken in order — most importantly, nothing is signed before a key
/// verifies: a signed refusal doubles as an oracle for this device's stored key.
/// </summary>
public sealed class LanHubPeerAuth
{
    /// <summary>
    /// Both engine paths are matched case-insensitively and rewritten to the LAN form, so a client
    /// signs over the same path however the hub mounts it.
    /// </summary>
    private static readonly string EnginePrefix = "/api/desktop/sync/hub/";
    private static readonly string ReplayEnginePath = "/api/desktop-sync/lan-replay";
    private static readonly string LanHubPrefix = "/lan/hub/";
    private static readonly string ReplayLanPath = "/lan/hub/replay";

    private LanHubStore store;
    private LanHubNonceCache nonces;
    private IOptions<DesktopOptions> options;
    private TimeProvider? clock;

    public LanHubPeerAuth(
        LanHubStore store,
        LanHubNonceCache nonces,
        IOptions<DesktopOptions> options,
        TimeProvider? clock = null)
    {
        this.store = store;
        this.nonces = nonces;
        this.options = options;
        this.clock = clock;
    }

    /// <summary>
    /// The canonical LAN path a request signs over:
    /// <c>/api/desktop/sync/hub/*</c> → <c>/lan/hub/*</c>, with the original
    /// query string, and <c>/api/desktop-sync/lan-replay</c> →
    /// <c>/lan/hub/replay</c>. Null — the caller answers 404 — for a
    /// path that is under neither prefix.
    /// </summary>
    public static string? SignedPath(PathString enginePath, QueryString query)
    {
        // An empty or missing path can never be a device endpoint.
        var value = enginePath.Value;
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        string? canonical = null;
        if (value.StartsWith(EnginePrefix, StringComparison.OrdinalIgnoreCase))
        {
            // Only the prefix is swapped: "/api/desktop/sync/hub/pull" with query "?since=5" signs
            // as "/lan/hub/pull?since=5".
            var rest = value.Substring(EnginePrefix.Length);
            canonical = LanHubPrefix + rest;
        }
        else if (value.Equals(ReplayEnginePath, StringComparison.OrdinalIgnoreCase))
        {
            canonical = ReplayLanPath;
        }

        if (canonical is null)
        {
            return null;
        }

        // The query string is kept with its leading "?", so a signature covers the query as well
        // as the path.
        var path = query.Value ?? "";
        return canonical + path;
    }

    /// <summary>
    /// The shared head of the check. Nothing observable happens before the
    /// local check: a stranger on the LAN gets the same answer the internet
    /// would. Returns the shop, the device row (null when none) and the clock
    /// reading without touching any key or nonce.
    /// </summary>
    private async Task<(Prechecked? Ok, LanPeerRefusal? Refusal)> PrecheckCommonAsync(
        HttpRequest request, LanDeviceRule rule, CancellationToken ct)
    {
        // Row 1 — the local-secret door.
        var expected = options.Value.LocalSecret;
        // An empty expected secret refuses everything, so an unset option never lets an empty
        // header through.
        var provided = request.Headers["X-Desktop-Local"].ToString();
        if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(provided)
            || !FixedTimeUtf8Equals(provided, expected))
        {
            return (null, new LanPeerRefusal(StatusCodes.Status403Forbidden, "not_local"));
        }

        // Row 2 — the claimed shop must be activated & shared on THIS hub.
        if (!Guid.TryParse(request.Headers["X-Cytanex-Lan-Business"].ToString(), out var businessId))
        {
            // An unparsable shop id is answered as a bad signature, the same as any malformed
            // signed header.
            return (null, new LanPeerRefusal(StatusCodes.Status401Unauthorized, "bad_signature"));
        }

        // The shop is resolved before the path check, so an unshared shop gets not_shared even on
        // an unknown path.
        var shop = await store.HubShopAsync(businessId, ct);
        if (shop is null)
        {
            return (null, new LanPeerRefusal(StatusCodes.Status403Forbidden, "not_shared"));
        }

        // Row 3 — the path must be a known device endpoint.
        if (SignedPath(request.Path, request.QueryString) is null)
        {
            return (null, new LanPeerRefusal(StatusCodes.Status404NotFound, "not_found"));
        }

        // The device id; garbage simply resolves to no device row below.
        var deviceHdr = request.Headers["X-Cytanex-Lan-Device"].ToString();
        // Device ids longer than 64 characters are refused before any store lookup.
        if (!string.IsNullOrEmpty(deviceHdr) && deviceHdr.Length > 64)
        {
            return (null, new LanPeerRefusal(StatusCodes.Status401Unauthorized, "bad_signature"));
        }

        // Row 4 — the clock, checked before any key work so the caller can
        // learn the server's time and repair its own clock.
        // NumberStyles.None refuses signs and whitespace — none of which a
        // signer ever produces: "+5" and " 5" would otherwise authenticate
        // under a TS no one signed.
        var tsHdr = request.Headers["X-Cytanex-Lan-Ts"].ToString();
        // Twenty characters is ample for a long; with NumberStyles.None only plain digits parse,
        // so a negative timestamp is refused here.
        if (string.IsNullOrEmpty(tsHdr) || tsHdr.Length > 20
            || !long.TryParse(tsHdr, NumberStyles.None, CultureInfo.InvariantCulture, out var sentMs))
        {
            return (null, new LanPeerRefusal(StatusCodes.Status401Unauthorized, "bad_signature"));
        }

        var now = (clock ?? TimeProvider.System).GetUtcNow();
        var nowMs = now.ToUnixTimeMilliseconds();
        long skewMs;
        try
        {
            // Both values are milliseconds since the Unix epoch; a positive skew means the
            // client's clock runs ahead.
            skewMs = checked(sentMs - nowMs);
        }
        catch (OverflowException)
        {
            // A forged timestamp near the ends of Int64: the subtraction
            // overflows. Treat it as a refusal, not a 500.
            return (null, new LanPeerRefusal(
                StatusCodes.Status401Unauthorized, "clock_skew", ServerTimeUtc: now));
        }

        // The window is symmetric: with a five-minute window, any timestamp more than 300000 ms
        // early or late is refused.
        var skewLimit = (long)LanHubSigning.ClockWindow.TotalMilliseconds;
        if (skewMs > skewLimit || skewMs < -skewLimit)
        {
            return (null, new LanPeerRefusal(
                StatusCodes.Status401Unauthorized, "clock_skew", ServerTimeUtc: now));
        }

        // Row 6 — the device row, when a device id was sent.
        LanHubDevice? device = string.IsNullOrEmpty(deviceHdr)
            ? null
            : await store.HubDeviceAsync(businessId, deviceHdr, ct);

        // Row 7 — the paired-device rule for bookkeeping. A revoked device
        // whose key is still stored passes on, to be told apart from an
        // unpaired one once its signature verifies.
        if (rule == LanDeviceRule.Paired && (device is null || device.KeyProtected is null))
        {
            return (null, new LanPeerRefusal(StatusCodes.Status403Forbidden, "not_paired"));
        }

        var prechecked = new Prechecked(businessId, shop, deviceHdr, device, nowMs, now);
        return (prechecked, null);
    }

    public async Task<LanPeerRefusal?> PrecheckAsync(
        HttpRequest request, LanDeviceRule rule, CancellationToken ct)
    {
        // Runs no key or nonce work, so a caller can reject early without consuming the nonce.
        var (_, refusal) = await PrecheckCommonAsync(request, rule, ct);
        return refusal;
    }

    /// <summary>
    /// Full authentication: after the shared precheck, the request is
    /// verified with the device's own key, then (for the Any rule) the shop
    /// key, then a revoked paired device's own key. The first key that does
    /// not answer bad signature decides the outcome.
    /// </summary>
    public async Task<(LanHubPeer? Peer, LanPeerRefusal? Refusal)> AuthenticateAsync(
        HttpRequest request, byte[] body, LanDeviceRule rule, CancellationToken ct)
    {
        var (prechecked, refusal) = await PrecheckCommonAsync(request, rule, ct);
        if (prechecked is null)
        {
            return (null, refusal);
        }

        var (businessId, shop, deviceHdr, device, nowMs, now) = prechecked;

        // Try the device's own key first, then the shop key.
        var path = SignedPath(request.Path, request.QueryString);
        // These are read again rather than carried in Prechecked; the timestamp was already
        // validated in the precheck.
        var tsHdr = request.Headers["X-Cytanex-Lan-Ts"].ToString();
        var nonceHdr = request.Headers["X-Cytanex-Lan-Nonce"].ToString();
        var sigHdr = request.Headers["X-Cytanex-Lan-Sig"].ToString();

        // Order matters: the first key that does not answer bad signature decides, so a live
        // device key wins over the shop key.
        var keys = new List<(string Protected, bool ShopKey, bool RevokedDevice)>();
        if (device is not null && device.KeyProtected is { } deviceKey && !device.IsRevoked)
        {
            keys.Add((deviceKey, false, false));
        }

        if (rule == LanDeviceRule.Pairing)
        {
            keys.Add((shop.KeyProtected, true, false));
        }

        // Added last, so a revoked device is answered revoked only after it has proven it holds
        // its own key.
        if (rule == LanDeviceRule.Paired && device is not null && device.IsRevoked
            && device.KeyProtected is { } revokedKey)
        {
            // A revoked-but-paired device proves its own key once, so it can be
            // told 403 revoked (and sign that refusal) rather than not_paired.
            keys.Add((revokedKey, false, true));
        }

        // If every key is skipped or fails, the request falls through to the final bad_signature.
        var failure = LanHubSignFailure.BadSignature;
        foreach (var (keyProtected, viaShop, revokedDevice) in keys)
        {
            byte[] key;
            try
            {
                // A stored key that no longer unprotects is skipped rather than failing the whole
                // request.
                key = store.UnprotectKey(keyProtected);
            }
            catch (CryptographicException)
            {
                continue;
            }

            // Absent headers are passed as null, not empty, so the signing check can tell missing
            // from empty.
            failure = LanHubSigning.VerifyRequest(
                key, request.Method, path, string.IsNullOrEmpty(deviceHdr) ? null : deviceHdr,
                businessId.ToString("D"), string.IsNullOrEmpty(tsHdr) ? null : tsHdr,
                string.IsNullOrEmpty(nonceHdr) ? null : nonceHdr,
                string.IsNullOrEmpty(sigHdr) ? null : sigHdr, body, nowMs, nonces);

            // Any answer other than bad signature means this key matched, even when the answer is
            // a refusal.
            if (failure != LanHubSignFailure.BadSignature)
            {
                if (failure == LanHubSignFailure.ClockSkew)
                {
                    return (null, new LanPeerRefusal(
                        StatusCodes.Status401Unauthorized, "clock_skew", ServerTimeUtc: now));
                }

                // A revoked paired device that proves its own key earned the
                // honest answer — and its own key signs that refusal, which is
                // how a client tells revoked from unpaired.
                if (revokedDevice)
                {
                    return (null, new LanPeerRefusal(
                        StatusCodes.Status403Forbidden, "revoked",
                        SignAs: new LanHubPeer(businessId, deviceHdr, nonceHdr, key, false, device)));
                }

                // Row 9 — the shop's block flag for shop-key requests.
                if (viaShop && LanHubStore.IsBlocked(device, shop))
                {
                    return (null, new LanPeerRefusal(StatusCodes.Status403Forbidden, "revoked"));
                }

                // Row 10 — last_seen for a registered device.
                if (device is not null)
                {
                    // deviceHdr is non-null here because a device row is only loaded when the
                    // header was sent.
                    await store.TouchHubDeviceAsync(businessId, deviceHdr!, ct);
                }

                return (new LanHubPeer(businessId, deviceHdr, nonceHdr, key, viaShop, device), null);
            }
        }

        return (null, new LanPeerRefusal(StatusCodes.Status401Unauthorized, "bad_signature"));
    }

    /// <summary>
    /// Sign the response for a verified peer: over the nonce that travelled
    /// in the REQUEST, the status code and the digest of the exact bytes
    /// returned.
    /// </summary>
    public static void SignResponse(
        HttpResponse response, LanHubPeer peer, int status, string contentDigest)
    {
        var header = LanHubSigning.SignResponse(peer.Key, peer.Nonce, status, contentDigest);
        response.Headers["X-Cytanex-Lan-Resp"] = header;
    }

    // Byte compare in fixed time, not string compare: the header value is UTF-8.
    private static bool FixedTimeUtf8Equals(string a, string b)
    {
        // Comparing lengths first keeps FixedTimeEquals from being called on spans of different
        // length.
        var aBytes = Encoding.UTF8.GetBytes(a);
        var bBytes = Encoding.UTF8.GetBytes(b);
        return aBytes.Length == bBytes.Length
            && CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
    }

    private sealed record Prechecked(
        Guid BusinessId,
        LanHubShop Shop,
        string? DeviceHdr,
        LanHubDevice? Device,
        long NowMs,
        DateTimeOffset Now);
}
