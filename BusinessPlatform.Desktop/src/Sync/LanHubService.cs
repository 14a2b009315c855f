using System.Buffers.Text;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// One shop's LAN hub, end to end: turning it on (mint the key, make sure the shop is replicable,
/// resolve outbox rows nothing will send), handing pairing to another tablet, key rotation and
/// revocation. Owns no state of its own; it writes through the hub store and the database.
/// </summary>
public sealed class LanHubService
{
    private LanHubStore _hubs;
    private NpgsqlDataSource _data;
    private DesktopChangeFeedService _feed;
    private ILanHubIdentity _identity;
    private ILogger<LanHubService> _log;

    public LanHubService(LanHubStore store, NpgsqlDataSource dataSource, DesktopChangeFeedService feed, ILanHubIdentity identity, ILogger<LanHubService> log)
    {
        this._hubs = store;
        this._data = dataSource;
        this._feed = feed;
        this._identity = identity;
        this._log = log;
    }

    // ---- hub management
    //
    // Turning the hub on stores a fresh key, then declares the shop desktop-managed (mode 1)
    // unless a row for it already exists, makes sure the change-feed triggers are in place and
    // waits for older transactions to finish.
    //
    // A shop with no cloud link has its unsent, unparked outbox rows marked as resolved.
    public async Task<LanHubConflict> EnableAsync(Guid businessId, CancellationToken ct)
    {
        // The key is minted and stored first; a conflict from the store returns before anything
        // touches the managed-shop row, the triggers or the outbox.
        var conflict = await this._hubs.EnableHubAsync(businessId, this._hubs.ProtectKey(LanHubSigning.NewKey()), ct);
        if (conflict != LanHubConflict.None) return conflict;

        // Only used when no row exists for the shop yet; an existing row keeps its own id, mode
        // and link details.
        var managedId = Guid.CreateVersion7();
        // A missing license or activation id is written as the empty Guid rather than null.
        var licenseId = this._identity.LicenseId ?? Guid.Empty;
        var activationId = this._identity.ActivationId ?? Guid.Empty;
        // The NOT EXISTS guard makes the insert a no-op on a second enable, so repeating
        // EnableAsync never duplicates the shop row.
        await using (var connection = await this._data.OpenConnectionAsync(ct))
        await using (var command = new NpgsqlCommand(
            "INSERT INTO public.desktop_managed_businesses (\"Id\",\"BusinessId\",\"LicenseId\",\"ActivationId\",\"LinkedAtUtc\",\n" +
            "    \"CreatedAtUtc\",\"CreatedByUserId\",\"Mode\")\n" +
            "SELECT @id, @b, @lic, @act, now(), now(), '00000000-0000-0000-0000-000000000000', 1\n" +
            "WHERE NOT EXISTS (SELECT 1 FROM public.desktop_managed_businesses WHERE \"BusinessId\" = @b)", connection))
        {
            command.Parameters.AddWithValue("id", managedId);
            command.Parameters.AddWithValue("b", businessId);
            command.Parameters.AddWithValue("lic", licenseId);
            command.Parameters.AddWithValue("act", activationId);
            await command.ExecuteNonQueryAsync(ct);
        }
        // Triggers go in before the wait below, so any transaction that starts after this point is
        // captured by them.
        await this._feed.EnsureTriggersAsync(ct);
        await using (var connection = await this._data.OpenConnectionAsync(ct))
        {
            // Waiting out transactions already open means none of them can commit a change that
            // slipped in before the triggers existed.
            await DesktopChangeFeedService.WaitForOlderTransactionsAsync(connection, ct);
        }
        await using (var connection = await this._data.OpenConnectionAsync(ct))
        {
            // Any single row in cloud_links counts as a link; its contents are not read.
            await using (var check = new NpgsqlCommand("SELECT 1 FROM desktop.cloud_links WHERE business_id = @b LIMIT 1", connection))
            {
                check.Parameters.AddWithValue("b", businessId);
                var hasCloudLink = await check.ExecuteScalarAsync(ct) != null;
                if (!hasCloudLink)
                {
                    // Without a cloud link nothing will send these rows; mark them resolved.
                    await using var resolve = new NpgsqlCommand(
                        "UPDATE desktop.sync_outbox SET sent_at = now(), last_error = 'legacy-lan'\n" +
                        "WHERE business_id = @b AND sent_at IS NULL AND parked_at IS NULL", connection);
                    resolve.Parameters.AddWithValue("b", businessId);
                    // Only rows neither sent nor parked are touched, so parked rows keep their
                    // state and a rerun finds nothing left to mark.
                    var resolved = await resolve.ExecuteNonQueryAsync(ct);
                    if (resolved > 0) this._log.LogInformation("Marked {Count} legacy outbox row(s) for shop {BusinessId}.", resolved, businessId);
                }
            }
        }
        return LanHubConflict.None;
    }

    /// <summary>Turns the hub off: removes the key and stands replication down.</summary>
    public async Task<bool> DisableAsync(Guid businessId, CancellationToken ct)
    {
        // The hub's removal result is what the caller gets back; the database clean-up below runs
        // whether or not a hub existed.
        var removed = await this._hubs.DisableHubAsync(businessId, ct);
        await using var connection = await this._data.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);
        // Only mode-1 rows are deleted, so a shop row that enabling did not create as mode 1
        // survives disabling.
        await using (var command = new NpgsqlCommand(
            "DELETE FROM public.desktop_managed_businesses WHERE \"BusinessId\" = @b AND \"Mode\" = 1", connection, tx))
        {
            command.Parameters.AddWithValue("b", businessId);
            await command.ExecuteNonQueryAsync(ct);
        }
        // The row delete and the feed's forgetting commit together, so neither is left done
        // without the other.
        await DesktopChangeFeedService.ForgetAsync(connection, tx, businessId, ct);
        await tx.CommitAsync(ct);
        return removed;
    }

    /// <summary>The pairing details for another tablet: this device, the shop and its name, and the hub's key as base64url. Null when the shop has no hub.</summary>
    public async Task<LanHubPairing> PairingAsync(Guid businessId, CancellationToken ct)
    {
        var hub = await this._hubs.HubShopAsync(businessId, ct);
        if (hub == null) return null;
        string businessName;
        await using (var connection = await this._data.OpenConnectionAsync(ct))
        await using (var command = new NpgsqlCommand("SELECT \"Name\" FROM public.businesses WHERE \"Id\" = @b", connection))
        {
            command.Parameters.AddWithValue("b", businessId);
            // A shop with no name row, or a non-text name, pairs with an empty name rather than
            // failing.
            businessName = await command.ExecuteScalarAsync(ct) is string name ? name : string.Empty;
        }
        // The stored key is unprotected only here, to hand the raw key to the pairing tablet.
        var key = Base64Url.EncodeToString(this._hubs.UnprotectKey(hub.KeyProtected));
        return new LanHubPairing(this._identity.DeviceId, this._identity.DeviceName, businessId, businessName, key);
    }


    /// <summary>Replaces the hub's key with a freshly minted one.</summary>
    public async Task<bool> RotateAsync(Guid businessId, CancellationToken ct)
    {
        return await this._hubs.RotateHubKeyAsync(businessId, this._hubs.ProtectKey(LanHubSigning.NewKey()), ct);
    }

    /// <summary>The known tablets for a shop — including ones already revoked.</summary>
    public Task<List<LanHubDevice>> DevicesAsync(Guid businessId, CancellationToken ct)
    {
        return this._hubs.HubDevicesAsync(businessId, ct);
    }

    /// <summary>Revokes one tablet: it stops syncing, and rotating the key stops anyone who already has the old one.</summary>
    public async Task<bool> RevokeAsync(Guid businessId, string deviceId, CancellationToken ct)
    {
        if (!await this._hubs.RevokeHubDeviceAsync(businessId, deviceId, ct)) return false;
        // The rotation result is ignored; success means the tablet was revoked, and the rotation
        // is an extra step after it.
        await this._hubs.RotateHubKeyAsync(businessId, this._hubs.ProtectKey(LanHubSigning.NewKey()), ct);
        return true;
    }
}
