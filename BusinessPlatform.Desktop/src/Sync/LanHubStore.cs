using System.Data;
using System.Globalization;
using Microsoft.AspNetCore.DataProtection;
using Npgsql;
using NpgsqlTypes;

namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// Local persistence for the DynaLAN tier. On the hub side it keeps the per-shop hub
/// (<c>desktop.lan_hub_shops</c>, which shop this station publishes and the monotonic
/// <c>next_series</c> counter) and the enrolled devices (<c>desktop.lan_hub_devices</c>).
/// On the client side it keeps this station's joins (<c>desktop.lan_hub_links</c>, one per shop).
///
/// <para>Every query is scoped to a <c>business_id</c>.</para>
///
/// <para>Keys are stored sealed with Data Protection.</para>
/// </summary>
public sealed class LanHubStore(NpgsqlDataSource dataSource, IDataProtectionProvider protection)
{
    /// <summary>
    /// The purpose string isolates these ciphertexts. Values sealed under another purpose will not
    /// unprotect here, and changing this string makes every stored key unreadable.
    /// </summary>
    private readonly IDataProtector _keys = protection.CreateProtector("Cytanex.LanHub.Key");

    /// <summary>
    /// The raw key bytes are Base64-encoded first because the protector is used through its string
    /// overloads. UnprotectKey reverses both steps, so keys round-trip byte for byte.
    /// </summary>
    public string ProtectKey(byte[] key) => _keys.Protect(Convert.ToBase64String(key));
    public byte[] UnprotectKey(string keyProtected) => Convert.FromBase64String(_keys.Unprotect(keyProtected));

    // -------------------------------------------------------------------------------- shop

    /// <summary>
    /// Turn DynaLAN on for this shop with a sealed key. The shop's counter starts one past
    /// the highest L series already recorded for the business.
    /// </summary>
    public async Task<LanHubConflict> EnableHubAsync(Guid businessId, string keyProtected, CancellationToken ct)
    {
        var conflict = await ConflictAsync(businessId, enabling: true, ct);
        if (conflict != LanHubConflict.None) return conflict;

        // Seed the counter one past the highest L series found in the business's sequence
        // settings (1 when there is none), so a new client never receives a series in use.
        const string seed = """
            INSERT INTO desktop.lan_hub_shops (business_id, key_protected, next_series)
            SELECT @b, @k, 1 + COALESCE((
                SELECT max(substring(s."Key" FROM '^seq:[^:]+:(?:[^:]*-)?L([0-9]+):[0-9]+$')::int)
                FROM public.business_settings s
                WHERE s."BusinessId" = @b AND s."Key" ~ '^seq:[^:]+:(?:[^:]*-)?L[0-9]+:[0-9]+$'), 0)
            WHERE NOT EXISTS (SELECT 1 FROM desktop.lan_hub_links WHERE business_id = @b)
              AND NOT EXISTS (SELECT 1 FROM desktop.cloud_links WHERE business_id = @b AND lower(mode) = 'shared')
            ON CONFLICT (business_id) DO NOTHING
            """;

        // The NOT EXISTS guards repeat the conflict read inside the insert, so a client join or
        // shared cloud link that appears after ConflictAsync blocks the insert. As an example of
        // the seed, settings holding L3 and L7 give next_series 8, and no matching key gives 1. ON
        // CONFLICT makes enabling an already enabled shop a no-op that keeps its existing key and
        // counter.
        var rows = await ExecAsync(seed, ct, ("b", businessId), ("k", keyProtected));
        if (rows == 0)
        {
            // Nothing inserted: already enabled, or a conflicting row appeared since the read above.
            var now = await HubShopAsync(businessId, ct);
            // Zero rows with a shop row present means the hub was already on, which counts as
            // success. Zero rows with no shop row means a guard blocked the insert, so the
            // conflict is read again to report which one.
            return now is null ? await ConflictAsync(businessId, enabling: true, ct) : LanHubConflict.None;
        }
        return LanHubConflict.None;
    }

    /// <summary>
    /// Turn DynaLAN off: removes the shop and all of its enrolled devices.
    /// </summary>
    public async Task<bool> DisableHubAsync(Guid businessId, CancellationToken ct)
    {
        await using var conn = await dataSource.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Devices are deleted before the shop inside one transaction, so a failure part way leaves
        // both tables as they were. The return value reflects only whether a shop row existed.
        await Exec(conn, tx, "DELETE FROM desktop.lan_hub_devices WHERE business_id = @b", ct, ("b", businessId));
        var removed = await Exec(conn, tx, "DELETE FROM desktop.lan_hub_shops WHERE business_id = @b", ct, ("b", businessId));

        await tx.CommitAsync(ct);
        return removed > 0;
    }


    /// <summary>
    /// Swap the sealed key and stamp <c>rotated_at</c> with the current time.
    /// Returns false when the shop is not a hub.
    /// </summary>
    public async Task<bool> RotateHubKeyAsync(Guid businessId, string keyProtected, CancellationToken ct)
    {
        await using var conn = await dataSource.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // clock_timestamp() gives the actual wall time of this statement rather than the
        // transaction start. IsBlocked compares this against revoked_at, which is also taken with
        // clock_timestamp().
        var rows = await Exec(conn, tx,
            "UPDATE desktop.lan_hub_shops SET key_protected = @k, rotated_at = clock_timestamp() WHERE business_id = @b",
            ct, ("b", businessId), ("k", keyProtected));
        if (rows == 0)
        {
            // Zero rows means no shop row, so the transaction is rolled back and false is
            // returned.
            await tx.RollbackAsync(ct);
            return false;
        }

        await tx.CommitAsync(ct);
        return true;
    }

    public async Task<LanHubShop?> HubShopAsync(Guid businessId, CancellationToken ct)
    {
        await using var conn = await dataSource.OpenConnectionAsync(ct);
        await using var cmd = new NpgsqlCommand(
            """
            SELECT business_id, key_protected, next_series, enabled_at, rotated_at
            FROM desktop.lan_hub_shops WHERE business_id = @b
            """, conn);
        cmd.Parameters.AddWithValue("b", businessId);

        await using var r = await cmd.ExecuteReaderAsync(ct);
        // No row means this station is not hosting the shop.
        if (!await r.ReadAsync(ct)) return null;
        return new LanHubShop(
            r.GetGuid(0), r.GetString(1), r.GetInt32(2), r.GetFieldValue<DateTimeOffset>(3),
            r.IsDBNull(4) ? null : r.GetFieldValue<DateTimeOffset>(4));
    }

    // -------------------------------------------------------------------------------- enrollment

    /// <summary>
    /// Enroll a device, idempotently per (shop, device). A NEW device gets the next series
    /// from the shop's counter, claimed under a row lock on the shop, so concurrent
    /// enrollments can never draw the same number. A RE-ENROLL keeps its existing series;
    /// its name and sealed key are replaced, last_seen is refreshed and any revocation is cleared.
    /// Returns null when the shop is not a hub.
    /// </summary>
    public async Task<string?> PairDeviceAsync(Guid businessId, string deviceId, string deviceName,
        string deviceKeyProtected, CancellationToken ct)
    {
        await using var conn = await dataSource.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Serialize enrollment for this shop: the lookup and the claim run under one lock hold.
        const string lockSql = "SELECT 1 FROM desktop.lan_hub_shops WHERE business_id = @b FOR UPDATE";

        string? series;
        await using var shop = new NpgsqlCommand(lockSql, conn, tx);
        shop.Parameters.AddWithValue("b", businessId);
        // This lock on the shop row is taken before the device lookup. Two enrollments of the same
        // shop therefore queue here and cannot both see "no series" and then claim separately. A
        // missing shop row means the hub is off, so the caller gets null and nothing is written.
        if (await shop.ExecuteScalarAsync(ct) is null)
        {
            await tx.RollbackAsync(ct);
            return null;
        }

        const string lookup = "SELECT series FROM desktop.lan_hub_devices WHERE business_id = @b AND device_id = @d";
        await using (var existing = new NpgsqlCommand(lookup, conn, tx))
        {
            existing.Parameters.AddWithValue("b", businessId);
            existing.Parameters.AddWithValue("d", deviceId);
            series = await existing.ExecuteScalarAsync(ct) as string;
        }

        if (series is null)
        {
            const string claim = """
                UPDATE desktop.lan_hub_shops SET next_series = next_series + 1
                WHERE business_id = @b
                RETURNING next_series - 1
                """;
            await using (var cmd = new NpgsqlCommand(claim, conn, tx))
            {
                cmd.Parameters.AddWithValue("b", businessId);
                // The claim returns the value before the increment, so a counter at 8 hands out
                // "L8" and leaves 9. The cast assumes a row came back, which the FOR UPDATE read
                // above guarantees while the lock is held.
                series = "L" + ((int)(await cmd.ExecuteScalarAsync(ct))!).ToString(CultureInfo.InvariantCulture);
            }
        }

        // A pairing is a fresh sealed key, a fresh name, a refreshed last_seen and a cleared revocation.
        const string upsert = """
            INSERT INTO desktop.lan_hub_devices (business_id, device_id, device_name, series, last_seen, key_protected)
            VALUES (@b, @d, @n, @s, now(), @k)
            ON CONFLICT (business_id, device_id) DO UPDATE SET device_name = excluded.device_name,
                key_protected = excluded.key_protected, revoked_at = NULL, last_seen = now()
            """;
        // On re-enroll the series column is left out of the update set, so a device keeps its
        // first series even though @s is passed. first_seen is not touched either. A null name is
        // stored as an empty string.
        await Exec(conn, tx, upsert, ct,
            ("b", businessId), ("d", deviceId), ("n", deviceName ?? ""), ("s", series!), ("k", deviceKeyProtected));

        await tx.CommitAsync(ct);
        return series!;
    }

    /// <summary>
    /// Mint the next series for an existing, non-revoked device. Returns null if the device
    /// no longer exists or is revoked.
    /// </summary>
    public async Task<string?> NewSeriesAsync(Guid businessId, string deviceId, CancellationToken ct)
    {
        await using var conn = await dataSource.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Same claim as Pair; the device must exist and be non-revoked.
        const string claim = """
            WITH next AS (
                UPDATE desktop.lan_hub_shops SET next_series = next_series + 1
                WHERE business_id = @b AND EXISTS (SELECT 1 FROM desktop.lan_hub_devices
                                                   WHERE business_id = @b AND device_id = @d AND revoked_at IS NULL)
                RETURNING next_series - 1 AS n)
            UPDATE desktop.lan_hub_devices SET series = 'L' || (SELECT n FROM next)
            WHERE business_id = @b AND device_id = @d AND EXISTS (SELECT 1 FROM next)
            RETURNING series
            """;
        // The CTE bumps the shop counter only when the device exists and is not revoked, and the
        // outer update only runs when the CTE produced a row. A missing or revoked device
        // therefore consumes no number and yields null. The device's previous series is
        // overwritten, not kept.
        await using var cmd = new NpgsqlCommand(claim, conn, tx);
        cmd.Parameters.AddWithValue("b", businessId);
        cmd.Parameters.AddWithValue("d", deviceId);
        var newSeries = await cmd.ExecuteScalarAsync(ct) as string;

        await tx.CommitAsync(ct);
        return newSeries;
    }

    public async Task<List<LanHubDevice>> HubDevicesAsync(Guid businessId, CancellationToken ct)
    {
        await using var conn = await dataSource.OpenConnectionAsync(ct);
        await using var cmd = new NpgsqlCommand(
            """
            SELECT business_id, device_id, device_name, series, first_seen, last_seen, revoked_at
            FROM desktop.lan_hub_devices WHERE business_id = @b ORDER BY first_seen
            """, conn);
        cmd.Parameters.AddWithValue("b", businessId);

        var list = new List<LanHubDevice>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(new LanHubDevice(
                r.GetGuid(0), r.GetString(1), r.GetString(2), r.GetString(3),
                r.GetFieldValue<DateTimeOffset>(4), r.IsDBNull(5) ? null : r.GetFieldValue<DateTimeOffset>(5),
                r.IsDBNull(6) ? null : r.GetFieldValue<DateTimeOffset>(6), null));
        return list;
    }

    // Single-device read, including the sealed key.
    public async Task<LanHubDevice?> HubDeviceAsync(Guid businessId, string deviceId, CancellationToken ct)
    {
        await using var conn = await dataSource.OpenConnectionAsync(ct);
        await using var cmd = new NpgsqlCommand(
            """
            SELECT business_id, device_id, device_name, series, first_seen, last_seen, revoked_at, key_protected
            FROM desktop.lan_hub_devices WHERE business_id = @b AND device_id = @d
            """, conn);
        cmd.Parameters.AddWithValue("b", businessId);
        cmd.Parameters.AddWithValue("d", deviceId);

        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null;
        return new LanHubDevice(
            r.GetGuid(0), r.GetString(1), r.GetString(2), r.GetString(3),
            r.GetFieldValue<DateTimeOffset>(4), r.IsDBNull(5) ? null : r.GetFieldValue<DateTimeOffset>(5),
            r.IsDBNull(6) ? null : r.GetFieldValue<DateTimeOffset>(6), r.IsDBNull(7) ? null : r.GetString(7));
    }

    /// <summary>Bump the device's last_seen.</summary>
    public Task TouchHubDeviceAsync(Guid businessId, string deviceId, CancellationToken ct)
        => ExecAsync("UPDATE desktop.lan_hub_devices SET last_seen = now() WHERE business_id = @b AND device_id = @d",
            ct, ("b", businessId), ("d", deviceId));

    /// <summary>Clear the device's sealed LAN key. Revoked devices are left untouched.</summary>
    public async Task<bool> ForgetDeviceKeyAsync(Guid businessId, string deviceId, CancellationToken ct)
    {
        // The revoked_at filter means a revoked device keeps its stored key and the call returns
        // false.
        var rows = await ExecAsync(
            """
            UPDATE desktop.lan_hub_devices SET key_protected = NULL
            WHERE business_id = @b AND device_id = @d AND revoked_at IS NULL
            """, ct, ("b", businessId), ("d", deviceId));
        return rows > 0;
    }

    public async Task<bool> RevokeHubDeviceAsync(Guid businessId, string deviceId, CancellationToken ct)
    {
        var rows = await ExecAsync(
            """
            UPDATE desktop.lan_hub_devices SET revoked_at = clock_timestamp()
            WHERE business_id = @b AND device_id = @d
            """, ct, ("b", businessId), ("d", deviceId));
        return rows > 0;
    }

    /// <summary>
    /// A revoked device is blocked, unless it was revoked at or before the shop's last key
    /// rotation. A device that was never revoked is not blocked.
    /// </summary>
    public static bool IsBlocked(LanHubDevice? device, LanHubShop shop) =>
        device?.RevokedAtUtc is { } revoked && (shop.RotatedAtUtc is not { } rot || revoked > rot);

    // -------------------------------------------------------------------------------- client

    public Task<List<LanHubLink>> LinksAsync(CancellationToken ct) =>
        ReadLinksAsync(LinkColumns + " ORDER BY joined_at", null, ct);

    public async Task<LanHubLink?> LinkAsync(Guid businessId, CancellationToken ct) =>
        (await ReadLinksAsync(LinkColumns + " WHERE business_id = @b", businessId, ct)).FirstOrDefault();

    private async Task<List<LanHubLink>> ReadLinksAsync(string sql, Guid? businessId, CancellationToken ct)
    {
        await using var conn = await dataSource.OpenConnectionAsync(ct);
        await using var cmd = new NpgsqlCommand(sql, conn);
        // LinksAsync passes no business id, and the query text has no @b in that case, so no
        // parameter is needed.
        if (businessId is { } b) cmd.Parameters.AddWithValue("b", b);

        var list = new List<LanHubLink>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            list.Add(new LanHubLink(
                r.GetGuid(0), r.GetString(1), r.GetString(2), r.GetFieldValue<string[]>(3),
                r.GetInt32(4), r.GetString(5), r.IsDBNull(6) ? null : r.GetString(6),
                r.GetGuid(7), r.IsDBNull(8) ? null : r.GetString(8), r.GetString(9),
                r.IsDBNull(10) ? null : r.GetFieldValue<DateTimeOffset>(10),
                r.IsDBNull(11) ? null : r.GetFieldValue<DateTimeOffset>(11),
                r.IsDBNull(12) ? null : r.GetString(12), r.GetInt32(13),
                r.IsDBNull(14) ? null : r.GetFieldValue<DateTimeOffset>(14),
                r.GetInt32(15), r.GetFieldValue<DateTimeOffset>(16), r.IsDBNull(17) ? null : r.GetString(17)));
        }
        return list;
    }

    /// <summary>Join another station's hub for this shop, after the same conflict read as the cloud join.</summary>
    public async Task<LanHubConflict> JoinAsync(LanHubJoin join, CancellationToken ct)
    {
        var conflict = await ConflictAsync(join.BusinessId, enabling: false, ct);
        if (conflict != LanHubConflict.None) return conflict;

        // The NOT EXISTS checks repeat the read above inside the statement, so a hub or cloud
        // link that appeared in between makes the insert a no-op.
        const string upsert = """
            INSERT INTO desktop.lan_hub_links (business_id, hub_device_id, hub_name, hosts, port, key_protected,
                hub_owner_user_id, state, series, device_key_protected)
            SELECT @b, @d, @n, @h, @p, @k, @o, @s, @series, @dk
            WHERE NOT EXISTS (SELECT 1 FROM desktop.lan_hub_shops WHERE business_id = @b)
              AND NOT EXISTS (SELECT 1 FROM desktop.cloud_links WHERE business_id = @b)
            ON CONFLICT (business_id) DO UPDATE SET hub_device_id = excluded.hub_device_id,
                hub_name = excluded.hub_name, hosts = excluded.hosts, port = excluded.port,
                key_protected = excluded.key_protected, hub_owner_user_id = excluded.hub_owner_user_id,
                series = excluded.series, device_key_protected = excluded.device_key_protected,
                pull_cursor = NULL, state = excluded.state, last_error = NULL,
                consecutive_failures = 0, next_attempt_at = NULL, clock_offset_ms = 0, joined_at = now()
            """;

        // A re-join of the same business replaces the hub details and resets all sync progress:
        // cursor, errors, backoff, clock offset and joined_at. The link restarts in the "seeding"
        // state. Unlike enabling, this blocks on a cloud link in any mode, not only shared ones.
        var rows = await ExecAsync(upsert, ct,
            ("b", join.BusinessId), ("d", join.HubDeviceId), ("n", join.HubName ?? ""),
            ("h", join.Hosts), ("p", join.Port), ("k", join.KeyProtected), ("o", join.HubOwnerUserId),
            ("s", "seeding"), ("series", join.Series), ("dk", join.DeviceKeyProtected));

        // A conflicting row moved in between: report it instead of succeeding.
        return rows == 0 ? await ConflictAsync(join.BusinessId, enabling: false, ct) : LanHubConflict.None;
    }

    // Runs on the caller's connection and transaction.
    public static Task MarkSeededAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid businessId,
        string? pullCursor, string? series, Guid hubOwnerUserId, CancellationToken ct) =>
        Exec(conn, tx,
            """
            UPDATE desktop.lan_hub_links SET pull_cursor = @c, series = @s, hub_owner_user_id = @o,
                state = @state, last_sync_at = now(), last_pull_at = now(), last_error = NULL,
                consecutive_failures = 0, next_attempt_at = NULL
            WHERE business_id = @b
            """, ct, ("b", businessId), ("c", pullCursor ?? (object)DBNull.Value),
            ("s", series ?? (object)DBNull.Value), ("o", hubOwnerUserId), ("state", "active"));

    public static Task SetPullCursorAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid businessId,
        string cursor, CancellationToken ct) =>
        Exec(conn, tx,
            "UPDATE desktop.lan_hub_links SET pull_cursor = @c, last_pull_at = now() WHERE business_id = @b",
            ct, ("b", businessId), ("c", cursor));

    /// <summary>
    /// Record a round's outcome: success clears the backoff, failure counts up and carries
    /// its retry time.
    /// </summary>
    public Task RecordRoundAsync(Guid businessId, bool success, string? error, DateTimeOffset? nextAttempt, CancellationToken ct)
    {
        const string sql = """
            UPDATE desktop.lan_hub_links SET last_sync_at = now(), last_error = NULL,
                consecutive_failures = 0, next_attempt_at = NULL WHERE business_id = @b
            """;
        const string fail = """
            UPDATE desktop.lan_hub_links SET last_error = @e, consecutive_failures = consecutive_failures + 1,
                next_attempt_at = @n WHERE business_id = @b
            """;
        // Both statements receive all three parameters. The success statement simply ignores @e
        // and @n. A failure increments consecutive_failures, and any success resets it to 0.
        return ExecAsync(success ? sql : fail, ct,
            ("b", businessId), ("e", error ?? (object)DBNull.Value), ("n", nextAttempt ?? (object)DBNull.Value));
    }

    /// <summary>Clear the backoff (the user ran a round by hand).</summary>
    public Task ClearBackoffAsync(Guid businessId, CancellationToken ct) =>
        ExecAsync("UPDATE desktop.lan_hub_links SET next_attempt_at = NULL WHERE business_id = @b AND next_attempt_at IS NOT NULL",
            ct, ("b", businessId));

    /// <summary>Set the link's state and last error.</summary>
    public Task SetLinkStateAsync(Guid businessId, string state, string? error, CancellationToken ct) =>
        ExecAsync("UPDATE desktop.lan_hub_links SET state = @s, last_error = @e WHERE business_id = @b",
            ct, ("b", businessId), ("s", state), ("e", error ?? (object)DBNull.Value));

    /// <summary>Replace the host fallback chain and clear the backoff.</summary>
    public Task SetHostsAsync(Guid businessId, string[] hosts, CancellationToken ct) =>
        ExecAsync("UPDATE desktop.lan_hub_links SET hosts = @h, consecutive_failures = 0, next_attempt_at = NULL WHERE business_id = @b",
            ct, ("b", businessId), ("h", hosts));

    public Task SetClockOffsetAsync(Guid businessId, int offsetMs, CancellationToken ct) =>
        ExecAsync("UPDATE desktop.lan_hub_links SET clock_offset_ms = @o WHERE business_id = @b",
            ct, ("b", businessId), ("o", offsetMs));

    public Task RemoveLinkAsync(Guid businessId, CancellationToken ct) =>
        ExecAsync("DELETE FROM desktop.lan_hub_links WHERE business_id = @b", ct, ("b", businessId));

    /// <summary>
    /// The conflict matrix: enabling the hub conflicts with a shared cloud link or a client
    /// join of the same business; joining a hub conflicts with any cloud link or with this
    /// station hosting the same business.
    /// </summary>
    public async Task<LanHubConflict> ConflictAsync(Guid businessId, bool enabling, CancellationToken ct)
    {
        await using var conn = await dataSource.OpenConnectionAsync(ct);
        await using var cmd = new NpgsqlCommand(
            """
            SELECT (SELECT 1 FROM desktop.cloud_links WHERE business_id = @b AND lower(mode) = 'shared'),
                   (SELECT 1 FROM desktop.cloud_links WHERE business_id = @b),
                   (SELECT 1 FROM desktop.lan_hub_shops WHERE business_id = @b),
                   (SELECT 1 FROM desktop.lan_hub_links WHERE business_id = @b)
            """, conn);
        cmd.Parameters.AddWithValue("b", businessId);

        await using var r = await cmd.ExecuteReaderAsync(ct);
        // A SELECT of scalar subqueries with no FROM always returns exactly one row, and each
        // column is null when no matching row exists.
        await r.ReadAsync(ct);
        var cloudPush = !r.IsDBNull(0);
        var anyCloud = !r.IsDBNull(1);
        var anyHub = !r.IsDBNull(2);
        var anyClient = !r.IsDBNull(3);

        // The order of checks fixes which conflict is reported when several apply. When enabling,
        // a shared cloud link wins over a client join. When joining, any cloud link wins over this
        // station being the hub.
        return enabling
            ? (cloudPush ? LanHubConflict.CloudShared : anyClient ? LanHubConflict.ShopIsHubClient : LanHubConflict.None)
            : (anyCloud ? LanHubConflict.CloudLinked : anyHub ? LanHubConflict.ShopIsHub : LanHubConflict.None);
    }

    // -------------------------------------------------------------------------------- helpers

    private const string LinkColumns = """
        SELECT business_id, hub_device_id, hub_name, hosts, port, key_protected, series, hub_owner_user_id,
               pull_cursor, state, last_sync_at, last_pull_at, last_error, consecutive_failures,
               next_attempt_at, clock_offset_ms, joined_at, device_key_protected
        FROM desktop.lan_hub_links
        """;

    private async Task<int> ExecAsync(string sql, CancellationToken ct, params (string name, object value)[] args)
    {
        await using var conn = await dataSource.OpenConnectionAsync(ct);
        return await Exec(conn, null, sql, ct, args);
    }

    private static async Task<int> Exec(NpgsqlConnection conn, NpgsqlTransaction? tx, string sql,
        CancellationToken ct, params (string name, object value)[] args)
    {
        await using var cmd = new NpgsqlCommand(sql, conn, tx);
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        return await cmd.ExecuteNonQueryAsync(ct);
    }
}
