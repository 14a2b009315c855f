using System.Data;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;

namespace BusinessPlatform.Infrastructure.Services;

//
// The change feed the desktop pulls for a shop it holds in managed local mode. One trigger on every
// shared tenant table captures every write path with zero per-call-site work, together with the
// row's own businessId. Only shops registered as managed (Mode = 1) get rows in the log.
//
// The log's TxId is the writing transaction's xid. A reader takes only rows whose xid is below
// pg_snapshot_xmin (transactions provably finished) and processes them in xid order, so the cursor
// it hands out never moves past a transaction that is still running.
//
public sealed class DesktopChangeFeedService
{
    private readonly NpgsqlDataSource _dataSource;
    private readonly BusinessSnapshotService _snapshots;
    private readonly ILogger<DesktopChangeFeedService> _log;

    public DesktopChangeFeedService(NpgsqlDataSource dataSource, BusinessSnapshotService snapshots, ILogger<DesktopChangeFeedService> log)
    {
        _dataSource = dataSource;
        _snapshots = snapshots;
        _log = log;
    }

    // Tables that stay local to a device; the feed never tracks or serves them.
    public static readonly IReadOnlySet<string> LocalTables = new HashSet<string>(StringComparer.Ordinal)
    {
        "business_members",
        "user_notifications", "user_preferences", "notification_logs",
    };

    /// <summary>
    /// Served and tracked tables are the snapshot's tenant tables minus LocalTables.
    /// </summary>
    private IEnumerable<string> SharedTables() =>
        _snapshots.TenantTableNames().Where(t => !LocalTables.Contains(t));

    // Idempotent: a freshly added public table is covered after one startup, with no migration.
    private const string TriggerFunction = $"""
        CREATE OR REPLACE FUNCTION public.desktop_track_change() RETURNS trigger
        LANGUAGE plpgsql AS $fn$
        DECLARE
            r record;
            biz uuid;
        BEGIN
            IF TG_OP = 'DELETE' THEN r := OLD; ELSE r := NEW; END IF;
            IF TG_TABLE_NAME = 'businesses' THEN biz := r."Id"; ELSE biz := r."BusinessId"; END IF;
            IF biz IS NULL THEN RETURN NULL; END IF;
            -- Wakes every device waiting on this shop (ChangeSignals). Sent at commit, and once per
            -- transaction for the same shop however many rows it touched.
            PERFORM pg_notify('{ChangeSignals.Channel}', biz::text);
            IF NOT EXISTS (
                SELECT 1 FROM public.desktop_managed_businesses m WHERE m."BusinessId" = biz AND m."Mode" = 1) THEN
                RETURN NULL;
            END IF;
            INSERT INTO public.desktop_change_log ("BusinessId", "TableName", "RowId", "Deleted", "TxId")
            VALUES (biz, TG_TABLE_NAME, r."Id", TG_OP = 'DELETE', pg_current_xact_id()::text::bigint)
            ON CONFLICT ("TableName", "RowId") DO UPDATE
                SET "Deleted" = EXCLUDED."Deleted", "TxId" = EXCLUDED."TxId", "BusinessId" = EXCLUDED."BusinessId";
            RETURN NULL;
        END
        $fn$;
        """;

    // Tables in the public schema that already carry a trigger of this name are skipped;
    // every shared table missing it gets one.
    public const string TriggerName = "desktop_change_feed";

    public async Task EnsureTriggersAsync(CancellationToken ct)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        // The function is replaced before triggers are created, so new triggers never point at a
        // missing function.
        await Exec(conn, TriggerFunction, ct);
        var have = new HashSet<string>(StringComparer.Ordinal);
        await using (var cmd = new NpgsqlCommand(
            """
            SELECT c.relname FROM pg_trigger t JOIN pg_class c ON c.oid = t.tgrelid
            JOIN pg_namespace n ON n.oid = c.relnamespace
            WHERE n.nspname = 'public' AND t.tgname = @name
            """, conn))
        {
            cmd.Parameters.AddWithValue("name", TriggerName);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) have.Add(r.GetString(0));
        }
        var added = 0;
        // Triggers are created only on shared tables that lack one; a table later added to
        // LocalTables keeps any existing trigger.
        foreach (var t in SharedTables().Where(t => !have.Contains(t)))
        {
            await Exec(conn,
                $"CREATE TRIGGER {TriggerName} AFTER INSERT OR UPDATE OR DELETE ON public.\"{t}\"\n" +
                $"FOR EACH ROW EXECUTE FUNCTION public.desktop_track_change()", ct);
            added++;
        }
        if (added > 0)
            _log.LogInformation("Desktop change feed: trigger added to {Count} table(s).", added);
    }

    // "No data" must come with a cursor: the snapshot transaction's own visibility — pg_current_snapshot.
    // xmin is exactly "every xid below this is no longer running", i.e. what the feed later treats as
    // settled.
    public static async Task<string> SnapshotCursorAsync(NpgsqlConnection conn, NpgsqlTransaction tx, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(
            "SELECT pg_snapshot_xmin(pg_current_snapshot())::text::bigint", conn, tx);
        // The xid8 is cast via text to bigint because Npgsql reads it as a long only after that
        // cast; the scalar is never null for a live snapshot.
        var xmin = (long)(await cmd.ExecuteScalarAsync(ct))!;
        return Cursor.Initial(xmin);
    }

    public async Task<DesktopChangePage> ReadAsync(Guid businessId, string cursorText, int limit, CancellationToken ct)
    {
        var cursor = Cursor.Parse(cursorText);
        // Clamped to 1..2000, so zero or negative limits still return one row and huge limits
        // cannot pull the whole log.
        limit = Math.Clamp(limit, 1, 2000);
        var allowed = SharedTables().ToHashSet(StringComparer.Ordinal);

        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        // RepeatableRead makes the log query and every row fetch see one snapshot, so the xmin
        // bound and the row contents agree.
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);

        var keys = new List<(string Table, Guid RowId, bool Deleted, long TxId)>();
        await using (var cmd = new NpgsqlCommand(
            """
            SELECT "TableName", "RowId", "Deleted", "TxId" FROM public.desktop_change_log
            WHERE "BusinessId" = @b
              AND ("TxId", "TableName", "RowId") > (@tx, @tbl, @row)
              AND "TxId" < pg_snapshot_xmin(pg_current_snapshot())::text::bigint
            ORDER BY "TxId", "TableName", "RowId"
            LIMIT @n
            """, conn, tx))
        {
            cmd.Parameters.AddWithValue("b", businessId);
            cmd.Parameters.AddWithValue("tx", cursor.TxId);
            cmd.Parameters.Add(new NpgsqlParameter("tbl", NpgsqlDbType.Text) { Value = cursor.Table });
            cmd.Parameters.AddWithValue("row", cursor.RowId);
            // Fetching one more row than the limit tells whether another page follows.
            cmd.Parameters.AddWithValue("n", limit + 1); // one extra, to know there's more
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                keys.Add((r.GetString(0), r.GetGuid(1), r.GetBoolean(2), r.GetInt64(3)));
        }
        // Only the limit+1 row decides "more"; it is dropped so the cursor stops at the last row
        // actually returned.
        var more = keys.Count > limit;
        if (more) keys.RemoveAt(keys.Count - 1);

        var rows = new Dictionary<(string, Guid), JsonElement>();
        foreach (var group in keys.Where(k => !k.Deleted && allowed.Contains(k.Table)).GroupBy(k => k.Table))
        {
            // The shop filter keeps a key from returning a row that has since moved to another
            // shop; businesses is keyed by its own Id.
            var qb = group.Key == "businesses" ? "Id" : "BusinessId";
            await using var cmd = new NpgsqlCommand(
                $"SELECT t.\"Id\", to_jsonb(t)::text FROM public.\"{group.Key}\" t WHERE t.\"Id\" = ANY(@ids) AND t.\"{qb}\" = @b", conn, tx);
            cmd.Parameters.AddWithValue("ids", group.Select(k => k.RowId).ToArray());
            cmd.Parameters.AddWithValue("b", businessId);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                rows[(group.Key, r.GetGuid(0))] = JsonDocument.Parse(r.GetString(1)).RootElement.Clone();
        }
        await tx.CommitAsync(ct);

        // A key with no fetched row is reported as a delete: the row is gone, it now belongs to
        // another shop, or it was logged as deleted. Keys for tables outside the shared set are
        // dropped but still move the cursor forward.
        var changes = keys.Where(k => allowed.Contains(k.Table)).Select(k =>
            rows.TryGetValue((k.Table, k.RowId), out var json)
                ? new DesktopChange(k.Table, k.RowId, false, json)
                : new DesktopChange(k.Table, k.RowId, true));
        // With no keys the incoming cursor is returned unchanged, so an empty page never advances
        // the cursor.
        var cursorOut = keys.Count > 0
            ? new Cursor(keys[^1].TxId, keys[^1].Table, keys[^1].RowId)
            : cursor;
        return new DesktopChangePage(changes.ToList(), cursorOut.ToString(), more);
    }

    // Waits, for at most 30 seconds, until every other transaction in this database that was
    // already open when the call began has ended.
    public static async Task WaitForOlderTransactionsAsync(NpgsqlConnection conn, CancellationToken ct)
    {
        await using var now = new NpgsqlCommand("SELECT clock_timestamp()", conn);
        // The database clock is used so the comparison with xact_start is not affected by clock
        // skew between app and server.
        var since = await now.ExecuteScalarAsync(ct);
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // After 30 seconds the method returns without error even if older transactions remain
        // open, so callers cannot assume they have all finished.
        while (DateTime.UtcNow < deadline)
        {
            await using var cmd = new NpgsqlCommand(
                """
                SELECT count(*) FROM pg_stat_activity
                WHERE datname = current_database() AND pid <> pg_backend_pid()
                  AND xact_start IS NOT NULL AND xact_start < @since
                """, conn);
            cmd.Parameters.AddWithValue("since", since!);
            // The own backend is excluded, so a transaction open on this connection does not make
            // it wait for itself.
            if ((long)(await cmd.ExecuteScalarAsync(ct))! == 0) break;
            await Task.Delay(100, ct);
        }
    }

    // Discards every pending row of a shop, inside the caller's transaction.
    public static async Task ForgetAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid businessId, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(
            "DELETE FROM public.desktop_change_log WHERE \"BusinessId\" = @b", conn, tx);
        cmd.Parameters.AddWithValue("b", businessId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static async Task Exec(NpgsqlConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(sql, conn);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private sealed record Cursor(long TxId, string Table, Guid RowId)
    {
        /// <summary>
        /// Starts one below xmin so the first read's tuple comparison still includes rows whose
        /// TxId equals xmin, which is still running or not yet started and so may write later.
        /// </summary>
        public static string Initial(long txId) => new Cursor(txId - 1, "", Guid.Empty).ToString();
        public static Cursor Parse(string? text)
        {
            // Splitting into at most 3 parts keeps the table name intact if it contains ':'; null,
            // malformed, or unparsable text falls back to (0, "", empty), which replays the shop's
            // whole log.
            var parts = (text ?? "").Split(':', 3);
            return parts.Length == 3
                && long.TryParse(parts[0], out var tx) && Guid.TryParse(parts[2], out var b)
                    ? new Cursor(tx, parts[1], b)
                    : new Cursor(0, "", Guid.Empty);
        }
        /// <summary>
        /// Round-trips with Parse as "TxId:Table:RowId"; the initial cursor looks like
        /// "41::00000000-0000-0000-0000-000000000000" for xmin 42.
        /// </summary>
        public override string ToString() => $"{TxId}:{Table}:{RowId}";
    }
}
