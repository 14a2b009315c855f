/*
 * Runs this device's side of LAN sync with a hub computer over HTTP: reading a join code, pairing,
 * seeding the local copy from a hub snapshot, and sync rounds that push queued outbox commands and
 * then pull a paged change feed. JoinAsync checks the code with ParseJoinUri and says hello. It
 * then checks that the reply names the same business and carries an owner, a series and a salt,
 * saves the link, and either seeds at once or lets the outbox drain first. RoundAsync reads the
 * stored link state on every call. A link left in seeding by a join or by a diverged replay
 * therefore switches a round into SeedAsync once nothing is queued or held. Failed calls go
 * through Backoff, which records a failed round and a retry time on the link.
 */
using System.Buffers.Text;
using System.Data.Common;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Web;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;

namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// The device's side of LAN sync with the shop computer. One round = push
/// unsent outbox rows to the hub in order, then pull the hub's change feed
/// from the remembered cursor and apply it.
/// </summary>
public sealed class LanHubClient
{
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reading) shared by hello bodies, replay
    /// payloads and change pages, so every message here uses the same property naming.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Holds the stored hub link (state, series, owner, cursor, failure count); keys pass through
    /// its ProtectKey before they are put on a link.
    /// </summary>
    private readonly LanHubStore _hubStore;
    /// <summary>
    /// Outbox access: pending batches, counts of queued and held rows, and marking rows sent,
    /// attempted or parked.
    /// </summary>
    private readonly DesktopSyncStore _store;
    /// <summary>
    /// Flags set here after join, seed and leave (linked, hub series), plus the InFlight set passed
    /// to PendingAsync and the NudgeHub call made when work is left over.
    /// </summary>
    private readonly DesktopSyncState _state;
    private readonly LanHubHttp _http;
    private readonly DesktopChangeApplier _applier;
    private readonly BusinessSnapshotService _snapshots;
    private readonly ILanHubIdentity _identity;
    private readonly IOptions<DesktopOptions> _options;
    /// <summary>
    /// Opened directly for the outbox catch-up update, the business existence check, the epoch read
    /// and pull-cursor writes.
    /// </summary>
    private readonly NpgsqlDataSource _dataSource;
    private readonly BusinessPlatform.Application.Subscriptions.IEntitlementService _entitlements;
    private readonly Microsoft.Extensions.Logging.ILogger<LanHubClient> _log;

    public LanHubClient(
        LanHubStore hubStore,
        DesktopSyncStore store,
        DesktopSyncState state,
        LanHubHttp http,
        DesktopChangeApplier applier,
        BusinessSnapshotService snapshots,
        ILanHubIdentity identity,
        IOptions<DesktopOptions> options,
        NpgsqlDataSource dataSource,
        BusinessPlatform.Application.Subscriptions.IEntitlementService entitlements,
        Microsoft.Extensions.Logging.ILogger<LanHubClient> log)
    {
        _hubStore = hubStore;
        _store = store;
        _state = state;
        _http = http;
        _applier = applier;
        _snapshots = snapshots;
        _identity = identity;
        _options = options;
        _dataSource = dataSource;
        _entitlements = entitlements;
        _log = log;
    }

    /// <summary>Parses cytanex-hub://join?... — null when the URI is not a Wi-Fi code at all.</summary>
    public static LanHubJoinUri? ParseJoinUri(string? uriString)
    {
        // Every failed check returns null instead of throwing, so callers only test one value.
        if (string.IsNullOrWhiteSpace(uriString))
        {
            return null;
        }
        if (!Uri.TryCreate(uriString, UriKind.Absolute, out var uri))
        {
            return null;
        }
        if (!string.Equals(uri.Scheme, "cytanex-hub", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Host authority is not case-sensitive (join and JOIN are the same
        // authority); real query names are matched exactly below.
        if (!string.Equals(uri.Host, "join", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // ParseQueryString decodes percent escapes and returns null for an absent name; the
        // version must be exactly "1", so a code without v, or with v=2, is refused as a whole.
        var q = HttpUtility.ParseQueryString(uri.Query);
        if (q["v"] != "1")
        {
            return null;
        }
        // Device, business, hosts, port and key are required; the name and shop values are
        // optional and fall back to empty text.
        var device = q["d"];
        var business = q["b"];
        var hosts = q["h"];
        var port = q["p"];
        var key = q["k"];
        var humanName = q["n"] ?? string.Empty;
        var humanShop = q["s"] ?? string.Empty;
        if (string.IsNullOrEmpty(device) || string.IsNullOrEmpty(business) || string.IsNullOrEmpty(hosts)
            || string.IsNullOrEmpty(port) || string.IsNullOrEmpty(key))
        {
            return null;
        }
        // Only the business value must parse as a GUID; the device value is kept as the string
        // given.
        if (!Guid.TryParse(business, out var businessId))
        {
            return null;
        }
        // A port such as p=0 or p=70000 makes the whole code invalid.
        if (!int.TryParse(port, out var portNumber) || portNumber is < 1 or > 65535)
        {
            return null;
        }
        var hostParts = hosts.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Bounded: a code over hostile Wi-Fi must not ask for hundreds of
        // addresses; a hub probably has one or two anyway.
        if (hostParts.Length is 0 or > 8)
        {
            return null;
        }
        // The key is base64url text; malformed text throws FormatException, which is turned into
        // null, and the decoded length must equal LanHubSigning.KeyBytes exactly.
        byte[] keyBytes;
        try
        {
            keyBytes = Base64Url.DecodeFromChars(key);
        }
        catch (FormatException)
        {
            return null;
        }
        if (keyBytes.Length != LanHubSigning.KeyBytes)
        {
            return null;
        }
        return new LanHubJoinUri(businessId, device, humanName, humanShop, hostParts, portNumber, keyBytes);
    }

    /// <summary>
    /// Says hello to the hub named by the scanned code, saves the link and seeds this
    /// device from the hub when nothing is waiting to be sent.
    /// </summary>
    public async Task<LanHubRoundResult> JoinAsync(string uri, Guid joiningUserId, CancellationToken ct)
    {
        var parsed = ParseJoinUri(uri);
        if (parsed is null)
        {
            return LanHubRoundResult.Of("error", "This code is not a Cytanex Wi-Fi code.");
        }

        // The key is protected once, and the same protected value goes into both the temporary
        // link and the saved join.
        var keyProtected = _hubStore.ProtectKey(parsed.Key);
        // A link that is not stored, built only so the HTTP helper can address the hello; the
        // owner is Guid.Empty and the counters are zero.
        var link = new LanHubLink(parsed.BusinessId, parsed.HubDeviceId, parsed.HubName, parsed.Hosts, parsed.Port, keyProtected, null,
            Guid.Empty, null, "seeding", null, null, null, 0, null, 0, DateTimeOffset.UtcNow, null);

        // The hello carries the device name, the app version and this device's last applied
        // migration.
        var hello = JsonSerializer.SerializeToUtf8Bytes(
            new { deviceName = _identity.DeviceName, appVersion = _options.Value.AppVersion,
                  lastMigration = await _snapshots.LocalLastMigrationAsync(ct) }, Web);
        var hi = await _http.SendAsync(link, HttpMethod.Post, "/lan/hub/hello", hello, LanHubCallKind.Json,
            TimeSpan.FromSeconds(15), ct);
        if (hi.Offline)
        {
            return LanHubRoundResult.Of("offline", "The shop computer could not be reached. Is it on and on the same Wi-Fi?");
        }
        // already_paired only counts when the reply is signed; revoked, not_paired or any 401/403
        // map to needs_pairing; anything else reports the code, then the status, then a fixed
        // text.
        if (!hi.Ok)
        {
            var code = hi.Code;
            if (hi.Signed && code == "already_paired")
            {
                return LanHubRoundResult.Of("error",
                    "This device is still paired with the shop computer. Remove it there under Wi-Fi sync, then scan the code again.");
            }
            if (string.Equals(code, "revoked", StringComparison.OrdinalIgnoreCase)
                || string.Equals(code, "not_paired", StringComparison.OrdinalIgnoreCase)
                || (hi.Status is 401 or 403))
            {
                return LanHubRoundResult.Of("needs_pairing", "This device was removed from the shop. Ask the owner for a new code.");
            }
            return LanHubRoundResult.Of("error", code ?? hi.Status?.ToString() ?? "Unknown error");
        }

        // These defaults fail the checks below when the reply omits a field: empty owner, null
        // series, null device key. The business id starts at the code's value, so a reply without
        // businessId passes that one check.
        Guid hubOwnerUserId = Guid.Empty;
        string? hubLastMigration = null;
        var joinedBusinessId = parsed.BusinessId;
        string? series = null;
        byte[]? deviceKey = null;
        if (hi.Body is { Length: > 0 })
        {
            try
            {
                using var doc = JsonDocument.Parse(hi.Body);
                var root = doc.RootElement;
                if (root.TryGetProperty("hubOwnerUserId", out var hubOwner) && hubOwner.TryGetGuid(out var ownerId))
                {
                    hubOwnerUserId = ownerId;
                }
                if (root.TryGetProperty("lastMigration", out var hublm))
                {
                    hubLastMigration = hublm.GetString();
                }
                if (root.TryGetProperty("businessId", out var bid) && bid.TryGetGuid(out var sid))
                {
                    joinedBusinessId = sid;
                }
                if (root.TryGetProperty("series", out var sr) && sr.ValueKind == JsonValueKind.String)
                {
                    series = sr.GetString();
                }
                // The per-device key is derived from the code's key, the hub's salt, the code's
                // business and this device's id; a salt that is not base64url or has the wrong
                // length leaves deviceKey null, which refuses the join.
                if (root.TryGetProperty("keySalt", out var ks) && ks.ValueKind == JsonValueKind.String)
                {
                    try
                    {
                        var salt = Base64Url.DecodeFromChars(ks.GetString()!);
                        if (salt.Length == LanHubSigning.SaltBytes)
                        {
                            deviceKey = LanHubSigning.DeriveDeviceKey(
                                parsed.Key, salt, parsed.BusinessId, _identity.DeviceId);
                        }
                    }
                    catch (FormatException)
                    {
                    }
                }
            }
            catch (JsonException)
            {
                // Unreadable hello: the checks below refuse the join.
            }
        }
        // All four must hold: same business as the code, a known hub owner, a non-empty series and
        // a 32-byte derived key; any miss gives the same message.
        if (joinedBusinessId != parsed.BusinessId
            || hubOwnerUserId == Guid.Empty
            || string.IsNullOrEmpty(series)
            || deviceKey is not { Length: 32 })
        {
            return LanHubRoundResult.Of("error", "The shop computer answered for a different shop. Ask for a new code.");
        }

        // Compare schema migrations: a newer hub stops the join, an older hub
        // is recorded on the link below.
        var localLastMigration = await _snapshots.LocalLastMigrationAsync(ct);
        var isHubOlder = false;
        if (!string.IsNullOrEmpty(hubLastMigration) && !string.IsNullOrEmpty(localLastMigration))
        {
            // Ordinal comparison of migration names: hub "0042_x" against local "0041_y" gives > 0
            // and stops the join. Equal names leave isHubOlder false. If either side reports no
            // migration, nothing is compared and the join goes on.
            var comparison = string.CompareOrdinal(hubLastMigration, localLastMigration);
            if (comparison > 0)
            {
                return LanHubRoundResult.Of("error", "Update this app first: the shop computer runs a newer Cytanex.");
            }
            isHubOlder = comparison < 0;
        }

        // The saved join keeps the protected code key and the separately protected device key,
        // next to the hub owner and series.
        var join = new LanHubJoin(parsed.BusinessId, parsed.HubDeviceId, parsed.HubName, parsed.Hosts, parsed.Port,
            keyProtected, hubOwnerUserId, series, _hubStore.ProtectKey(deviceKey));
        var saved = await _hubStore.JoinAsync(join, ct);
        // Any conflict from the store ends the join before the outbox is touched; the message is
        // the mapped code or the enum name.
        if (saved != LanHubConflict.None)
        {
            return LanHubRoundResult.Of("error", LanHubConflicts.Code(saved) ?? saved.ToString());
        }

        // Outbox rows up to the link's last acknowledged sequence are marked sent without replay.
        await using (var conn = await _dataSource.OpenConnectionAsync(ct))
        {
            // Rows caught up here are tagged 'legacy-lan' in last_error; parked rows are skipped,
            // and with no matching lan_links row the bound is 0, so only rows with seq 0 or below
            // qualify.
            await using var cmd = new NpgsqlCommand(
                """
                UPDATE desktop.sync_outbox SET sent_at = now(), last_error = 'legacy-lan'
                WHERE business_id = @b AND sent_at IS NULL AND parked_at IS NULL
                  AND seq <= COALESCE((SELECT max(last_seq) FROM desktop.lan_links
                                       WHERE business_id = @b AND peer_id = @hub), 0)
                """, conn);
            cmd.Parameters.AddWithValue("b", parsed.BusinessId);
            cmd.Parameters.AddWithValue("hub", parsed.HubDeviceId);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        // The flags are set before the older-hub check, so the device counts as linked even when
        // the link is then blocked as hub_older.
        _state.SetHubSeries(parsed.BusinessId, series);
        _state.SetLinked(parsed.BusinessId, true);

        // An older hub waits for its update; an empty outbox seeds from the hub right away.
        if (isHubOlder)
        {
            await _hubStore.SetLinkStateAsync(parsed.BusinessId, "hub_older", "Update Cytanex on the shop computer.", ct);
            return LanHubRoundResult.Of("hub_older", "Update Cytanex on the shop computer.");
        }
        // Only queued rows are counted here, and SeedAsync refuses again if anything unsent or
        // unresolved remains. With queued rows the link stays in seeding, so a later round pushes
        // them and then seeds.
        if ((await _store.CountsAsync(parsed.BusinessId, ct)).queued == 0)
        {
            return await SeedAsync(parsed.BusinessId, joiningUserId, ct);
        }
        _state.NudgeHub();
        return LanHubRoundResult.Of("seeding", null);
    }

    /// <summary>
    /// Replaces this device's copy of the shop with the hub's snapshot, keeping a backup
    /// of an existing copy first.
    /// </summary>
    public async Task<LanHubRoundResult> SeedAsync(Guid businessId, Guid? ownerHint, CancellationToken ct)
    {
        // The stored link supplies the hub address, owner and keys used for the download.
        var link = await _hubStore.LinkAsync(businessId, ct);
        if (link is null)
        {
            return LanHubRoundResult.Of("error", "not linked");
        }
        // Seeding replaces local data, so any unsent or held outbox row blocks it; held rows get
        // the more specific message.
        var (unsent, unresolved) = await _store.CountsAsync(businessId, ct);
        if (unsent > 0 || unresolved > 0)
        {
            return LanHubRoundResult.Of("error", unresolved > 0
                ? "Some sales on this device need attention first (Sync screen)."
                : "Some sales on this device have not reached the shop computer yet.");
        }
        // The local owner wins over the hint. JoinAsync passes the joining user and RoundAsync
        // passes null, so a round on a device without a local owner cannot seed.
        var owner = await _applier.LocalOwnerAsync(businessId, ct) ?? ownerHint;
        if (owner is null || owner.Value == Guid.Empty)
        {
            return LanHubRoundResult.Of("error", "Sign in as the shop owner on this device first.");
        }

        // The licence check applies only when this business is not yet present; replacing an
        // existing copy is not treated as adding a shop.
        var shopExists = false;
        await using (var conn = await _dataSource.OpenConnectionAsync(ct))
        {
            await using var cmd = new NpgsqlCommand("SELECT 1 FROM public.businesses WHERE \"Id\" = @b", conn);
            cmd.Parameters.AddWithValue("b", businessId);
            shopExists = await cmd.ExecuteScalarAsync(ct) != null;
        }
        if (!shopExists && !(await _entitlements.GetForUserAsync(owner.Value, ct)).CanAddBusiness)
        {
            return LanHubRoundResult.Of("error", "This licence does not allow another shop on this device.");
        }

        if (shopExists)
        {
            // Backups go under DataDirectory/backups/lan, named by the business id in 32-hex form
            // and the UTC time to the second, in the pattern id-yyyyMMddHHmmss.bsnap.
            var backupsDir = Path.Combine(_options.Value.DataDirectory, "backups", "lan");
            Directory.CreateDirectory(backupsDir);
            var backupPath = Path.Combine(backupsDir, $"{businessId:N}-{DateTime.UtcNow:yyyyMMddHHmmss}.bsnap");
            await using (var backup = File.Create(backupPath))
            {
                await _snapshots.ExportAsync(businessId, backup, null, ct);
            }
            // Keeps this business's five newest backups by creation time; an IOException on delete
            // is ignored and the file simply stays.
            foreach (var old in new DirectoryInfo(backupsDir).GetFiles($"{businessId:N}-*.bsnap")
                         .OrderByDescending(f => f.CreationTimeUtc)
                         .Skip(5))
            {
                try
                {
                    old.Delete();
                }
                catch (IOException)
                {
                }
            }
        }

        // A fresh random temp name per seed; the finally removes it on every path, early returns
        // included.
        var tempFile = Path.Combine(Path.GetTempPath(), $"cytanex-seed-{Guid.NewGuid():N}.bsnap");
        try
        {
            var download = await _http.DownloadSnapshotAsync(link, _identity.DeviceName, tempFile, ct);
            if (download.Offline)
            {
                return LanHubRoundResult.Of("offline", null);
            }
            if (!download.Ok)
            {
                return LanHubRoundResult.Of("error", download.Code ?? "Download failed");
            }
            // The cursor header may be absent, and then null is stored as the pull cursor; the
            // series header is required.
            var cursor = download.Headers.TryGetValue("X-Cytanex-Sync-Cursor", out var sentCursor) ? sentCursor : null;
            var series = download.Headers.GetValueOrDefault("X-Cytanex-Lan-Series");
            if (string.IsNullOrEmpty(series))
            {
                return LanHubRoundResult.Of("error", "The shop computer sent no number series.");
            }
            // Read before the import. For example, if the device stood at epoch 3 and the snapshot
            // brings 1, GREATEST(1, 3) + 1 stores 4, so the epoch ends above its pre-seed value. A
            // missing business reads as 0.
            var previousEpoch = await ReplicaEpochAsync(businessId, ct);
            try
            {
                await using var snapshot = File.OpenRead(tempFile);
                // The seeded marker, cursor, series, hub owner and epoch bump are written on the
                // import's own connection and transaction.
                await _snapshots.ImportAsync(snapshot, businessId, owner.Value, async (seedConnection, seedTransaction) =>
                {
                    await LanHubStore.MarkSeededAsync(seedConnection, seedTransaction, businessId, cursor, series, link.HubOwnerUserId, ct);
                    await using var epoch = new NpgsqlCommand(
                        "UPDATE public.businesses SET \"ReplicaEpoch\" = GREATEST(\"ReplicaEpoch\", @e) + 1 WHERE \"Id\" = @b",
                        seedConnection, seedTransaction);
                    epoch.Parameters.AddWithValue("e", previousEpoch);
                    epoch.Parameters.AddWithValue("b", businessId);
                    await epoch.ExecuteNonQueryAsync(ct);
                }, ct, true, null, null, null);
            }
            catch (BusinessSnapshotException ex)
            {
                // Only BusinessSnapshotException becomes an error result; other exceptions
                // propagate after the temp file is removed.
                return LanHubRoundResult.Of("error", ex.Message);
            }
            // The owner's entitlements are invalidated after the import so later checks read them
            // again.
            await _entitlements.InvalidateAsync(owner.Value, ct);
            _state.SetLinked(businessId, true);
            _state.SetHubSeries(businessId, series);
            _log.LogInformation("Seeded {BusinessId} from hub {Hub} as {Series}", businessId, link.HubName, series);
            return new LanHubRoundResult("done", 0, 0, 0, null);
        }
        finally
        {
            try
            {
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>One sync round: push the outbox to the hub, then pull and apply the hub's changes.</summary>
    public async Task<LanHubRoundResult> RoundAsync(Guid businessId, CancellationToken ct)
    {
        // The link state gates the round: needs_pairing returns at once with the stored error, and
        // hub_older asks the hub again before anything is pushed.
        var link = await _hubStore.LinkAsync(businessId, ct);
        if (link is null)
        {
            return LanHubRoundResult.Of("error", "not linked");
        }
        if (string.Equals(link.State, "needs_pairing", StringComparison.OrdinalIgnoreCase))
        {
            return LanHubRoundResult.Of("needs_pairing", link.LastError);
        }
        if (string.Equals(link.State, "hub_older", StringComparison.OrdinalIgnoreCase))
        {
            // Ask the hub again and lift the block once it has caught up.
            var hello = JsonSerializer.SerializeToUtf8Bytes(
                new { deviceName = _identity.DeviceName, appVersion = _options.Value.AppVersion,
                      lastMigration = await _snapshots.LocalLastMigrationAsync(ct) }, Web);
            var hi = await _http.SendAsync(link, HttpMethod.Post, "/lan/hub/hello", hello, LanHubCallKind.Json,
                TimeSpan.FromSeconds(15), ct);
            if (hi.Ok && hi.Body is { Length: > 0 })
            {
                string? hubLastMigration = null;
                try
                {
                    using var doc = JsonDocument.Parse(hi.Body);
                    if (doc.RootElement.TryGetProperty("lastMigration", out var hubMigration))
                    {
                        hubLastMigration = hubMigration.GetString();
                    }
                }
                catch (JsonException)
                {
                    // Unreadable hello: the link stays blocked.
                }
                var localLastMigration = await _snapshots.LocalLastMigrationAsync(ct);
                if (!string.IsNullOrEmpty(hubLastMigration) && !string.IsNullOrEmpty(localLastMigration)
                    && string.CompareOrdinal(hubLastMigration, localLastMigration) <= 0)
                {
                    // When the block is lifted, the state becomes seeding if the link has no
                    // series yet and active otherwise, and the link is re-read so the check below
                    // sees it.
                    await _hubStore.SetLinkStateAsync(businessId, link.Series is null ? "seeding" : "active", null, ct);
                    link = await _hubStore.LinkAsync(businessId, ct) ?? link;
                }
            }
            // An offline or refused hello, or an unreadable reply, leaves hub_older in place, and
            // the round ends here.
            if (string.Equals(link.State, "hub_older", StringComparison.OrdinalIgnoreCase))
            {
                return LanHubRoundResult.Of("hub_older", link.LastError);
            }
        }

        var pushed = 0;
        var parked = 0;
        var pulled = 0;
        // Maps the local owner's id to the hub owner's id to rewrite command bodies before
        // sending; the reverse map is used for pulled changes. With no local owner both maps are
        // empty.
        var localOwner = await _applier.LocalOwnerAsync(businessId, ct);
        var localToHub = new Dictionary<Guid, Guid>();
        if (localOwner is Guid ownerId)
        {
            localToHub.Add(ownerId, link.HubOwnerUserId);
        }

        var stop = false;
        // Batches of 50 pending rows, excluding those in InFlight; the loop ends on an empty
        // batch, a parked row or cancellation.
        while (!stop && !ct.IsCancellationRequested)
        {
            var batch = await _store.PendingAsync(businessId, 50, _state.InFlight, ct);
            if (batch.Count == 0)
            {
                break;
            }
            foreach (var pending in batch)
            {
                var command = pending.Command;
                var body = !string.IsNullOrEmpty(command.Body)
                    ? DesktopUserIds.ToCloud(command.Body, localToHub)
                    : command.Body;
                // The payload is the command with the rewritten body and ActorUserId cleared.
                var payload = JsonSerializer.SerializeToUtf8Bytes(command with { Body = body, ActorUserId = null }, Web);
                // Commands are sent one at a time in batch order, and any retryable failure
                // returns before later rows, so the hub never sees them out of order.
                var sent = await _http.SendAsync(link, HttpMethod.Post, "/lan/hub/replay", payload, LanHubCallKind.Replay,
                    TimeSpan.FromSeconds(30), ct);
                if (sent.Ok)
                {
                    await _store.MarkSentAsync(command.CommandId, ct);
                    pushed++;
                    // A diverged reply marks the link seeding but pushing goes on; the re-read
                    // after the loop then reseeds once the outbox is empty.
                    if (sent.Headers.GetValueOrDefault("X-Cytanex-Lan-Diverged") == "1")
                    {
                        _log.LogInformation("Hub ran {CommandId} with fewer rows than this device; refreshing the copy.", command.CommandId);
                        await _hubStore.SetLinkStateAsync(businessId, "seeding", "Refreshing this copy from the shop computer.", ct);
                    }
                    continue;
                }

                // The reason prefers the problem detail, then the title, then the transport code,
                // then Offline or the status. A 422 with title "Validation" and detail "Price
                // missing" gives "Price missing".
                var (title, detail) = Problem(sent.Body);
                var reason = detail ?? title ?? sent.Code
                    ?? (sent.Offline ? "Offline" : sent.Status?.ToString() ?? "Unknown error");
                // Retryable: offline, no status, 5xx, 429, a 409 titled exactly Concurrency, or
                // any unsigned reply. These record an attempt and back off, and the row stays
                // pending for the next round.
                var concurrency = sent.Status == 409 && string.Equals(title, "Concurrency", StringComparison.Ordinal);
                var transient = sent.Offline || sent.Status is null || sent.Status >= 500 || sent.Status == 429;
                if (transient || concurrency || !sent.Signed)
                {
                    await _store.MarkAttemptAsync(command.CommandId, reason, ct);
                    await Backoff(link, reason, ct);
                    return LanHubRoundResult.Of(sent.Offline ? "offline" : "error", reason);
                }
                // Signed 401/403 replies with these codes mark the link needs_pairing; other
                // 401/403 replies are retried with backoff.
                if ((sent.Status is 401 or 403)
                    && (sent.Code is "revoked" or "not_paired" or "bad_signature" or "not_shared"))
                {
                    await _hubStore.SetLinkStateAsync(businessId, "needs_pairing", "This device must be paired again.", ct);
                    return LanHubRoundResult.Of("needs_pairing", "This device must be paired again.");
                }
                if (sent.Status is 401 or 403)
                {
                    await _store.MarkAttemptAsync(command.CommandId, reason, ct);
                    await Backoff(link, reason, ct);
                    return LanHubRoundResult.Of("error", reason);
                }
                // Any other 4xx parks the row so it no longer blocks. break leaves the batch and
                // stop leaves the outer loop, and the round goes on to pull.
                if (sent.Status is >= 400 and < 500)
                {
                    _log.LogWarning("Hub refused {Method} {Path} ({Status}): {Reason}. Parked for review.",
                        command.Method, command.Path, sent.Status, reason);
                    await _store.ParkAsync(command.CommandId, reason, ct);
                    parked++;
                    stop = true;
                    break;
                }
                // Remaining statuses, such as 3xx, are treated as retryable.
                await _store.MarkAttemptAsync(command.CommandId, reason, ct);
                await Backoff(link, reason, ct);
                return LanHubRoundResult.Of("error", reason);
            }
        }

        // Re-read to see a seeding state set by a diverged replay in this round or an earlier one.
        link = await _hubStore.LinkAsync(businessId, ct) ?? link;
        if (string.Equals(link.State, "seeding", StringComparison.OrdinalIgnoreCase))
        {
            // While the link is seeding, nothing is pulled; the reseed runs only once nothing is
            // waiting or held.
            var (waiting, held) = await _store.CountsAsync(businessId, ct);
            if (waiting == 0 && held == 0)
            {
                return await SeedAsync(businessId, null, ct);
            }
            return new LanHubRoundResult("done", pushed, parked, pulled, null);
        }

        // Pulling starts from the stored cursor; a null cursor is sent as empty text.
        var cursor = link.PullCursor;
        var hubToLocal = localToHub.ToDictionary(m => m.Value, m => m.Key);
        var pages = 0;
        // At most 200 requests per round, each asking for up to 500 changes; pages only counts
        // requests that reported More.
        while (pages < 200 && !ct.IsCancellationRequested)
        {
            var path = "/lan/hub/changes?cursor=" + Uri.EscapeDataString(cursor ?? "") + "&limit=500";
            var changes = await _http.SendAsync(link, HttpMethod.Get, path, null, LanHubCallKind.Json,
                TimeSpan.FromSeconds(30), ct);
            // Only signed 401/403 replies with pairing codes unpair; unsigned ones fall through to
            // backoff.
            if (changes is { Signed: true, Status: 401 or 403 }
                && (changes.Code is "revoked" or "not_paired" or "bad_signature" or "not_shared"))
            {
                await _hubStore.SetLinkStateAsync(businessId, "needs_pairing", "This device must be paired again.", ct);
                return new LanHubRoundResult("needs_pairing", pushed, parked, pulled, "This device must be paired again.");
            }
            // Other failures back off and return the counts so far; rows already pushed stay
            // marked sent.
            if (!changes.Ok)
            {
                await Backoff(link, changes.Offline ? "Offline" : changes.Code ?? "The shop computer refused the update.", ct);
                return new LanHubRoundResult(changes.Offline ? "offline" : "error", pushed, parked, pulled, changes.Code);
            }

            DesktopChangePage? page = null;
            try
            {
                // A reply that is not valid JSON, or the JSON literal null, leaves page null.
                page = JsonSerializer.Deserialize<DesktopChangePage>(changes.Body, Web);
            }
            catch (JsonException)
            {
            }
            if (page is null)
            {
                await Backoff(link, "The shop computer sent an unreadable update.", ct);
                return new LanHubRoundResult("error", pushed, parked, pulled, "unreadable page");
            }

            if (page.Changes.Count > 0)
            {
                // Non-empty pages go to the applier with the hub-to-local map and the page's
                // cursor. If it returns false, the pull stops, yet the round is still recorded as
                // successful below.
                if (!await _applier.ApplyAsync(businessId, hubToLocal, page, ct, CursorTarget.Hub))
                {
                    _state.NudgeHub();
                    break;
                }
                pulled += page.Changes.Count;
            }
            else if (page.Cursor != cursor)
            {
                // An empty page that moves the cursor is saved in its own transaction, so the next
                // round does not ask for the same position again.
                await using var conn = await _dataSource.OpenConnectionAsync(ct);
                await using var tx = await conn.BeginTransactionAsync(ct);
                await LanHubStore.SetPullCursorAsync(conn, tx, businessId, page.Cursor, ct);
                await tx.CommitAsync(ct);
            }
            // The local cursor moves for the next request whether or not the page had changes.
            cursor = page.Cursor;
            if (!page.More)
            {
                break;
            }
            pages++;
        }

        // A successful round is recorded with no reason and no retry time.
        await _hubStore.RecordRoundAsync(businessId, true, null, null, ct);
        return new LanHubRoundResult("done", pushed, parked, pulled, null);
    }

    /// <summary>Unpairs this device from the hub; refused while anything is still waiting to be sent.</summary>
    public async Task<bool> LeaveAsync(Guid businessId, CancellationToken ct)
    {
        // Same rule as seeding: leaving with unsent or held rows would strand them, so the call
        // returns false.
        var (unsent, unresolved) = await _store.CountsAsync(businessId, ct);
        if (unsent > 0 || unresolved > 0)
        {
            return false;
        }
        var link = await _hubStore.LinkAsync(businessId, ct);
        if (link is not null)
        {
            try
            {
                // The goodbye is best effort with a 5-second timeout; any exception except
                // cancellation is logged at debug level, and the link is removed anyway.
                await _http.SendAsync(link, HttpMethod.Post, "/lan/hub/bye", "{}"u8.ToArray(), LanHubCallKind.Json,
                    TimeSpan.FromSeconds(5), ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogDebug(ex, "Goodbye to the shop computer for {BusinessId} failed.", businessId);
            }
        }
        // The local link and both flags are cleared whatever the hub answered.
        await _hubStore.RemoveLinkAsync(businessId, ct);
        _state.SetLinked(businessId, false);
        _state.SetHubSeries(businessId, null);
        return true;
    }

    /// <summary>
    /// Reads the business's current ReplicaEpoch; a missing row, a NULL or a non-int value reads as
    /// 0.
    /// </summary>
    private async Task<int> ReplicaEpochAsync(Guid businessId, CancellationToken ct)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        await using var cmd = new NpgsqlCommand("SELECT \"ReplicaEpoch\" FROM public.businesses WHERE \"Id\" = @b", conn);
        cmd.Parameters.AddWithValue("b", businessId);
        return await cmd.ExecuteScalarAsync(ct) is int epoch ? epoch : 0;
    }

    /// <summary>Reads title and detail from a problem-details reply body.</summary>
    private static (string? Title, string? Detail) Problem(byte[]? body)
    {
        // An empty or null body fails parsing and gives both nulls, as do non-object roots and a
        // title or detail that is not a string.
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return (null, null);
            }
            return (
                root.TryGetProperty("title", out var title) && title.ValueKind == JsonValueKind.String ? title.GetString() : null,
                root.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String ? detail.GetString() : null);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Waits 2·2^n seconds for n consecutive failures, with n capped at 6 and the delay at 60, plus
    /// up to 20% jitter: n=0 gives 2 s, n=3 gives 16 s, n≥5 gives 60 s (64 capped). The count comes
    /// from the link as loaded at the start of the round, and the failure is recorded with its
    /// reason and retry time.
    /// </summary>
    private async Task Backoff(LanHubLink link, string reason, CancellationToken ct)
    {
        var delay = Math.Min(60d, 2d * Math.Pow(2d, Math.Min(link.ConsecutiveFailures, 6)));
        var jitter = Random.Shared.NextDouble() * delay * 0.2;
        var retryAt = DateTimeOffset.UtcNow.AddSeconds(delay + jitter);
        await _hubStore.RecordRoundAsync(link.BusinessId, false, reason, retryAt, ct);
    }
}
