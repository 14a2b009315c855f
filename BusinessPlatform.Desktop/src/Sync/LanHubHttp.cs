using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// The LAN hub, client side: one request, one answer, nothing persistent.
///
/// Every request carries the device and business ids in headers and is signed with the device key
/// together with a timestamp and a nonce. Every answer's signature is verified against the same key
/// before the body is handed upwards. There is no state machine here — the engine decides whether to
/// retry over another medium or another door.
/// </summary>
public sealed class LanHubHttp
{
    /// <summary>
    /// A snapshot is WHOLE-business and one transfer, so it gets a far longer limit than an
    /// ordinary call.
    /// </summary>
    private static readonly TimeSpan SnapshotTimeout = TimeSpan.FromMinutes(30);

    private readonly HttpClient _http;
    private readonly ILanHubIdentity _identity;
    private readonly LanHubStore _store;
    private readonly ILogger<LanHubHttp> _log;
    private readonly TimeProvider _clock;

    public LanHubHttp(HttpClient http, ILanHubIdentity identity, LanHubStore store, ILogger<LanHubHttp> log,
        TimeProvider? clock = null)
    {
        _http = http;
        _identity = identity;
        _store = store;
        _log = log;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Try the hosts we know, in order, and return the first that answers at all. "Answers" means a TCP
    /// connection and an answer that verifies — a signed 401 or 409 is still an answer: the host was
    /// there and stopped us, so trying the next host would just get the same refusal twice.
    /// </summary>
    public async Task<LanHubResult> SendAsync(LanHubLink link, HttpMethod method, string pathAndQuery,
        byte[]? body, LanHubCallKind kind, TimeSpan timeout, CancellationToken ct)
    {
        var key = KeyFor(link);
        var offset = link.ClockOffsetMs;
        LanHubResult? unsignedRefusal = null;
        foreach (var host in link.Hosts)
        {
            var result = await SendOnceAsync(link, key, host, method, pathAndQuery, body, offset, timeout, null, ct);
            if (result == null) continue;            // connection refused / timed out: next host
            if (result.ClockSkewServerMs is { } serverMs)
            {
                // The offset is hub time minus local time, so adding it to NowMs gives the hub's
                // clock. Example: hub 1,000,500 and local 1,000,000 give +500, and the retry's
                // timestamp is then 1,000,500.
                offset = serverMs - NowMs();
                // The offset is a long but stored as an int, so it is clamped first; an offset
                // beyond about 24.8 days is pinned at the int limit instead of wrapping round to
                // the opposite sign.
                await _store.SetClockOffsetAsync(link.BusinessId, (int)Math.Clamp(offset, int.MinValue, int.MaxValue), ct);
                // Exactly one retry with the corrected clock on the same host. A second clock_skew
                // answer is not retried again and goes to FinishAsync as an ordinary 401.
                result = await SendOnceAsync(link, key, host, method, pathAndQuery, body, offset, timeout, null, ct);
                if (result == null) continue;
            }
            var finished = await FinishAsync(link, result, kind, key, null, ct);
            if (finished is { Signed: false })
            {
                unsignedRefusal ??= finished;        // A wrong answer is not an answer. Try the next host;
                continue;                            // report it only if no host confirms.
            }
            // A null here means FinishAsync ignored an unsigned success, so the loop moves on to
            // the next host.
            if (finished != null) return finished;
        }
        return unsignedRefusal ?? LanHubResult.NoHub;
    }

    /// <summary>
    /// One whole-business file: save the body first, verify afterwards, delete on any negative outcome
    /// — a stranger's half-written file must not survive where an operator might import it.
    /// </summary>
    public async Task<LanHubResult> DownloadSnapshotAsync(LanHubLink link, string deviceName, string destinationFile,
        CancellationToken ct)
    {
        var pathAndQuery = "/lan/hub/snapshot?name=" + Uri.EscapeDataString(deviceName);
        var key = KeyFor(link);
        var offset = link.ClockOffsetMs;
        try
        {
            foreach (var host in link.Hosts)
            {
                var result = await SendOnceAsync(link, key, host, HttpMethod.Get, pathAndQuery, null,
                    offset, SnapshotTimeout, destinationFile, ct);
                if (result == null) continue;
                if (result.ClockSkewServerMs is { } serverMs)
                {
                    offset = serverMs - NowMs();
                    await _store.SetClockOffsetAsync(link.BusinessId, (int)Math.Clamp(offset, int.MinValue, int.MaxValue), ct);
                    result = await SendOnceAsync(link, key, host, HttpMethod.Get, pathAndQuery, null,
                        offset, SnapshotTimeout, destinationFile, ct);
                    if (result == null) continue;
                }
                // The hash computed while streaming is passed along, so FinishAsync can compare it
                // with the hash the hub announced.
                var finished = await FinishAsync(link, result, LanHubCallKind.Snapshot, key, result.FileSha256, ct);
                // Only an Ok result keeps the file. A signed refusal or a hash mismatch still
                // deletes it before returning.
                if (finished is { Ok: true }) return finished;
                DeleteQuietly(destinationFile);      // Someone else's half-written file stays nowhere.
                if (finished != null) return finished;
            }
        }
        catch
        {
            DeleteQuietly(destinationFile);
            throw;
        }
        // Every host failed or was ignored. A file written by an unsigned answer has already been
        // deleted above, and this covers the case where no attempt returned at all.
        DeleteQuietly(destinationFile);
        return LanHubResult.NoHub;
    }

    /// <summary>
    /// One attempt at one host. Returns null only when nothing could be reached there — the caller's
    /// cue to ask another host, never to believe the body.
    /// </summary>
    private async Task<Reply?> SendOnceAsync(LanHubLink link, byte[] key, string host, HttpMethod method,
        string pathAndQuery, byte[]? body, long offsetMs, TimeSpan timeout, string? saveTo, CancellationToken ct)
    {
        var payload = body ?? [];
        // The timestamp goes into the signature, so it must be taken on the hub's clock (local
        // time plus the stored offset), or the hub rejects the request as skewed.
        var ts = NowMs() + offsetMs;
        var nonce = LanHubSigning.NewNonce();
        // The same string as the hub, and the same key: the only proof that this device is it.
        var auth = LanHubSigning.SignRequest(key, method.Method, pathAndQuery, _identity.DeviceId, link.BusinessId, ts,
            nonce, payload);

        // IPv6 literals are only valid inside brackets in a URI. `Contains(':')` alone would also
        // bracket a host already written that way, which is not valid either.
        var uriHost = host.Contains(':') && !host.StartsWith('[') ? "[" + host + "]" : host;
        using var request = new HttpRequestMessage(method, $"http://{uriHost}:{link.Port}{pathAndQuery}");
        request.Headers.Add("X-Cytanex-Lan-Device", _identity.DeviceId);
        request.Headers.Add("X-Cytanex-Lan-Business", link.BusinessId.ToString("D"));
        request.Headers.Add("X-Cytanex-Lan-Ts", ts.ToString(CultureInfo.InvariantCulture));
        request.Headers.Add("X-Cytanex-Lan-Nonce", nonce);
        request.Headers.Add("X-Cytanex-Lan-Sig", auth);
        // A GET with no body is sent without content. Any other method always carries content,
        // even when the payload is empty.
        if (payload.Length > 0 || method != HttpMethod.Get)
        {
            request.Content = new ByteArrayContent(payload);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            // With ResponseHeadersRead, SendAsync returns once the headers arrive, so a large
            // snapshot body is streamed below rather than buffered in memory.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);

            // Headers may arrive on the response or on its content, so read both collections — and make
            // no assumption that only one of them is present.
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in response.Headers.Concat(response.Content.Headers))
            {
                var first = h.Value.FirstOrDefault();
                if (first != null) headers[h.Key] = first;
            }

            var status = (int)response.StatusCode;
            // Only a success is written to the file. An error body goes into memory so it can be
            // checked for clock_skew and its code read.
            if (saveTo != null && response.IsSuccessStatusCode)
            {
                // Stream the file straight to disk, hashing it as it arrives.
                var directory = Path.GetDirectoryName(saveTo);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using (var file = new FileStream(saveTo, FileMode.Create, FileAccess.Write, FileShare.None,
                    bufferSize: 81920, useAsync: true))
                {
                    await using (var stream = await response.Content.ReadAsStreamAsync(cts.Token))
                    {
                        var buffer = new byte[81920];
                        int read;
                        while ((read = await stream.ReadAsync(buffer, cts.Token)) > 0)
                        {
                            sha.AppendData(buffer, 0, read);
                            await file.WriteAsync(buffer.AsMemory(0, read), cts.Token);
                        }
                    }
                }
                // The body is empty because it is already on disk. For a snapshot, the signature
                // covers the announced hash and headers, not these bytes.
                return new Reply(host, nonce, status, [], headers, ClockSkewServerMs: null,
                    FileSha256: Convert.ToHexStringLower(sha.GetHashAndReset()));
            }

            var resultBody = await response.Content.ReadAsByteArrayAsync(cts.Token);
            // Only a 401 can carry the hub's time for a clock correction; on any other status the
            // body is never parsed for it.
            var skew = status == 401 ? ClockSkew(resultBody) : null;
            return new Reply(host, nonce, status, resultBody, headers, skew, FileSha256: null);
        }
        // A timeout or a refused connection is a host to skip, not an error to show — unless it is ours
        // (the operator pressed Stop), in which case it is the caller's answer: stop.
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                   || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Verify the answer, then decide what it means. A success that is unsigned is something that is
    /// NOT the hub, and is ignored.
    /// </summary>
    private async Task<LanHubResult?> FinishAsync(LanHubLink link, Reply reply, LanHubCallKind kind, byte[] key,
        string? fileSha256, CancellationToken ct)
    {
        // The digest must be built the way the hub signed it. Replay and successful snapshot
        // answers are signed over headers, and everything else over the raw body.
        var bodyDigest = kind switch
        {
            LanHubCallKind.Replay
                => LanHubSigning.ReplayDigest(reply.Headers.GetValueOrDefault("X-Cytanex-Sync"),
                    reply.Headers.GetValueOrDefault("X-Cytanex-Lan-Diverged") == "1"),
            LanHubCallKind.Snapshot when reply.Status is >= 200 and < 300
                => LanHubSigning.SnapshotDigest(reply.Headers.GetValueOrDefault("X-Cytanex-Lan-Body-Sha256") ?? "",
                    reply.Headers.GetValueOrDefault("X-Cytanex-Sync-Cursor"),
                    reply.Headers.GetValueOrDefault("X-Cytanex-Lan-Series")),
            _ => LanHubSigning.BodyDigest(reply.Body),
        };
        var signed = LanHubSigning.VerifyResponse(key, reply.Nonce, reply.Status, bodyDigest,
            reply.Headers.GetValueOrDefault("X-Cytanex-Lan-Resp"));
        var success = reply.Status is >= 200 and < 300;
        // An unsigned failure is still returned, with Signed false, so SendAsync can report it if
        // no host answers better.
        if (success && !signed)
        {
            _log.LogWarning("An answer from {Host} was not signed by the hub; ignored.", reply.Host);
            return null;
        }
        // The hash the hub announced must match the bytes that arrived.
        if (success && fileSha256 != null &&
            !string.Equals(fileSha256, reply.Headers.GetValueOrDefault("X-Cytanex-Lan-Body-Sha256"),
                StringComparison.OrdinalIgnoreCase))
            return new LanHubResult(false, reply.Status, false, [], null,
                "bad_snapshot_hash", reply.Headers, reply.Host);
        // The host that answered successfully is moved to the front of the stored list, keeping
        // the others in their old order, so the next call tries it first. No write happens if it
        // is already first.
        if (success && !string.Equals(reply.Host, link.Hosts[0], StringComparison.Ordinal))
            await _store.SetHostsAsync(link.BusinessId,
                new[] { reply.Host }.Concat(link.Hosts.Where(h => !string.Equals(h, reply.Host, StringComparison.Ordinal))).ToArray(), ct);
        // Ok is always false here. A failure carries the "code" from its JSON body, or null if the
        // body is not a JSON object.
        return new LanHubResult(false, reply.Status, signed, reply.Body,
            reply.Headers.GetValueOrDefault("X-Cytanex-Sync"),
            success ? null : Code(reply.Body), reply.Headers, reply.Host);
    }

    /// <summary>
    /// Decrypt the key once per call; it goes out of scope at the end of the call.
    /// </summary>
    private byte[] KeyFor(LanHubLink link) => _store.UnprotectKey(link.DeviceKeyProtected ?? link.KeyProtected);

    private long NowMs() => _clock.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>The hub's clock is the sync cursor's clock — adopt it rather than two scales.</summary>
    private static long? ClockSkew(byte[] body)
    {
        try
        {
            using var json = JsonDocument.Parse(body);
            // Any body that is not JSON, or JSON that is not the clock_skew shape, yields null,
            // and the 401 is then treated as an ordinary refusal.
            if (json.RootElement.TryGetProperty("code", out var code) && code.ValueEquals("clock_skew") &&
                json.RootElement.TryGetProperty("serverTimeUtc", out var value) &&
                value.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(value.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None,
                    out var serverTime))
                return serverTime.ToUnixTimeMilliseconds();
        }
        catch (JsonException) { }
        return null;
    }

    private static string? Code(byte[] body)
    {
        try
        {
            using var json = JsonDocument.Parse(body);
            return json.RootElement.ValueKind == JsonValueKind.Object && json.RootElement.TryGetProperty("code", out var code) &&
                code.ValueKind == JsonValueKind.String ? code.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    private static void DeleteQuietly(string path)
    {
        // Only IOException is swallowed. Other exceptions from File.Delete propagate to the
        // caller.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { /* the OS owns this file for a moment; nothing imports it now */ }
    }

    private sealed record Reply(string Host, string Nonce, int Status, byte[] Body,
        Dictionary<string, string> Headers, long? ClockSkewServerMs, string? FileSha256);
}

/// <summary>
/// A device known to the hub for one business, with the key it signs with.
/// </summary>
public sealed record LanHubPeer(Guid BusinessId, string DeviceId, string Nonce, byte[] Key,
    bool ViaShopKey = false, LanHubDevice? Device = null);
