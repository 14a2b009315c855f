/*
 * Keeps the desktop's local sync state in a Postgres schema named desktop and serves it to the
 * sync code through short SQL calls. Changes are captured as outbox rows, one row per part and
 * keyed by command id. Those rows then pick up sent, attempt, park, skip, snapshot and merge
 * marks, and PendingAsync returns only what none of these marks hold back. Per business,
 * cloud_links holds link state, backoff, pull cursor, merge id and media prefix; the meta table
 * holds per-business bookkeeping and the schema version, and other tables hold the single account
 * row, the user map and the media queues. MigrateAsync must run before the other calls, because it
 * creates every table they use. Most methods open their own pooled connection, while the static
 * ones take the caller's connection or transaction so their writes commit or roll back with the
 * caller's work.
 */
using System.Data.Common;
using System.Text.Json;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Domain.Enums;

using Npgsql;
using NpgsqlTypes;

namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// The computer's own Postgres: the queue of changes for the cloud, the cloud links, the signed-in
/// account, the user map and the media queues.
/// </summary>
public sealed class DesktopSyncStore
{
    /// <summary>
    /// Every instance method draws its connection from this pool. Calls that go through ExecAsync
    /// therefore run in their own implicit transaction and never join a caller's transaction.
    /// </summary>
    private readonly NpgsqlDataSource _dataSource;

    /// <summary>
    /// The data source must point at the local database that holds both the desktop schema and
    /// public.media_assets, which UnsyncedAssetsAsync reads.
    /// </summary>
    public DesktopSyncStore(NpgsqlDataSource dataSource) => _dataSource = dataSource;

    /// <summary>
    /// Brings the desktop schema up to Migrations.Length. The stored version is the count of
    /// migrations already applied. If meta holds "11" and the array has 13 entries, indexes 11 and
    /// 12 run, storing 12 and then 13. A missing row or an unparsable value counts as 0, so every
    /// migration runs.
    /// </summary>
    public async Task MigrateAsync(CancellationToken ct)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        // A session-level advisory lock on a fixed key serializes concurrent MigrateAsync calls,
        // even from separate processes, so no two of them apply the same migration at once. Only
        // callers that take the same key are held back.
        await Exec(conn, null, "SELECT pg_advisory_lock(7346201)", ct);
        try
        {
            // The meta table is created before the version is read, because on a fresh database
            // the version query would otherwise fail on a missing table. Migration 1 repeats these
            // statements harmlessly through IF NOT EXISTS.
            await Exec(conn, null, "CREATE SCHEMA IF NOT EXISTS desktop; CREATE TABLE IF NOT EXISTS desktop.meta (key text PRIMARY KEY, value text NOT NULL);", ct);
            var version = int.TryParse(await Scalar<string>(conn, "SELECT value FROM desktop.meta WHERE key = 'schema_version'", ct), out var v) ? v : 0;
            for (var i = version; i < Migrations.Length; i++)
            {
                // Each migration commits in its own transaction together with its version bump. A
                // failure rolls back that step only, so the next run resumes at the failed index,
                // and earlier steps stay applied.
                await using var tx = await conn.BeginTransactionAsync(ct);
                await Exec(conn, tx, Migrations[i], ct);
                // The value inserted is i + 1, an integer the code produces itself, so splicing it
                // into the SQL text inserts no outside text.
                await Exec(conn, tx, $"INSERT INTO desktop.meta (key, value) VALUES ('schema_version', '{i + 1}') " +
                                     "ON CONFLICT (key) DO UPDATE SET value = excluded.value", ct);
                await tx.CommitAsync(ct);
            }
        }
        finally
        {
            // CancellationToken.None lets the unlock still run when ct is already cancelled. The
            // lock is held by the session, so it must be released on this same connection before
            // the connection goes back to the pool.
            await Exec(conn, null, "SELECT pg_advisory_unlock(7346201)", CancellationToken.None);
        }
    }

    /// <summary>
    /// Shared serializer options. CaptureAsync writes the ids and numbers JSON with them and
    /// PendingAsync reads it back, so both sides stay consistent.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Records one request, in the same transaction that handled it.</summary>
    public static async Task CaptureAsync(DbTransaction tx, CapturedRequest request, int part,
        Dictionary<string, Guid[]> ids, Dictionary<string, string[]> numbers, CancellationToken ct)
    {
        // Static and bound to the caller's transaction, so the outbox row commits or rolls back
        // with the change it records. The casts require the transaction to come from Npgsql; any
        // other DbTransaction throws InvalidCastException. UNIQUE (command_id, part) makes a
        // second capture of the same part fail.
        await using var cmd = (NpgsqlCommand)tx.Connection!.CreateCommand();
        cmd.Transaction = (NpgsqlTransaction)tx;
        cmd.CommandText = "INSERT INTO desktop.sync_outbox (command_id, part, business_id, method, path, query, body, content_type, ids, numbers, actor_user_id)\r\n" +
                          "VALUES (@c, @p, @b, @m, @path, @q, @body, @ctype, @ids, @numbers, @actor)";
        cmd.Parameters.AddWithValue("c", request.CommandId);
        cmd.Parameters.AddWithValue("p", part);
        cmd.Parameters.AddWithValue("b", request.BusinessId);
        cmd.Parameters.AddWithValue("m", request.Method);
        cmd.Parameters.AddWithValue("path", request.Path);
        // Query, body, content type and actor may be null and are stored as SQL NULL. PendingAsync
        // maps those NULLs back to null.
        cmd.Parameters.AddWithValue("q", (object?)request.Query ?? DBNull.Value);
        cmd.Parameters.AddWithValue("body", (object?)request.Body ?? DBNull.Value);
        cmd.Parameters.AddWithValue("ctype", (object?)request.ContentType ?? DBNull.Value);
        cmd.Parameters.AddWithValue("actor", (object?)request.ActorUserId ?? DBNull.Value);
        // ids and numbers are typed as jsonb explicitly, because a plain string parameter would be
        // sent as text. An empty dictionary is stored as {}; the ids column is NOT NULL.
        cmd.Parameters.Add(new NpgsqlParameter("ids", NpgsqlDbType.Jsonb) { Value = JsonSerializer.Serialize(ids, Json) });
        cmd.Parameters.Add(new NpgsqlParameter("numbers", NpgsqlDbType.Jsonb) { Value = JsonSerializer.Serialize(numbers, Json) });
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Records a change from outside any request transaction as part 0, using its own connection
    /// and transaction. When parkReason is given, the change is parked in that same transaction, so
    /// it never appears in PendingAsync.
    /// </summary>
    public async Task CaptureOutsideAsync(CapturedRequest request, Dictionary<string, Guid[]> ids, Dictionary<string, string[]> numbers, string? parkReason, CancellationToken ct)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        await CaptureAsync(tx, request, 0, ids, numbers, ct);
        if (parkReason is not null)
        {
            // too_large = true holds the change in its park for good. UnparkAsync and SkipAsync
            // both require NOT too_large, so neither can move it. The update matches by command
            // id, so every existing part with that id is marked.
            await using var park = new NpgsqlCommand("UPDATE desktop.sync_outbox SET parked_at = now(), last_error = @e, too_large = true WHERE command_id = @c", conn, tx);
            park.Parameters.AddWithValue("e", parkReason);
            park.Parameters.AddWithValue("c", request.CommandId);
            await park.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
    }

    /// <summary>The unsent changes of the business are inside a snapshot: they are not sent on
    /// their own. The link attempt that marked them is recorded with the mark.</summary>
    public static async Task MarkInSnapshotAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid businessId, CancellationToken ct, Guid? linkAttempt = null)
    {
        // Only rows not yet in a snapshot take this attempt's id. Rows marked by an earlier
        // attempt keep their own id, so UndoRefusedLinkAsync for this attempt leaves them as they
        // are. A null linkAttempt stores NULL, and no undo can find those rows.
        await using var cmd = new NpgsqlCommand("UPDATE desktop.sync_outbox SET in_snapshot = true, link_attempt = @a " +
                                                "WHERE business_id = @b AND sent_at IS NULL AND NOT in_snapshot", conn, tx);
        cmd.Parameters.AddWithValue("a", (object?)linkAttempt ?? DBNull.Value);
        cmd.Parameters.AddWithValue("b", businessId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// After a refused link: unsent changes captured since the attempt started are deleted, the
    /// changes the attempt marked go back to the queue, and the link row and its bookkeeping are
    /// removed.
    /// </summary>
    public async Task UndoRefusedLinkAsync(Guid businessId, Guid linkAttempt, DateTimeOffset startedAt, CancellationToken ct)
    {
        // Everything happens in one transaction, so a failure leaves queue, link and meta as they
        // were. The order matters. Unsent rows captured at or after startedAt are deleted first,
        // including any of them the attempt had marked. The attempt's remaining marks are then
        // cleared, and the link row is removed last.
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        await using var cmd = new NpgsqlCommand("DELETE FROM desktop.sync_outbox WHERE business_id = @b AND sent_at IS NULL AND captured_at >= @t;\r\n" +
                                                "UPDATE desktop.sync_outbox SET in_snapshot = false, link_attempt = NULL WHERE business_id = @b AND link_attempt = @a;\r\n" +
                                                "DELETE FROM desktop.cloud_links WHERE business_id = @b;", conn, tx);
        cmd.Parameters.AddWithValue("b", businessId);
        cmd.Parameters.AddWithValue("a", linkAttempt);
        cmd.Parameters.AddWithValue("t", startedAt);
        await cmd.ExecuteNonQueryAsync(ct);
        await ForgetLinkMetaAsync(conn, tx, businessId, ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// A link's bookkeeping kept outside the link row: the unmerged and integrity entries of the
    /// business in the meta table.
    /// </summary>
    private static async Task ForgetLinkMetaAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid businessId, CancellationToken ct)
    {
        // Deletes the four per-business keys that hold the link's bookkeeping in meta. Other meta
        // keys are left untouched.
        await using var cmd = new NpgsqlCommand("DELETE FROM desktop.meta WHERE key = ANY(@k)", conn, tx);
        // Format "N" gives 32 hex digits without hyphens. Whatever writes these keys must use the
        // same format, or the delete misses them.
        var b = businessId.ToString("N");
        cmd.Parameters.AddWithValue("k", new[] { "unmerged:" + b, "integrity:" + b, "integrity_seen:" + b, "integrity_base:" + b });
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// The unsent, unskipped changes of the business are taken into a merge and marked with its id.
    /// </summary>
    public static async Task MarkMergedAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid businessId, Guid mergeId, CancellationToken ct)
    {
        // Like MarkInSnapshotAsync, but skipped rows are left alone and the rows are tagged with
        // merge_id instead of link_attempt. That tag lets UnmarkMergeAsync or FinishMergeAsync
        // find exactly this merge's rows later.
        await using var cmd = new NpgsqlCommand("UPDATE desktop.sync_outbox SET in_snapshot = true, merge_id = @m\r\n" +
                                                "WHERE business_id = @b AND sent_at IS NULL AND NOT in_snapshot AND skipped_at IS NULL", conn, tx);
        cmd.Parameters.AddWithValue("b", businessId);
        cmd.Parameters.AddWithValue("m", mergeId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>A merge the cloud did not answer for: what it was marked with is registered
    /// again.</summary>
    public async Task UnmarkMergeAsync(Guid businessId, Guid mergeId, CancellationToken ct)
        => await ExecAsync("UPDATE desktop.sync_outbox SET in_snapshot = false, merge_id = NULL WHERE business_id = @b AND merge_id = @m", ct,
            ("b", businessId), ("m", mergeId));

    /// <summary>
    /// Unsent changes marked by any earlier merge go back to the queue, and the merge id of the
    /// link row is cleared.
    /// </summary>
    public async Task UnmarkUnfinishedMergesAsync(Guid businessId, CancellationToken ct)
    {
        // Unlike UnmarkMergeAsync, this matches any merge id but only unsent rows. Sent rows keep
        // their merge id. Both statements run as one command in one implicit transaction.
        await ExecAsync("UPDATE desktop.sync_outbox SET in_snapshot = false, merge_id = NULL WHERE business_id = @b AND merge_id IS NOT NULL AND sent_at IS NULL;\r\n" +
                        "UPDATE desktop.cloud_links SET merge_id = NULL WHERE business_id = @b;", ct, ("b", businessId));
    }

    /// <summary>
    /// The merge ended: its id is forgotten in the link row and on the changes it was marked with.
    /// </summary>
    public async Task FinishMergeAsync(Guid businessId, CancellationToken ct)
    {
        // Only merge_id is cleared. in_snapshot stays true, so the merged rows stay out of the
        // queue until PruneAsync removes them by captured_at age.
        await ExecAsync("UPDATE desktop.sync_outbox SET merge_id = NULL WHERE business_id = @b AND merge_id IS NOT NULL;\r\n" +
                        "UPDATE desktop.cloud_links SET merge_id = NULL WHERE business_id = @b;", ct, ("b", businessId));
    }

    /// <summary>Records media prefixes the business still needs pushed.</summary>
    public async Task NeedMediaAsync(Guid businessId, IReadOnlyList<string> prefixes, CancellationToken ct)
    {
        // An empty list returns before any connection is opened.
        if (prefixes.Count == 0) return;
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        // unnest turns the array into one row per prefix. Distinct() keeps duplicates in the list
        // from colliding within the insert, and ON CONFLICT DO NOTHING skips prefixes that are
        // already waiting.
        await using var cmd = new NpgsqlCommand("INSERT INTO desktop.media_need (business_id, prefix) SELECT @b, unnest(@p) ON CONFLICT DO NOTHING", conn);
        cmd.Parameters.AddWithValue("b", businessId);
        cmd.Parameters.AddWithValue("p", prefixes.Distinct().ToArray());
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>The prefixes still waiting, removed in the same statement.</summary>
    public async Task<List<string>> TakeNeededMediaAsync(Guid businessId, CancellationToken ct)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        // DELETE … RETURNING reads and removes in one statement, so two takers never get the same
        // prefix. After the call the prefixes exist only in the returned list. There is no ORDER
        // BY, so the order is not defined.
        await using var cmd = new NpgsqlCommand("DELETE FROM desktop.media_need WHERE business_id = @b RETURNING prefix", conn);
        cmd.Parameters.AddWithValue("b", businessId);
        var list = new List<string>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>Forgets the backfill claim and which assets were synced, so the library is pushed
    /// again.</summary>
    public Task ResendMediaAsync(Guid businessId, CancellationToken ct) =>
        ExecAsync("DELETE FROM desktop.media_backfill WHERE business_id = @b; DELETE FROM desktop.media_synced WHERE business_id = @b", ct, ("b", businessId));

    /// <summary>
    /// The next registered changes, ready to go, in registration order, one entry per change (its
    /// last part). Parked changes and changes inside a snapshot are left out; requests already in
    /// flight are passed over.
    /// </summary>
    public async Task<List<PendingCommand>> PendingAsync(Guid businessId, int take, IReadOnlySet<Guid> inFlight, CancellationToken ct)
    {
        // The inner query ranks commands by their first eligible seq and keeps @n of them. The
        // outer DISTINCT ON keeps one row per command: its highest part, read without the inner
        // filters. That row supplies the body, ids and attempts.
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        await using var cmd = new NpgsqlCommand(
            "SELECT DISTINCT ON (o.command_id) o.command_id, o.business_id, o.method, o.path, o.query, o.body,\r\n" +
            "       o.content_type, o.ids, o.captured_at, o.attempts, f.first_seq, o.numbers, o.actor_user_id\r\n" +
            "FROM desktop.sync_outbox o\r\n" +
            "JOIN (SELECT command_id, min(seq) AS first_seq FROM desktop.sync_outbox\r\n" +
            "      WHERE business_id = @b AND sent_at IS NULL AND parked_at IS NULL AND NOT in_snapshot\r\n" +
            "      GROUP BY command_id ORDER BY min(seq) LIMIT @n) f ON f.command_id = o.command_id\r\n" +
            "ORDER BY o.command_id, o.part DESC", conn);
        cmd.Parameters.AddWithValue("b", businessId);
        // The requests in flight are passed over below, so the limit makes room for them:
        // otherwise a page as wide as the in-flight list could come back empty while changes wait.
        cmd.Parameters.AddWithValue("n", take + inFlight.Count);
        var list = new List<(long seq, PendingCommand command)>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var commandId = r.GetGuid(0);
            // In-flight commands are left out of the result only; their rows are unchanged.
            if (inFlight.Contains(commandId)) continue;
            // A JSON null in ids deserializes to null and becomes an empty dictionary here. A NULL
            // numbers column stays null.
            var ids = JsonSerializer.Deserialize<Dictionary<string, Guid[]>>(r.GetString(7), Json) ?? [];
            var command = new DesktopSyncCommand(commandId, r.GetGuid(1), r.GetString(2), r.GetString(3),
                r.IsDBNull(4) ? null : r.GetString(4), r.IsDBNull(5) ? null : r.GetString(5), r.IsDBNull(6) ? null : r.GetString(6),
                ids, r.GetFieldValue<DateTimeOffset>(8),
                r.IsDBNull(11) ? null : JsonSerializer.Deserialize<Dictionary<string, string[]>>(r.GetString(11), Json),
                r.IsDBNull(12) ? null : r.GetGuid(12));
            // first_seq is kept next to each command, because DISTINCT ON forces the SQL to order
            // by command_id rather than by registration order.
            list.Add((r.GetInt64(10), new PendingCommand(command, r.GetInt32(9), command.Method + " " + command.Path)));
        }
        // Restores registration order by first seq, then trims to take.
        return list.OrderBy(x => x.seq).Take(take).Select(x => x.command).ToList();
    }

    /// <summary>
    /// Marks every part of the command as sent and clears its last error.
    /// </summary>
    public async Task MarkSentAsync(Guid commandId, CancellationToken ct)
        => await ExecAsync("UPDATE desktop.sync_outbox SET sent_at = now(), last_error = NULL WHERE command_id = @c", ct, ("c", commandId));

    /// <summary>
    /// Bulk form of the single-id overload. An empty collection returns without opening a
    /// connection.
    /// </summary>
    public async Task MarkSentAsync(IReadOnlyCollection<Guid> commandIds, CancellationToken ct)
    {
        if (commandIds.Count == 0) return;
        await ExecAsync("UPDATE desktop.sync_outbox SET sent_at = now(), last_error = NULL WHERE command_id = ANY(@c)", ct, ("c", commandIds.ToArray()));
    }

    /// <summary>
    /// A null error clears last_error. The change stays in the queue, only with its attempt count
    /// raised.
    /// </summary>
    public async Task MarkAttemptAsync(Guid commandId, string? error, CancellationToken ct)
        => await ExecAsync("UPDATE desktop.sync_outbox SET attempts = attempts + 1, last_error = @e WHERE command_id = @c", ct,
            ("c", commandId), ("e", (object?)error ?? DBNull.Value));

    /// <summary>
    /// Parking also counts as an attempt. Parked rows are left out of PendingAsync and
    /// OldestPendingAtAsync until UnparkAsync clears parked_at.
    /// </summary>
    public async Task ParkAsync(Guid commandId, string error, CancellationToken ct)
        => await ExecAsync("UPDATE desktop.sync_outbox SET parked_at = now(), attempts = attempts + 1, last_error = @e WHERE command_id = @c", ct,
            ("c", commandId), ("e", error));

    /// <summary>Puts a parked change back in the queue. Changes too large for one body never
    /// leave their park; for those the answer is <c>false</c>.</summary>
    public async Task<bool> UnparkAsync(Guid commandId, CancellationToken ct)
    {
        // Only unsent, unskipped rows that are not too large come back. No rows updated (unknown
        // id, or already sent or skipped) still returns true unless some part is too large, so
        // false means exactly "too large".
        var affected = await ExecCountAsync("UPDATE desktop.sync_outbox SET parked_at = NULL, last_error = NULL WHERE command_id = @c AND sent_at IS NULL AND skipped_at IS NULL AND NOT too_large", ct, ("c", commandId));
        return affected > 0 || !await IsTooLargeAsync(commandId, ct);
    }

    /// <summary>Whether any part of the change was marked too large to send.</summary>
    public async Task<bool> IsTooLargeAsync(Guid commandId, CancellationToken ct)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        // bool_or over no rows gives NULL, which is not true, so an unknown command reads as not
        // too large.
        await using var cmd = new NpgsqlCommand("SELECT bool_or(too_large) FROM desktop.sync_outbox WHERE command_id = @c", conn);
        cmd.Parameters.AddWithValue("c", commandId);
        return await cmd.ExecuteScalarAsync(ct) is true;
    }

    /// <summary>Takes a parked change off the queue, stamped as skipped by the user; the row is
    /// kept until it is pruned.</summary>
    public async Task SkipAsync(Guid commandId, CancellationToken ct)
        => await ExecAsync("UPDATE desktop.sync_outbox SET skipped_at = now(), last_error = 'Skipped by user: ' || coalesce(last_error, '') WHERE command_id = @c AND parked_at IS NOT NULL AND sent_at IS NULL AND skipped_at IS NULL AND NOT too_large", ct,
            ("c", commandId));

    /// <summary>
    /// The identifiers the skipped changes of one business created, summed per kind.
    /// </summary>
    public async Task<Dictionary<string, long>> SkippedCreationsAsync(Guid businessId, CancellationToken ct)
    {
        // Counts per outbox row, not per command. Example: skipped parts with ids {"orders":[x,y]}
        // and {"orders":[z]} give orders = 3.
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        await using var cmd = new NpgsqlCommand(
            "SELECT e.key, sum(jsonb_array_length(e.value))\r\n" +
            "FROM desktop.sync_outbox o, jsonb_each(o.ids) e\r\n" +
            "WHERE o.business_id = @b AND o.skipped_at IS NOT NULL AND o.sent_at IS NULL AND NOT o.in_snapshot\r\n" +
            "  AND jsonb_typeof(e.value) = 'array'\r\n" +
            "GROUP BY e.key", conn);
        cmd.Parameters.AddWithValue("b", businessId);
        var map = new Dictionary<string, long>(StringComparer.Ordinal);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) map[r.GetString(0)] = r.GetInt64(1);
        return map;
    }

    public async Task<int> SkippedCountAsync(Guid businessId, CancellationToken ct)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        // Counts commands, not parts. The uncast count comes back as bigint, so it is unboxed as
        // long before narrowing.
        await using var cmd = new NpgsqlCommand(
            "SELECT count(DISTINCT command_id) FROM desktop.sync_outbox WHERE business_id = @b AND skipped_at IS NOT NULL AND sent_at IS NULL AND NOT in_snapshot", conn);
        cmd.Parameters.AddWithValue("b", businessId);
        return (int)(long)(await cmd.ExecuteScalarAsync(ct))!;
    }

    public async Task<(int queued, int parked)> CountsAsync(Guid businessId, CancellationToken ct)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        // Both counts come from one scan. Skipped, sent and in-snapshot rows appear in neither.
        await using var cmd = new NpgsqlCommand(
            "SELECT count(DISTINCT command_id) FILTER (WHERE parked_at IS NULL),\r\n" +
            "       count(DISTINCT command_id) FILTER (WHERE parked_at IS NOT NULL)\r\n" +
            "FROM desktop.sync_outbox WHERE business_id = @b AND sent_at IS NULL AND NOT in_snapshot AND skipped_at IS NULL", conn);
        cmd.Parameters.AddWithValue("b", businessId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // An aggregate without GROUP BY returns exactly one row even when nothing matches, so this
        // read always succeeds and both counts can be 0.
        await r.ReadAsync(ct);
        return ((int)r.GetInt64(0), (int)r.GetInt64(1));
    }

    public async Task<DateTimeOffset?> LastSentAtAsync(Guid businessId, CancellationToken ct)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        // max() over no rows yields NULL, which fails the DateTime pattern and gives null.
        await using var cmd = new NpgsqlCommand("SELECT max(sent_at) FROM desktop.sync_outbox WHERE business_id = @b AND sent_at IS NOT NULL", conn);
        cmd.Parameters.AddWithValue("b", businessId);
        // Npgsql returns timestamptz as a DateTime. The value is marked UTC explicitly, so the
        // DateTimeOffset gets a zero offset.
        return await cmd.ExecuteScalarAsync(ct) is DateTime d ? new DateTimeOffset(DateTime.SpecifyKind(d, DateTimeKind.Utc)) : null;
    }

    /// <summary>The captured time of the change waiting longest, counting only what could
    /// actually go.</summary>
    public async Task<DateTimeOffset?> OldestPendingAtAsync(Guid businessId, CancellationToken ct)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        // The filters match the inner query of PendingAsync and also leave out skipped rows, so
        // the age covers only changes that can still be sent.
        await using var cmd = new NpgsqlCommand("SELECT min(captured_at) FROM desktop.sync_outbox\r\n" +
            "WHERE business_id = @b AND sent_at IS NULL AND NOT in_snapshot AND skipped_at IS NULL AND parked_at IS NULL", conn);
        cmd.Parameters.AddWithValue("b", businessId);
        return await cmd.ExecuteScalarAsync(ct) is DateTime d ? new DateTimeOffset(DateTime.SpecifyKind(d, DateTimeKind.Utc)) : null;
    }

    /// <summary>
    /// The parked changes of a business, oldest first; skipped ones and those inside a snapshot
    /// are left out.
    /// </summary>
    public async Task<List<ParkedCommand>> ParkedAsync(Guid businessId, CancellationToken ct)
    {
        // One row per command, from its highest part, which carries the error and attempt count
        // shown to the user. too_large lets the caller tell which parks are permanent.
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        await using var cmd = new NpgsqlCommand(
            "SELECT DISTINCT ON (command_id) command_id, business_id, method, path, last_error, captured_at, parked_at, attempts, too_large\r\n" +
            "FROM desktop.sync_outbox WHERE business_id = @b AND parked_at IS NOT NULL AND sent_at IS NULL\r\n" +
            "  AND skipped_at IS NULL AND NOT in_snapshot\r\n" +
            "ORDER BY command_id, part DESC", conn);
        cmd.Parameters.AddWithValue("b", businessId);
        var list = new List<ParkedCommand>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(new ParkedCommand(r.GetGuid(0), r.GetGuid(1), r.GetString(2), r.GetString(3),
                r.IsDBNull(4) ? null : r.GetString(4), r.GetFieldValue<DateTimeOffset>(5),
                r.IsDBNull(6) ? null : r.GetFieldValue<DateTimeOffset>(6), r.GetInt32(7), r.GetBoolean(8)));
        // DISTINCT ON forces the SQL to order by command_id, so the list is sorted by capture time
        // here instead.
        return list.OrderBy(p => p.CapturedAtUtc).ToList();
    }

    /// <summary>
    /// Removes sent rows and skipped rows older than keep by their stamp, and in-snapshot rows by
    /// captured_at. Example: with keep of 30 days, a change sent 31 days ago is deleted. Parked
    /// rows that are not skipped, and unsent rows outside a snapshot, are never pruned.
    /// </summary>
    public async Task PruneAsync(TimeSpan keep, CancellationToken ct)
        => await ExecAsync("DELETE FROM desktop.sync_outbox WHERE (sent_at IS NOT NULL AND sent_at < now() - @k) OR (in_snapshot AND captured_at < now() - @k) OR (skipped_at IS NOT NULL AND skipped_at < now() - @k)", ct, ("k", keep));

    public async Task<Dictionary<Guid, Guid>> GetUserMapAsync(Guid businessId, CancellationToken ct)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        // Returns local user id to cloud user id. The table's UNIQUE (business_id, cloud_user_id)
        // keeps the map one-to-one.
        await using var cmd = new NpgsqlCommand("SELECT local_user_id, cloud_user_id FROM desktop.user_map WHERE business_id = @b", conn);
        cmd.Parameters.AddWithValue("b", businessId);
        var map = new Dictionary<Guid, Guid>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) map[r.GetGuid(0)] = r.GetGuid(1);
        return map;
    }

    /// <summary>Maps a local user to its cloud user, with the member rows when known; an empty
    /// member id keeps the one already stored.</summary>
    public async Task SetUserMapAsync(Guid businessId, Guid localUserId, Guid cloudUserId, Guid localMemberId = default, Guid cloudMemberId = default, CancellationToken ct = default)
        => await ExecAsync("INSERT INTO desktop.user_map (business_id, local_user_id, cloud_user_id, local_member_id, cloud_member_id)\r\n" +
            "VALUES (@b, @l, @c, @lm, @cm)\r\n" +
            "ON CONFLICT (business_id, local_user_id) DO UPDATE SET cloud_user_id = excluded.cloud_user_id,\r\n" +
            "    local_member_id = COALESCE(NULLIF(excluded.local_member_id, '00000000-0000-0000-0000-000000000000'::uuid), desktop.user_map.local_member_id),\r\n" +
            "    cloud_member_id = COALESCE(NULLIF(excluded.cloud_member_id, '00000000-0000-0000-0000-000000000000'::uuid), desktop.user_map.cloud_member_id)", ct,
            ("b", businessId), ("l", localUserId), ("c", cloudUserId),
            ("lm", localMemberId == Guid.Empty ? DBNull.Value : (object)localMemberId), ("cm", cloudMemberId == Guid.Empty ? DBNull.Value : (object)cloudMemberId));

    /// <summary>Whether <paramref name="localUserId"/> already has a cloud user mapped for the
    /// business.</summary>
    public async Task<bool> IsUserMappedAsync(Guid businessId, Guid localUserId, CancellationToken ct)
    {
        // Guid.Empty returns false without a query.
        if (localUserId == Guid.Empty) return false;
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        await using var cmd = new NpgsqlCommand("SELECT 1 FROM desktop.user_map WHERE business_id = @b AND local_user_id = @l", conn);
        cmd.Parameters.AddWithValue("b", businessId);
        cmd.Parameters.AddWithValue("l", localUserId);
        return await cmd.ExecuteScalarAsync(ct) is not null;
    }

    /// <summary>
    /// The cloud member row mapped for a local user (<c>null</c> until one is known).
    /// </summary>
    public async Task<Guid?> CloudMemberRowForUserAsync(Guid businessId, Guid localUserId, CancellationToken ct)
    {
        // Guid.Empty, a missing row or a NULL member id all give null.
        if (localUserId == Guid.Empty) return null;
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        await using var cmd = new NpgsqlCommand("SELECT cloud_member_id FROM desktop.user_map WHERE business_id = @b AND local_user_id = @l AND cloud_member_id IS NOT NULL", conn);
        cmd.Parameters.AddWithValue("b", businessId);
        cmd.Parameters.AddWithValue("l", localUserId);
        return await cmd.ExecuteScalarAsync(ct) is Guid id && id != Guid.Empty ? id : null;
    }

    /// <summary>The cloud member row mapped for a local member row.</summary>
    public async Task<Guid?> CloudMemberRowAsync(Guid businessId, Guid localMemberId, CancellationToken ct)
    {
        // Looks up by local member row, using the index from migration 6. If several rows share
        // the local member id, the first row returned decides.
        if (localMemberId == Guid.Empty) return null;
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        await using var cmd = new NpgsqlCommand("SELECT cloud_member_id FROM desktop.user_map WHERE business_id = @b AND local_member_id = @m AND cloud_member_id IS NOT NULL", conn);
        cmd.Parameters.AddWithValue("b", businessId);
        cmd.Parameters.AddWithValue("m", localMemberId);
        return await cmd.ExecuteScalarAsync(ct) is Guid id && id != Guid.Empty ? id : null;
    }

    public async Task<List<CloudLink>> LinksAsync(CancellationToken ct)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        // Links come back in the order they were linked. Column positions are read by index, so
        // this list and the CloudLink constructor arguments must change together.
        await using var cmd = new NpgsqlCommand(
            "SELECT business_id, cloud_user_id, state, linked_at, last_sync_at, last_error, consecutive_failures, next_attempt_at,\r\n" +
            "       mode, pull_cursor, last_pull_at, merge_id\r\n" +
            "FROM desktop.cloud_links ORDER BY linked_at", conn);
        var list = new List<CloudLink>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(new CloudLink(r.GetGuid(0), r.GetGuid(1), r.GetString(2), r.GetFieldValue<DateTimeOffset>(3),
                r.IsDBNull(4) ? null : r.GetFieldValue<DateTimeOffset>(4), r.IsDBNull(5) ? null : r.GetString(5),
                r.GetInt32(6), r.IsDBNull(7) ? null : r.GetFieldValue<DateTimeOffset>(7), r.GetString(8), r.IsDBNull(9) ? null : r.GetString(9),
                r.IsDBNull(10) ? null : r.GetFieldValue<DateTimeOffset>(10), r.IsDBNull(11) ? null : r.GetGuid(11)));
        return list;
    }

    /// <summary>The merge the link is in the middle of; <c>null</c> once one is answered for.</summary>
    public Task SetPendingMergeAsync(Guid businessId, Guid? mergeId, CancellationToken ct)
        => ExecAsync("UPDATE desktop.cloud_links SET merge_id = @m WHERE business_id = @b", ct,
            ("b", businessId), ("m", (object?)mergeId ?? DBNull.Value));

    /// <summary>Links left seeding by an interrupted link or merge are set to need a merge.</summary>
    public async Task<int> RecoverInterruptedMergesAsync(CancellationToken ct)
    {
        // Only links still in 'seeding' change. The count tells the caller how many were moved.
        // The message is stored as last_error, which the user sees.
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        await using var cmd = new NpgsqlCommand(
            "UPDATE desktop.cloud_links l SET state = 'needs_merge',\r\n" +
            "    last_error = 'The last link or merge was interrupted. Press Merge with cloud; it is safe.'\r\n" +
            "WHERE l.state = 'seeding'", conn);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Creates or replaces the link. A re-link resets error, failure count and backoff, and
    /// overwrites pull_cursor even with null. linked_at, last_sync_at, media_prefix and merge_id
    /// keep their old values.
    /// </summary>
    public async Task UpsertLinkAsync(Guid businessId, Guid cloudUserId, string state, CancellationToken ct,
        string mode = "exclusive", string? pullCursor = null)
        => await ExecAsync("INSERT INTO desktop.cloud_links (business_id, cloud_user_id, state, mode, pull_cursor) VALUES (@b, @u, @s, @m, @c)\r\n" +
            "ON CONFLICT (business_id) DO UPDATE SET cloud_user_id = excluded.cloud_user_id, state = excluded.state,\r\n" +
            "    mode = excluded.mode, pull_cursor = excluded.pull_cursor,\r\n" +
            "    last_error = NULL, consecutive_failures = 0, next_attempt_at = NULL", ct,
            ("b", businessId), ("u", cloudUserId), ("s", state), ("m", mode), ("c", (object?)pullCursor ?? DBNull.Value));

    /// <summary>
    /// Stamps last_pull_at with the cursor so the two always move together.
    /// </summary>
    public async Task SetPullCursorAsync(Guid businessId, string cursor, CancellationToken ct)
        => await ExecAsync("UPDATE desktop.cloud_links SET pull_cursor = @c, last_pull_at = now() WHERE business_id = @b", ct,
            ("b", businessId), ("c", cursor));

    /// <summary>
    /// A null error clears last_error.
    /// </summary>
    public async Task SetLinkStateAsync(Guid businessId, string state, string? error, CancellationToken ct)
        => await ExecAsync("UPDATE desktop.cloud_links SET state = @s, last_error = @e WHERE business_id = @b", ct,
            ("b", businessId), ("s", state), ("e", (object?)error ?? DBNull.Value));

    /// <summary>
    /// Clears the backoff of the links that failed as offline, so coming back online does not
    /// make every business wait out a delay that started while there was no network.
    /// </summary>
    public async Task ClearOfflineBackoffAsync(CancellationToken ct)
        => await ExecAsync("UPDATE desktop.cloud_links SET next_attempt_at = NULL WHERE next_attempt_at IS NOT NULL AND last_error = 'Offline'", ct);

    /// <summary>Clears every link's backoff.</summary>
    public async Task ClearBackoffAsync(CancellationToken ct)
        => await ExecAsync("UPDATE desktop.cloud_links SET next_attempt_at = NULL WHERE next_attempt_at IS NOT NULL", ct);

    public async Task RecordSyncAsync(Guid businessId, bool success, string? error, DateTimeOffset? nextAttempt, CancellationToken ct)
        => await ExecAsync(success
            ? "UPDATE desktop.cloud_links SET last_sync_at = now(), last_error = NULL, consecutive_failures = 0, next_attempt_at = NULL WHERE business_id = @b"
            : "UPDATE desktop.cloud_links SET last_error = @e, consecutive_failures = consecutive_failures + 1, next_attempt_at = @n WHERE business_id = @b", ct,
            ("b", businessId), ("e", (object?)error ?? DBNull.Value), ("n", (object?)nextAttempt ?? DBNull.Value));

    public async Task RemoveLinkAsync(Guid businessId, CancellationToken ct)
    {
        // Deletes the business's whole outbox, sent or not, its link and its meta keys in one
        // transaction. The user map and the media tables are not touched.
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        await ExecForBusiness(conn, tx, "DELETE FROM desktop.sync_outbox WHERE business_id = @b", businessId, ct);
        await ExecForBusiness(conn, tx, "DELETE FROM desktop.cloud_links WHERE business_id = @b", businessId, ct);
        await ForgetLinkMetaAsync(conn, tx, businessId, ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Removes the link and its bookkeeping but keeps the changes already queued.
    /// </summary>
    public async Task ForgetLinkKeepQueueAsync(Guid businessId, CancellationToken ct)
    {
        // Same as RemoveLinkAsync but keeps sync_outbox rows, so unsent changes can still go once
        // a link exists again.
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        await ExecForBusiness(conn, tx, "DELETE FROM desktop.cloud_links WHERE business_id = @b", businessId, ct);
        await ForgetLinkMetaAsync(conn, tx, businessId, ct);
        await tx.CommitAsync(ct);
    }

    public async Task<CloudAccount?> AccountAsync(CancellationToken ct)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        // The CHECK (id = 1) constraint allows at most one account row.
        await using var cmd = new NpgsqlCommand("SELECT cloud_url, user_id, email, display_name, refresh_token_protected FROM desktop.cloud_account WHERE id = 1", conn);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // No row returns null. The protected refresh token is returned exactly as stored.
        return await r.ReadAsync(ct) ? new CloudAccount(r.GetString(0), r.GetGuid(1), r.IsDBNull(2) ? null : r.GetString(2),
            r.IsDBNull(3) ? null : r.GetString(3), r.GetString(4)) : null;
    }

    /// <summary>
    /// Upserts the single account row and overwrites every field, including clearing email or
    /// display name when they are null.
    /// </summary>
    public async Task SaveAccountAsync(CloudAccount account, CancellationToken ct)
        => await ExecAsync("INSERT INTO desktop.cloud_account (id, cloud_url, user_id, email, display_name, refresh_token_protected, updated_at)\r\n" +
            "VALUES (1, @u, @id, @e, @d, @t, now())\r\n" +
            "ON CONFLICT (id) DO UPDATE SET cloud_url = excluded.cloud_url, user_id = excluded.user_id, email = excluded.email,\r\n" +
            "    display_name = excluded.display_name, refresh_token_protected = excluded.refresh_token_protected, updated_at = now()", ct,
            ("u", account.CloudUrl), ("id", account.UserId), ("e", (object?)account.Email ?? DBNull.Value),
            ("d", (object?)account.DisplayName ?? DBNull.Value), ("t", account.ProtectedRefreshToken));

    /// <summary>
    /// Leaves links and queues as they are; only the account row goes.
    /// </summary>
    public async Task DeleteAccountAsync(CancellationToken ct)
        => await ExecAsync("DELETE FROM desktop.cloud_account WHERE id = 1", ct);

    /// <summary>
    /// The key is unique, so enqueuing it again replaces op and content type and restarts its
    /// retries from zero. That makes a key that ran out of attempts pending again. business_id
    /// keeps its first value.
    /// </summary>
    public Task EnqueueMediaAsync(string key, Guid businessId, string op, string? contentType, CancellationToken ct)
        => ExecAsync("INSERT INTO desktop.media_outbox (key, business_id, op, content_type) VALUES (@k, @b, @op, @t)\r\n" +
                     "ON CONFLICT (key) DO UPDATE SET op = excluded.op, content_type = excluded.content_type,\r\n" +
                     "    queued_at = now(), attempts = 0, last_error = NULL", ct,
            ("k", key), ("b", businessId), ("op", op), ("t", (object?)contentType ?? DBNull.Value));

    public async Task<List<(string key, string op, string? contentType)>> PendingMediaAsync(Guid businessId, int limit, CancellationToken ct)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        // Keys with five or more attempts are left out. Ordering by attempts first puts untried
        // keys ahead of retried ones, oldest first within each count.
        await using var cmd = new NpgsqlCommand("SELECT key, op, content_type FROM desktop.media_outbox\r\n" +
            "WHERE business_id = @b AND attempts < 5 ORDER BY attempts, queued_at LIMIT @n", conn);
        cmd.Parameters.AddWithValue("b", businessId);
        cmd.Parameters.AddWithValue("n", limit);
        var rows = new List<(string, string, string?)>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) rows.Add((r.GetString(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2)));
        return rows;
    }

    /// <summary>
    /// Success deletes the key outright; no record of it is kept in the queue.
    /// </summary>
    public Task MediaDoneAsync(string key, CancellationToken ct) =>
        ExecAsync("DELETE FROM desktop.media_outbox WHERE key = @k", ct, ("k", key));

    /// <summary>
    /// The error is cut to 500 characters. The fifth failure brings attempts to 5, which drops the
    /// key from PendingMediaAsync and from the queue check in UnsyncedAssetsAsync, so that asset
    /// can be listed again there.
    /// </summary>
    public Task MediaFailedAsync(string key, string error, CancellationToken ct) =>
        ExecAsync("UPDATE desktop.media_outbox SET attempts = attempts + 1, last_error = @e WHERE key = @k", ct,
            ("k", key), ("e", error.Length > 500 ? error[..500] : error));

    /// <summary>Media assets of the business served from the local media host that are neither
    /// synced nor waiting in the media queue, oldest first.</summary>
    public async Task<List<DesktopMediaAssetInput>> UnsyncedAssetsAsync(Guid businessId, int limit, CancellationToken ct)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        // Reads the application's own media table, whose quoted PascalCase column names must match
        // exactly. An asset counts as queued when a live outbox key begins with its storage key.
        // Assets whose URL does not match the prefix are not listed.
        await using var cmd = new NpgsqlCommand("SELECT a.\"Id\", a.\"StorageKey\", a.\"Url\", a.\"FileName\", a.\"ContentType\", a.\"SizeBytes\", a.\"Kind\",\r\n" +
            "       a.\"Width\", a.\"Height\", a.\"VariantsJson\", a.\"OwnerType\", a.\"OwnerId\"\r\n" +
            "FROM public.media_assets a\r\n" +
            "WHERE a.\"BusinessId\" = @b AND NOT a.\"IsDeleted\" AND a.\"Url\" ILIKE @prefix\r\n" +
            "  AND NOT EXISTS (SELECT 1 FROM desktop.media_synced s WHERE s.asset_id = a.\"Id\")\r\n" +
            "  AND NOT EXISTS (SELECT 1 FROM desktop.media_outbox o\r\n" +
            "                  WHERE o.business_id = @b AND o.attempts < 5 AND starts_with(o.key, a.\"StorageKey\"))\r\n" +
            "ORDER BY a.\"CreatedAtUtc\" LIMIT @n", conn);
        cmd.Parameters.AddWithValue("b", businessId);
        // ILIKE makes the match case-insensitive; % at the end accepts any path below the prefix.
        cmd.Parameters.AddWithValue("prefix", "http://media.cytanex.localhost/media/%");
        cmd.Parameters.AddWithValue("n", limit);
        var list = new List<DesktopMediaAssetInput>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(new DesktopMediaAssetInput(r.GetGuid(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
                r.GetInt64(5), (MediaKind)r.GetInt32(6), r.IsDBNull(7) ? null : r.GetInt32(7), r.IsDBNull(8) ? null : r.GetInt32(8),
                r.IsDBNull(9) ? null : r.GetString(9), r.IsDBNull(10) ? null : r.GetString(10), r.IsDBNull(11) ? null : r.GetGuid(11)));

        return list;
    }

    /// <summary>
    /// Recording an asset twice is harmless: ON CONFLICT DO NOTHING keeps the first row.
    /// </summary>
    public Task MarkAssetSyncedAsync(Guid assetId, Guid businessId, CancellationToken ct) =>
        ExecAsync("INSERT INTO desktop.media_synced (asset_id, business_id) VALUES (@a, @b) ON CONFLICT DO NOTHING", ct,
            ("a", assetId), ("b", businessId));

    /// <summary>Once per business: the first claim queues the business's existing library.</summary>
    public async Task<bool> ClaimMediaBackfillAsync(Guid businessId, CancellationToken ct)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        // Only the call whose insert lands gets 1 and returns true. Every later call hits the
        // conflict, affects 0 rows and returns false, until ResendMediaAsync deletes the claim.
        await using var cmd = new NpgsqlCommand("INSERT INTO desktop.media_backfill (business_id) VALUES (@b) ON CONFLICT DO NOTHING", conn);
        cmd.Parameters.AddWithValue("b", businessId);
        return await cmd.ExecuteNonQueryAsync(ct) == 1;
    }

    public Task SetMediaPrefixAsync(Guid businessId, string prefix, CancellationToken ct) =>
        ExecAsync("UPDATE desktop.cloud_links SET media_prefix = @p WHERE business_id = @b AND media_prefix IS DISTINCT FROM @p", ct,
            ("b", businessId), ("p", prefix));

    public async Task<string?> MediaPrefixAsync(Guid businessId, CancellationToken ct)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        await using var cmd = new NpgsqlCommand("SELECT media_prefix FROM desktop.cloud_links WHERE business_id = @b", conn);
        cmd.Parameters.AddWithValue("b", businessId);
        // A missing link and a NULL column both give null, since DBNull is not a string.
        return await cmd.ExecuteScalarAsync(ct) as string;
    }

    /// <summary>The newest change the queue knows, whatever its state.</summary>
    public async Task<DateTimeOffset?> LastCapturedAtAsync(Guid businessId, CancellationToken ct)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        // Counts sent, parked, skipped and snapshot rows alike, unlike OldestPendingAtAsync.
        await using var cmd = new NpgsqlCommand("SELECT max(captured_at) FROM desktop.sync_outbox WHERE business_id = @b", conn);
        cmd.Parameters.AddWithValue("b", businessId);
        return await cmd.ExecuteScalarAsync(ct) is DateTime d ? new DateTimeOffset(DateTime.SpecifyKind(d, DateTimeKind.Utc)) : null;
    }

    public async Task<string?> GetMetaAsync(string key, CancellationToken ct)
    {
        // The data source command borrows a connection for this one execution. A missing key gives
        // null.
        await using var cmd = _dataSource.CreateCommand("SELECT value FROM desktop.meta WHERE key = @k");
        cmd.Parameters.AddWithValue("k", key);
        return await cmd.ExecuteScalarAsync(ct) as string;
    }

    /// <summary>
    /// Inserts or overwrites the value; unlike the per-business delete in ForgetLinkMetaAsync, it
    /// touches one key only.
    /// </summary>
    public Task SetMetaAsync(string key, string value, CancellationToken ct) =>
        ExecAsync("INSERT INTO desktop.meta (key, value) VALUES (@k, @v) ON CONFLICT (key) DO UPDATE SET value = @v", ct,
            ("k", key), ("v", value));

    public Task DeleteMetaAsync(string key, CancellationToken ct) =>
        ExecAsync("DELETE FROM desktop.meta WHERE key = @k", ct, ("k", key));

    /// <summary>
    /// Same as ExecCountAsync with the affected-row count discarded.
    /// </summary>
    private async Task ExecAsync(string sql, CancellationToken ct, params (string, object)[] args) =>
        await ExecCountAsync(sql, ct, args);

    /// <summary>
    /// Opens its own connection per call and binds each (name, value) pair with type inference.
    /// Callers pass DBNull.Value for nulls, since the tuple values are typed object.
    /// </summary>
    private async Task<int> ExecCountAsync(string sql, CancellationToken ct, params (string, object)[] args)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        await using var cmd = new NpgsqlCommand(sql, conn);
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Runs SQL with no parameters on the given connection, inside tx when one is given.
    /// </summary>
    private static async Task Exec(NpgsqlConnection conn, NpgsqlTransaction? tx, string sql, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(sql, conn, tx);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static async Task ExecForBusiness(NpgsqlConnection conn, NpgsqlTransaction? tx, string sql, Guid businessId, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(sql, conn, tx);
        cmd.Parameters.AddWithValue("b", businessId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns default when the result is not a T, so a missing row or a NULL comes back as null
    /// for a reference type.
    /// </summary>
    private static async Task<T?> Scalar<T>(NpgsqlConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(sql, conn);
        return await cmd.ExecuteScalarAsync(ct) is T value ? value : default;
    }

    /// <summary>
    /// Entry i brings the schema from version i to i + 1. New steps must only be added at the end,
    /// because applied entries are never rerun. Most statements use IF NOT EXISTS, but step 4
    /// replaces the lan_links primary key, and step 10 moves old skipped rows from sent_at to
    /// skipped_at so that the pending and prune filters treat them as skipped.
    /// </summary>
    private static readonly string[] Migrations =
    [
        // 1: account, links and the outbox.
        "CREATE SCHEMA IF NOT EXISTS desktop;\r\n" +
        "CREATE TABLE IF NOT EXISTS desktop.meta (key text PRIMARY KEY, value text NOT NULL);\r\n" +
        "CREATE TABLE IF NOT EXISTS desktop.cloud_account (\r\n" +
        "    id int PRIMARY KEY DEFAULT 1 CHECK (id = 1),\r\n" +
        "    cloud_url text NOT NULL, user_id uuid NOT NULL, email text, display_name text,\r\n" +
        "    refresh_token_protected text NOT NULL, updated_at timestamptz NOT NULL DEFAULT now());\r\n" +
        "CREATE TABLE IF NOT EXISTS desktop.cloud_links (\r\n" +
        "    business_id uuid PRIMARY KEY, cloud_user_id uuid NOT NULL, state text NOT NULL,\r\n" +
        "    linked_at timestamptz NOT NULL DEFAULT now(), last_sync_at timestamptz, last_error text,\r\n" +
        "    consecutive_failures int NOT NULL DEFAULT 0, next_attempt_at timestamptz);\r\n" +
        "CREATE TABLE IF NOT EXISTS desktop.sync_outbox (\r\n" +
        "    seq bigserial PRIMARY KEY, command_id uuid NOT NULL, part int NOT NULL, business_id uuid NOT NULL,\r\n" +
        "    method text NOT NULL, path text NOT NULL, query text, body text, content_type text,\r\n" +
        "    ids jsonb NOT NULL, captured_at timestamptz NOT NULL DEFAULT now(),\r\n" +
        "    in_snapshot boolean NOT NULL DEFAULT false, sent_at timestamptz, parked_at timestamptz,\r\n" +
        "    attempts int NOT NULL DEFAULT 0, last_error text,\r\n" +
        "    UNIQUE (command_id, part));\r\nCREATE INDEX IF NOT EXISTS ix_sync_outbox_pending ON desktop.sync_outbox (business_id, seq)\r\n    WHERE sent_at IS NULL AND parked_at IS NULL AND NOT in_snapshot;",

        // 2: numbers next to ids, and the pull mode columns of a link.
        "ALTER TABLE desktop.sync_outbox ADD COLUMN IF NOT EXISTS numbers jsonb;\r\n" +
        "ALTER TABLE desktop.cloud_links ADD COLUMN IF NOT EXISTS mode text NOT NULL DEFAULT 'exclusive';\r\n" +
        "ALTER TABLE desktop.cloud_links ADD COLUMN IF NOT EXISTS pull_cursor text;\r\n" +
        "ALTER TABLE desktop.cloud_links ADD COLUMN IF NOT EXISTS last_pull_at timestamptz;",

        // 3: LAN configuration and LAN links.
        "CREATE TABLE IF NOT EXISTS desktop.lan_config (\r\n" +
        "    id int PRIMARY KEY DEFAULT 1 CHECK (id = 1),\r\n" +
        "    owner_user_id uuid,\r\n" +
        "    updated_at timestamptz NOT NULL DEFAULT now());\r\n" +
        "CREATE TABLE IF NOT EXISTS desktop.lan_links (\r\n" +
        "    business_id uuid PRIMARY KEY,\r\n" +
        "    peer_name text NOT NULL DEFAULT '',\r\n" +
        "    state text NOT NULL DEFAULT 'active',\r\n" +
        "    linked_at timestamptz NOT NULL DEFAULT now(),\r\n" +
        "    last_sync_at timestamptz,\r\n" +
        "    last_seq bigint NOT NULL DEFAULT 0,\r\n" +
        "    last_error text);",

        // 4: a LAN link per business and peer.
        "ALTER TABLE desktop.lan_links ADD COLUMN IF NOT EXISTS peer_id text NOT NULL DEFAULT '';\r\n" +
        "ALTER TABLE desktop.lan_links DROP CONSTRAINT IF EXISTS lan_links_pkey;\r\n" +
        "ALTER TABLE desktop.lan_links ADD PRIMARY KEY (business_id, peer_id);",

        // 5: the map of local users to cloud users, and the acting user of a change.
        "CREATE TABLE IF NOT EXISTS desktop.user_map (\r\n" +
        "    business_id uuid NOT NULL,\r\n" +
        "    local_user_id uuid NOT NULL,\r\n" +
        "    cloud_user_id uuid NOT NULL,\r\n" +
        "    PRIMARY KEY (business_id, local_user_id),\r\n" +
        "    UNIQUE (business_id, cloud_user_id));\r\n" +
        "ALTER TABLE desktop.sync_outbox ADD COLUMN IF NOT EXISTS actor_user_id uuid;",

        // 6: member rows in the user map.
        "ALTER TABLE desktop.user_map ADD COLUMN IF NOT EXISTS local_member_id uuid;\r\n" +
        "ALTER TABLE desktop.user_map ADD COLUMN IF NOT EXISTS cloud_member_id uuid;\r\n" +
        "CREATE INDEX IF NOT EXISTS ix_user_map_local_member ON desktop.user_map (business_id, local_member_id);",

        // 7: the media queues.
        "CREATE TABLE IF NOT EXISTS desktop.media_outbox (\r\n" +
        "    key text PRIMARY KEY, business_id uuid NOT NULL, op text NOT NULL, content_type text,\r\n" +
        "    queued_at timestamptz NOT NULL DEFAULT now(), attempts int NOT NULL DEFAULT 0, last_error text);\r\n" +
        "CREATE INDEX IF NOT EXISTS ix_media_outbox_business ON desktop.media_outbox (business_id, queued_at);\r\n" +
        "CREATE TABLE IF NOT EXISTS desktop.media_synced (asset_id uuid PRIMARY KEY, business_id uuid NOT NULL);\r\n" +
        "CREATE TABLE IF NOT EXISTS desktop.media_backfill (business_id uuid PRIMARY KEY);\r\n" +
        "ALTER TABLE desktop.cloud_links ADD COLUMN IF NOT EXISTS media_prefix text;",

        // 8: the shop hub: hub shops, hub devices and links to a hub.
        "CREATE TABLE IF NOT EXISTS desktop.lan_hub_shops (\r\n" +
        "    business_id uuid PRIMARY KEY,\r\n" +
        "    key_protected text NOT NULL,\r\n" +
        "    next_series int NOT NULL DEFAULT 1,\r\n" +
        "    enabled_at timestamptz NOT NULL DEFAULT now(),\r\n" +
        "    rotated_at timestamptz);\r\n" +
        "-- Devices the hub has handed a series to. A revoked device keeps its row (series are never handed\r\n" +
        "-- to a different device) and the peer routes read revoked_at; last_seen is who is still alive.\r\n" +
        "CREATE TABLE IF NOT EXISTS desktop.lan_hub_devices (\r\n" +
        "    business_id uuid NOT NULL,\r\n" +
        "    device_id text NOT NULL,\r\n" +
        "    device_name text NOT NULL DEFAULT '',\r\n" +
        "    series text NOT NULL,\r\n" +
        "    first_seen timestamptz NOT NULL DEFAULT now(),\r\n" +
        "    last_seen timestamptz,\r\n" +
        "    revoked_at timestamptz,\r\n" +
        "    PRIMARY KEY (business_id, device_id),\r\n" +
        "    UNIQUE (business_id, series));\r\n" +
        "-- A shop this computer syncs FROM: the PC is a client of somebody else's hub, never of its own.\r\n" +
        "-- pull_cursor is this computer's place in the hub's change feed, kept apart from the cloud's own\r\n" +
        "-- cursor; hub_owner_user_id is whose account a replayed sale lands under on the hub.\r\n" +
        "CREATE TABLE IF NOT EXISTS desktop.lan_hub_links (\r\n" +
        "    business_id uuid PRIMARY KEY,\r\n" +
        "    hub_device_id text NOT NULL,\r\n" +
        "    hub_name text NOT NULL DEFAULT '',\r\n" +
        "    hosts text[] NOT NULL,\r\n" +
        "    port int NOT NULL,\r\n" +
        "    key_protected text NOT NULL,\r\n" +
        "    series text,\r\n" +
        "    hub_owner_user_id uuid NOT NULL,\r\n" +
        "    pull_cursor text,\r\n" +
        "    state text NOT NULL DEFAULT 'seeding',\r\n" +
        "    last_sync_at timestamptz,\r\n" +
        "    last_pull_at timestamptz,\r\n" +
        "    last_error text,\r\n" +
        "    consecutive_failures int NOT NULL DEFAULT 0,\r\n" +
        "    next_attempt_at timestamptz,\r\n" +
        "    clock_offset_ms int NOT NULL DEFAULT 0,\r\n" +
        "    joined_at timestamptz NOT NULL DEFAULT now());",

        // 9: device keys for the hub.
        "ALTER TABLE desktop.lan_hub_devices ADD COLUMN IF NOT EXISTS key_protected text;\r\n" +
        "ALTER TABLE desktop.lan_hub_links ADD COLUMN IF NOT EXISTS device_key_protected text;",

        // 10: skipped changes and merges.
        "ALTER TABLE desktop.sync_outbox ADD COLUMN IF NOT EXISTS skipped_at timestamptz;\r\n" +
        "ALTER TABLE desktop.sync_outbox ADD COLUMN IF NOT EXISTS merge_id uuid;\r\n" +
        "-- The merge a link is in the middle of: re-sent with the SAME id after an answer that never came.\r\n" +
        "ALTER TABLE desktop.cloud_links ADD COLUMN IF NOT EXISTS merge_id uuid;\r\n" +
        "-- Changes skipped before this release were stamped as sent: they are skipped.\r\n" +
        "UPDATE desktop.sync_outbox SET skipped_at = sent_at, sent_at = NULL\r\n" +
        "WHERE skipped_at IS NULL AND sent_at IS NOT NULL AND last_error LIKE 'Skipped by user:%';",

        // 11: changes too large for one request body.
        "ALTER TABLE desktop.sync_outbox ADD COLUMN IF NOT EXISTS too_large boolean NOT NULL DEFAULT false;",

        // 12: media prefixes a business still needs pushed.
        "CREATE TABLE IF NOT EXISTS desktop.media_need (business_id uuid NOT NULL, prefix text NOT NULL, PRIMARY KEY (business_id, prefix));",

        // 13: the link attempt a snapshot mark belongs to.
        "ALTER TABLE desktop.sync_outbox ADD COLUMN IF NOT EXISTS link_attempt uuid;",
    ];
}
