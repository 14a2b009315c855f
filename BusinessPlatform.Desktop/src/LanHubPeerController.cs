using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using BusinessPlatform.Desktop.Sync;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;

namespace BusinessPlatform.Desktop;

/// <summary>
/// What a paired phone or tablet calls. Every route is signed - there is no
/// login on any of them, the key is the whole credential.
/// </summary>
[ApiController]
[Route("api/desktop/sync/hub")]
[AllowAnonymous]
[ApiExplorerSettings(IgnoreApi = true)]
public sealed class LanHubPeerController(
    LanHubPeerAuth auth,
    LanHubStore store,
    ILanHubIdentity identity,
    NpgsqlDataSource dataSource,
    DesktopChangeFeedService feed,
    BusinessSnapshotService snapshots,
    ChangeSignals signals,
    IOptions<DesktopOptions> options,
    ILogger<LanHubPeerController> log)
    : ControllerBase
{
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
    // 1 MiB cap on any request body.
    private const int MaxBody = 1 << 20;

    /// <summary>
    /// Authenticates the request. When it fails, the refusal has already been
    /// written and is returned as the failure.
    /// </summary>
    private async Task<(LanHubPeer? peer, IActionResult? failure)> AuthAsync(LanDeviceRule rule, byte[] body)
    {
        var (peer, refusal) = await auth.AuthenticateAsync(Request, body, rule, HttpContext.RequestAborted);
        // A peer and a refusal are never both used: once a peer is returned, the refusal is
        // ignored.
        if (peer is not null) return (peer, null);

        // Without a peer to sign as, the refusal goes out unsigned with only
        // its code and the server clock.
        if (refusal.SignAs is null)
        {
            // The server time lets a device with a skewed clock see why its timestamp was rejected
            // and correct it.
            var json = JsonSerializer.SerializeToUtf8Bytes(
                new { code = refusal.Code, serverTimeUtc = refusal.ServerTimeUtc }, WebJson);
            Response.StatusCode = refusal.Status;
            Response.ContentType = "application/json";
            await Response.Body.WriteAsync(json);
            // The body has already been written, so EmptyResult keeps MVC from writing a second
            // response.
            return (null, new EmptyResult());
        }
        return (null, await SignedJsonAsync(refusal.SignAs, refusal.Status, new { error = refusal.Code }));
    }

    /// <summary>
    /// The body is serialized before a single header is sent, so its digest can
    /// be signed into the response headers.
    /// </summary>
    private async Task<IActionResult> SignedJsonAsync(LanHubPeer peer, int status, object value)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(value, WebJson);
        var digest = LanHubSigning.BodyDigest(json);
        // The signature covers the status and the body digest, so a device can detect a swapped
        // status or a tampered body.
        LanHubPeerAuth.SignResponse(Response, peer, status, digest);
        Response.StatusCode = status;
        Response.ContentType = "application/json";
        await Response.Body.WriteAsync(json);
        return new EmptyResult();
    }

    [HttpPost("hello")]
    public async Task<IActionResult> Hello(CancellationToken ct)
    {
        var body = await ReadBodyAsync();
        var (peer, failure) = await AuthAsync(LanDeviceRule.Pairing, body);
        if (peer is null) return failure!;

        // If the shop row is missing, the name stays null and the owner stays Guid.Empty; the
        // reply is still sent.
        string? businessName = null;
        Guid hubOwnerUserId = Guid.Empty;
        await using (var conn = await dataSource.OpenConnectionAsync(ct))
        await using (var cmd = new NpgsqlCommand(
            """SELECT "Name", "OwnerUserId" FROM public.businesses WHERE "Id" = @b""", conn))
        {
            cmd.Parameters.AddWithValue("b", peer.BusinessId);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            if (await reader.ReadAsync(ct))
            {
                businessName = reader.GetString(0);
                hubOwnerUserId = reader.GetGuid(1);
            }
        }

        // The newest migration this hub's schema has, straight from __EFMigrationsHistory.
        string? lastMigration = null;
        await using (var conn = await dataSource.OpenConnectionAsync(ct))
        await using (var cmd = new NpgsqlCommand(
            """SELECT "MigrationId" FROM public."__EFMigrationsHistory" ORDER BY "MigrationId" DESC LIMIT 1""", conn))
            lastMigration = await cmd.ExecuteScalarAsync(ct) as string;

        var series = peer.Device?.Series;
        string? keySalt = null;
        // Only a request signed with the shop key can pair; a request signed with a device key
        // only reads what it already has.
        if (peer.ViaShopKey)
        {
            // A device that still holds a live key is already paired.
            if (peer.Device is { KeyProtected: not null, IsRevoked: false })
                return await SignedJsonAsync(peer, 409, new { error = "already_paired" });

            var deviceName = DeviceName(body);
            // A fresh 16-byte salt for each pairing means re-pairing the same device produces a
            // different device key.
            var salt = RandomNumberGenerator.GetBytes(LanHubSigning.SaltBytes);

            // The store keeps the device key only in protected form.
            var deviceKey = LanHubSigning.DeriveDeviceKey(peer.Key, salt, peer.BusinessId, peer.DeviceId);
            series = await store.PairDeviceAsync(peer.BusinessId, peer.DeviceId,
                deviceName[..Math.Min(deviceName.Length, 80)], store.ProtectKey(deviceKey), ct);
            // A null series means the shop stopped being shared between authentication and
            // pairing.
            if (series is null) return await SignedJsonAsync(peer, 404, new { error = "not_shared" });

            // The salt is sent as base64url without padding, so a 16-byte salt becomes 22
            // characters.
            keySalt = Convert.ToBase64String(salt).Replace('+', '-').Replace('/', '_').TrimEnd('=');
            log.LogInformation("Device {DeviceId} paired with shop {BusinessId} as {Series}",
                peer.DeviceId, peer.BusinessId, series);
        }

        return await SignedJsonAsync(peer, 200, new
        {
            series,
            keySalt,
            hubId = identity.DeviceId,
            hubName = identity.DeviceName,
            businessId = peer.BusinessId,
            businessName,
            hubOwnerUserId,
            lastMigration,
            appVersion = options.Value.AppVersion,
            serverTimeUtc = DateTimeOffset.UtcNow,
        });
    }

    [HttpGet("changes")]
    public async Task<IActionResult> Changes([FromQuery] string? cursor, [FromQuery] int limit = 500,
        CancellationToken ct = default)
    {
        var body = await ReadBodyAsync();
        var (peer, failure) = await AuthAsync(LanDeviceRule.Paired, body);
        if (peer is null) return failure!;

        // The limit is clamped, so 0 or a negative value asks for 1 row and 5000 asks for 1000.
        var page = await feed.ReadAsync(peer.BusinessId, cursor, Math.Clamp(limit, 1, 1000), ct);
        // The media prefix is not handed over to the device.
        return await SignedJsonAsync(peer, 200, page with { MediaPrefix = null });
    }

    [HttpGet("wait")]
    public async Task<IActionResult> Wait([FromQuery] long v, CancellationToken ct)
    {
        var body = await ReadBodyAsync();
        var (peer, failure) = await AuthAsync(LanDeviceRule.Paired, body);
        if (peer is null) return failure!;

        long at;
        try
        {
            // The wait ends after 25 seconds even if nothing has changed, and the device then asks
            // again.
            at = await signals.WaitAsync(peer.BusinessId, v, TimeSpan.FromSeconds(25), HttpContext.RequestAborted);
        }
        catch (OperationCanceledException) when (HttpContext.RequestAborted.IsCancellationRequested)
        {
            // The asker has gone - there is no one left to answer.
            return new EmptyResult();
        }
        return await SignedJsonAsync(peer, 200, new { v = at });
    }

    /// <summary>
    /// "I am leaving" - the device's key is forgotten, so it has to pair again.
    /// </summary>
    [HttpPost("bye")]
    public async Task<IActionResult> Bye(CancellationToken ct)
    {
        var body = await ReadBodyAsync();
        var (peer, failure) = await AuthAsync(LanDeviceRule.Paired, body);
        if (peer is null) return failure!;

        // The device record remains and only its key is dropped, so the owner's device list still
        // shows it.
        await store.ForgetDeviceKeyAsync(peer.BusinessId, peer.DeviceId, ct);
        log.LogInformation("Device {DeviceId} left shop {BusinessId}", peer.DeviceId, peer.BusinessId);
        return await SignedJsonAsync(peer, 200, new { ok = true });
    }

    [HttpGet("snapshot")]
    public async Task<IActionResult> Snapshot([FromQuery] string name, CancellationToken ct)
    {
        var body = await ReadBodyAsync();
        var (peer, failure) = await AuthAsync(LanDeviceRule.Paired, body);
        if (peer is null) return failure!;

        // A fresh series for the device; none means it is not paired.
        var series = await store.NewSeriesAsync(peer.BusinessId, peer.DeviceId, ct);
        if (series is null) return await SignedJsonAsync(peer, 403, new { error = "not_paired" });

        // The archive is staged to a temp file while it is built and then hashed,
        // so the digest is known and signed before the first body byte is sent.
        var path = Path.Combine(Path.GetTempPath(), $"cytanex-hub-{Guid.NewGuid():N}.bsnap");
        try
        {
            string? cursor = null;
            await using (var output = new FileStream(path, FileMode.CreateNew,
                       FileAccess.Write, FileShare.None, 81920, useAsync: true))
                await snapshots.ExportAsync(peer.BusinessId, output, async (conn, tx) =>
                    cursor = await DesktopChangeFeedService.SnapshotCursorAsync(conn, tx, ct), ct);

            string hash;
            await using (var input = new FileStream(path, FileMode.Open,
                       FileAccess.Read, FileShare.Read, 81920, useAsync: true))
                hash = Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(input, ct));

            log.LogInformation("Hub snapshot of {BusinessId} for device {DeviceId} as {Series}",
                peer.BusinessId, peer.DeviceId, series);

            // Headers go out before the first body byte.
            Response.Headers["X-Cytanex-Sync-Cursor"] = cursor;
            Response.Headers["X-Cytanex-Lan-Series"] = series;
            Response.Headers["X-Cytanex-Lan-Body-Sha256"] = hash;
            LanHubPeerAuth.SignResponse(Response, peer, 200,
                LanHubSigning.SnapshotDigest(hash, cursor, series));

            // DeleteOnClose removes the temp file once the response stream closes, including when
            // the download is aborted.
            return File(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                81920, FileOptions.DeleteOnClose | FileOptions.Asynchronous), "application/octet-stream");
        }
        catch
        {
            // On any failure before streaming starts, the temp file is removed here, because no
            // DeleteOnClose handle exists yet.
            try { System.IO.File.Delete(path); } catch { /* already gone */ }
            throw;
        }
    }

    // ---- Helpers ----

    private async Task<byte[]> ReadBodyAsync()
    {
        var declared = Request.ContentLength;
        // A declared length over the cap is refused before reading, but a missing or false length
        // is still caught by the loop.
        if (declared > MaxBody)
            throw new BadHttpRequestException("Request body too large.", StatusCodes.Status413PayloadTooLarge);

        // The cap has to stop the read, not just check the declared length.
        using var ms = new MemoryStream();
        var buffer = new byte[81920];
        int n;
        while ((n = await Request.Body.ReadAsync(buffer, HttpContext.RequestAborted)) > 0)
        {
            // The check runs before the write, so no more than 1 MiB is ever buffered.
            if (ms.Length + n > MaxBody)
                throw new BadHttpRequestException("Request body too large.", StatusCodes.Status413PayloadTooLarge);
            ms.Write(buffer, 0, n);
        }
        return ms.ToArray();
    }

    private static string DeviceName(byte[] body)
    {
        // The signature already proved these bytes came from a signer of the
        // key; this only reads one optional string out of them.
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Any body that is not a JSON object with a string deviceName gives an empty name; an
            // empty body fails to parse and also gives empty.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("deviceName", out var n)
                   && n.ValueKind == JsonValueKind.String
                ? n.GetString() ?? ""
                : "";
        }
        catch (JsonException)
        {
            return "";
        }
    }
}
