using System.Data;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace BusinessPlatform.Desktop.Sync;

/// <summary>Writes one page of cloud changes into the local warehouse's business schema, in one transaction.</summary>
public sealed partial class DesktopChangeApplier
{
    private readonly NpgsqlDataSource _dataSource;
    private readonly ChangeSignals _signals;
    private readonly ILogger<DesktopChangeApplier> _log;

    // The columns of each local business table, so a change carrying a column this version does not have lands on the columns it knows.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, HashSet<string>?> _columns = new(StringComparer.Ordinal);

    public DesktopChangeApplier(
        NpgsqlDataSource dataSource,
        ChangeSignals signals,
        ILogger<DesktopChangeApplier> log)
    {
        _dataSource = dataSource;
        _signals = signals;
        _log = log;
    }

    /// <summary>The row with its cloud media links rewritten for this box (cloud media prefix → local);
    /// the same row when there are none to rewrite.</summary>
    public static JsonElement LocalMediaLinks(JsonElement row, string cloudPrefix)
    {
        if (string.IsNullOrEmpty(cloudPrefix))
        {
            return row;
        }

        var raw = row.GetRawText();
        var local = DesktopMediaUrls.ToLocal(raw, cloudPrefix);
        // The same reference back means ToLocal found nothing to rewrite.
        if (ReferenceEquals(raw, local) || local is null)
        {
            return row;
        }

        using var document = JsonDocument.Parse(local);
        // Clone so the element outlives the disposed document.
        return document.RootElement.Clone();
    }

    /// <summary>Applies every change with cloud user ids mapped to local ones, and advances the pull cursor of the given target.
    /// False, with nothing written, while this box still has unsent local changes.</summary>
    public async Task<bool> ApplyAsync(
        Guid businessId,
        IReadOnlyDictionary<Guid, Guid> cloudToLocal,
        DesktopChangePage page,
        CancellationToken ct,
        CursorTarget target = CursorTarget.Cloud)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);

        var steps = new List<Step>(page.Changes.Count);
        foreach (var change in page.Changes)
        {
            // Columns are looked up before the transaction starts and cached for the life of this
            // instance. A table found missing is cached as null, so it stays skipped until a new
            // instance is created.
            var columns = await ColumnsAsync(conn, null, change.Table, ct);
            if (columns is null || !columns.Contains("Id"))
            {
                // A table this version does not have: applied, it would fail the whole transaction every time.
                _log.LogWarning("Skipping a cloud change to '{Table}', which this version does not have.", change.Table);
                continue;
            }

            // A change with no row is treated as a delete, just like one flagged Deleted.
            if (change.Deleted || change.Row is not { } row)
            {
                steps.Add(new Step(change.Table, change.Id, Delete: true, columns, null, null, null));
                continue;
            }

            // Cloud user ids become local ones; the cloud's media origin becomes this box's.
            var stored = DesktopUserIds.ToLocal(LocalMediaLinks(row, page.MediaPrefix), cloudToLocal);

            // Party rows stay as objects rather than prepared SQL, because the mobile-number check
            // must run inside the transaction and may change the row before the SQL is built.
            if (change.Table == "parties")
            {
                // Its own statement: the mobile number is checked against the local parties when it is applied.
                steps.Add(new Step(change.Table, change.Id, Delete: false, columns, stored, null, null));
                continue;
            }

            var (sql, json) = PrepareUpsert(change.Table, columns, stored);
            steps.Add(new Step(change.Table, change.Id, Delete: false, columns, null, sql, json));
        }

        await using var tx = await conn.BeginTransactionAsync(ct);

        const string setReplicaRole = "SET LOCAL session_replication_role = replica";

        // Local changes not yet sent go first: the outbox is locked so none can be queued meanwhile, and the page is only applied while nothing waits in it.
        const string crossNodeKeys = """
            SELECT EXISTS (SELECT 1 FROM desktop.sync_outbox
                           WHERE business_id = @b AND sent_at IS NULL AND parked_at IS NULL AND NOT in_snapshot)
            """;

        var crossNode = false;
        await using (var batch = new NpgsqlBatch(conn, tx))
        {
            // SHARE ROW EXCLUSIVE conflicts with the ROW EXCLUSIVE lock that any insert into the
            // outbox takes, so nothing can be queued there until this transaction ends. It also
            // conflicts with itself, so two appliers on the same database run one after the other.
            batch.BatchCommands.Add(new NpgsqlBatchCommand("LOCK TABLE desktop.sync_outbox IN SHARE ROW EXCLUSIVE MODE"));
            var keysCheck = new NpgsqlBatchCommand(crossNodeKeys);
            keysCheck.Parameters.AddWithValue("b", businessId);
            batch.BatchCommands.Add(keysCheck);
            // SET LOCAL lasts only until this transaction ends. Under the replica role, PostgreSQL
            // fires only triggers enabled for replica, so ordinary triggers and foreign-key checks
            // do not run while the page is written.
            batch.BatchCommands.Add(new NpgsqlBatchCommand(setReplicaRole));
            await using (var reader = await batch.ExecuteReaderAsync(ct))
            {
                // The batch yields one result per command, and only the EXISTS query returns a
                // column. Every result is read so that errors from any command surface here.
                do
                {
                    if (reader.FieldCount > 0 && await reader.ReadAsync(ct))
                    {
                        crossNode = reader.GetBoolean(0);
                    }
                }
                while (await reader.NextResultAsync(ct));
            }

            if (crossNode)
            {
                // Rolling back also releases the outbox lock and drops the replica role; the
                // caller gets false and the cursor stays where it was.
                await tx.RollbackAsync(ct);
                return false;
            }
        }

        // Steps are applied in page order: runs of ordinary steps go as one batch, a party upsert on its own between them.
        var written = 0;
        var run = new List<Step>();
        foreach (var step in steps)
        {
            if (step.Alone)
            {
                // The count covers steps sent, not rows matched; a delete of an absent row still
                // counts. If a step throws, nothing commits, so the count is never used.
                written += run.Count;
                await ApplyRunAsync(conn, tx, run, ct);
                run.Clear();
                await ApplyOneAsync(conn, tx, step, ct);
                written += 1;
                continue;
            }

            run.Add(step);
        }

        written += run.Count;
        await ApplyRunAsync(conn, tx, run, ct);

        if (target == CursorTarget.Hub)
        {
            // A page from the LAN hub moves the hub cursor.
            const string advance = """
                UPDATE desktop.lan_hub_links SET pull_cursor = @c, last_pull_at = now() WHERE business_id = @b
                """;

            await using var cursor = new NpgsqlCommand(advance, conn, tx);
            // When the business has no link row, the UPDATE changes nothing and the page still
            // commits.
            cursor.Parameters.AddWithValue("c", page.Cursor);
            cursor.Parameters.AddWithValue("b", businessId);
            await cursor.ExecuteNonQueryAsync(ct);
        }
        else
        {
            // A page from the cloud moves the cloud cursor.
            const string advance = """
                UPDATE desktop.cloud_links SET pull_cursor = @c, last_pull_at = now() WHERE business_id = @b
                """;

            await using var cursor = new NpgsqlCommand(advance, conn, tx);
            cursor.Parameters.AddWithValue("c", page.Cursor);
            cursor.Parameters.AddWithValue("b", businessId);
            await cursor.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
        // Only a page that carried changes signals them.
        if (written > 0)
        {
            _signals.Bump(businessId);
        }

        return true;
    }

    /// <summary>The business's owner on this box, or null when it has none yet.</summary>
    public async Task<Guid?> LocalOwnerAsync(Guid businessId, CancellationToken ct)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        await using var cmd = new NpgsqlCommand("SELECT \"OwnerUserId\" FROM public.businesses WHERE \"Id\" = @b", conn);
        cmd.Parameters.AddWithValue("b", businessId);
        // A missing row or a NULL owner both give null.
        return await cmd.ExecuteScalarAsync(ct) is Guid owner ? owner : null;
    }

    /// <summary>Leaves the pulled party's mobile number unindexed when another live local party of the business already holds it.</summary>
    private async Task KeepOlderPhoneHolderAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid id, JsonObject row, CancellationToken ct)
    {
        // A party without a string phone or a parseable BusinessId is written as it came, with no
        // check.
        if (row["PhoneNormalized"] is not JsonValue { } key || !key.TryGetValue<string>(out var phone) ||
            row["BusinessId"] is not JsonValue { } historyNode || !historyNode.TryGetValue<string>(out var historyText) ||
            !Guid.TryParse(historyText, out var business))
        {
            return;
        }

        await using var cmd = new NpgsqlCommand(
            """
            SELECT EXISTS (SELECT 1 FROM public.parties
               WHERE "BusinessId" = @b AND "PhoneNormalized" = @n AND "Id" <> @id AND NOT "IsDeleted")
            """, conn, tx);
        cmd.Parameters.AddWithValue("b", business);
        cmd.Parameters.AddWithValue("n", phone);
        cmd.Parameters.AddWithValue("id", id);
        if ((bool)(await cmd.ExecuteScalarAsync(ct))!)
        {
            // Setting the JSON value to null makes the column be written as NULL rather than left
            // out.
            row["PhoneNormalized"] = null;
            _log.LogWarning("Pulled party {Id} shares its mobile number with another local party; kept, unindexed.", id);
        }
    }

    /// <summary>Applies a run of steps as one batch under a savepoint; when any of them fails, the batch is rolled back and the steps are applied one by one.</summary>
    private async Task ApplyRunAsync(NpgsqlConnection conn, NpgsqlTransaction tx, IReadOnlyCollection<Step> run, CancellationToken ct)
    {
        if (run.Count == 0)
        {
            return;
        }

        // A single step needs no savepoint.
        if (run.Count > 1)
        {
            await using var batch = new NpgsqlBatch(conn, tx);
            batch.BatchCommands.Add(new NpgsqlBatchCommand("SAVEPOINT change_run"));
            foreach (var step in run)
            {
                var command = step.Delete
                    ? new NpgsqlBatchCommand(DeleteSql(step.Table)) { Parameters = { new NpgsqlParameter("id", step.Id) } }
                    : new NpgsqlBatchCommand(step.Sql!)
                        { Parameters = { new NpgsqlParameter("row", NpgsqlTypes.NpgsqlDbType.Jsonb) { Value = step.Json } } };
                batch.BatchCommands.Add(command);
            }

            batch.BatchCommands.Add(new NpgsqlBatchCommand("RELEASE SAVEPOINT change_run"));
            try
            {
                await batch.ExecuteNonQueryAsync(ct);
                return;
            }
            catch (PostgresException failure)
            {
                // A failure anywhere in the run undoes the whole batch; each step then goes alone.
                await Exec(conn, tx, "ROLLBACK TO SAVEPOINT change_run", ct);
                await Exec(conn, tx, "RELEASE SAVEPOINT change_run", ct);
                _log.LogDebug("A batch of {Count} cloud rows hit {SqlState}; applying them one by one.", run.Count, failure.SqlState);
            }
        }

        // One by one there is no savepoint, so the first step that fails ends the whole page.
        foreach (var step in run)
        {
            await ApplyOneAsync(conn, tx, step, ct);
        }
    }

    private sealed record Step(string Table, Guid Id, bool Delete, HashSet<string>? Columns, JsonObject? Row, string? Sql, string? Json)
    {
        // A party upsert checks its mobile number first, so it is applied on its own.
        public bool Alone => Table == "parties" && !Delete;
    }

    private async Task ApplyOneAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Step step, CancellationToken ct)
    {
        if (step.Delete)
        {
            await using var del = new NpgsqlCommand(DeleteSql(step.Table), conn, tx);
            del.Parameters.AddWithValue("id", step.Id);
            await del.ExecuteNonQueryAsync(ct);
            return;
        }

        var sql = step.Sql;
        var json = step.Json;
        if (step.Row is { } row)
        {
            // A mobile number another local party already holds: the pulled party goes unindexed.
            if (step.Table == "parties")
            {
                await KeepOlderPhoneHolderAsync(conn, tx, step.Id, row, ct);
            }

            (sql, json) = PrepareUpsert(step.Table, step.Columns!, row);
        }

        await UpsertAsync(conn, tx, step.Table, step.Id, sql!, json!, ct);
    }

    private static string DeleteSql(string table) =>
        $"DELETE FROM public.{Q(table)} WHERE \"Id\" = @id";

    private static (string Sql, string Json) PrepareUpsert(string table, HashSet<string> columns, JsonObject row)
    {
        // The clocks describe the machine that stored the row; UpdatedAtUtc takes this box's own clock.
        if (columns.Contains("UpdatedAtUtc"))
        {
            // The key is kept, so the column stays in the list; its value is replaced by
            // clock_timestamp() below. clock_timestamp() advances within the transaction, unlike
            // now().
            row["UpdatedAtUtc"] = null;
        }

        // A business's replica epoch is this box's own; the cloud's is never taken.
        if (table == "businesses")
        {
            row.Remove("ReplicaEpoch");
        }

        // Only keys that are both in the row and local columns are written, in the row's order.
        // Local columns the row lacks take their defaults on insert and keep their values on
        // update.
        var columnNames = row.Select(p => p.Key).Where(columns.Contains).ToList();
        var names = string.Join(',', columnNames.Select(Q));
        var updates = string.Join(',', columnNames.Where(c => c != "Id").Select(c =>
            c == "UpdatedAtUtc" ? $"\"UpdatedAtUtc\" = clock_timestamp()" : $"{Q(c)} = EXCLUDED.{Q(c)}"));
        var selected = string.Join(',', columnNames.Select(c =>
            c == "UpdatedAtUtc" ? "clock_timestamp() AS \"UpdatedAtUtc\"" : Q(c)));
        // When Id is the only known column, a conflict leaves the existing row untouched.
        var action = updates.Length > 0 ? "UPDATE SET " + updates : "NOTHING";
        var sql = $"""
            INSERT INTO public.{Q(table)} ({names})
            SELECT {selected} FROM jsonb_populate_record(NULL::public.{Q(table)}, @row)
            ON CONFLICT ("Id") DO {action}
            """;
        // The JSON is serialised after the edits above, so the nulled UpdatedAtUtc and the removed
        // ReplicaEpoch are what gets sent.
        return (sql, row.ToJsonString());
    }

    /// <summary>Deletes the local rows that hold the incoming row's unique key under another Id, the key's columns read from the violated index;
    /// 0 when the index is unknown or includes the Id.</summary>
    private static async Task<int> RemoveUniqueDuplicateAsync(NpgsqlConnection conn, NpgsqlTransaction tx, string table, Guid id, string constraint, string json, CancellationToken ct)
    {
        const string KeyColumns = """
            SELECT a.attname FROM pg_index i
            JOIN pg_class ic ON ic.oid = i.indexrelid
            JOIN pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = ANY(i.indkey)
            WHERE ic.relname = @name AND a.attnum > 0
            """;

        var keyCols = new List<string>();
        await using (var cmd = new NpgsqlCommand(KeyColumns, conn, tx) { Parameters = { new NpgsqlParameter("name", constraint) } })
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
            {
                keyCols.Add(r.GetString(0));
            }
        }

        // If no key columns are found, or the key includes Id, deleting rows under other Ids could
        // not clear the conflict, so nothing is deleted.
        if (keyCols.Count == 0 || keyCols.Contains("Id"))
        {
            return 0;
        }

        // Example: key columns BusinessId and Code give t."BusinessId" = s."BusinessId" AND
        // t."Code" = s."Code".
        var match = string.Join(" AND ", keyCols.Select(c => $"t.{Q(c)} = s.{Q(c)}"));
        var delete = $"DELETE FROM public.{Q(table)} t USING jsonb_populate_record(NULL::public.{Q(table)}, @row) s WHERE {match} AND t.\"Id\" <> @id";
        await using var del = new NpgsqlCommand(delete, conn, tx) { Parameters = { new NpgsqlParameter("row", NpgsqlTypes.NpgsqlDbType.Jsonb) { Value = json }, new NpgsqlParameter("id", id) } };
        return await del.ExecuteNonQueryAsync(ct);
    }

    /// <summary>The local table's own columns, cached — a change carrying others lands on the ones this version knows; null when the cloud serves a table this version does not have.</summary>
    private async Task<HashSet<string>?> ColumnsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, string table, CancellationToken ct)
    {
        if (_columns.TryGetValue(table, out var cached))
        {
            return cached;
        }

        var columns = new HashSet<string>(StringComparer.Ordinal);
        const string Sql = """
            SELECT a.attname FROM pg_attribute a
            JOIN pg_class c ON c.oid = a.attrelid JOIN pg_namespace n ON n.oid = c.relnamespace
            WHERE n.nspname = 'public' AND c.relname = @t AND c.relkind = 'r'
              AND a.attnum > 0 AND NOT a.attisdropped AND a.attgenerated = ''
            """;

        await using var cmd = new NpgsqlCommand(Sql, conn, tx) { Parameters = { new NpgsqlParameter("t", table) } };
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            columns.Add(r.GetString(0));
        }

        // An empty set means no such table, and it is stored as null.
        var result = columns.Count > 0 ? columns : null;
        _columns[table] = result;
        return result;
    }

    /// <summary>
    /// Doubling embedded quotes keeps a table or column name from leaving the quoted identifier.
    /// For example, a"b becomes "a""b".
    /// </summary>
    private static string Q(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    private static async Task Exec(NpgsqlConnection conn, NpgsqlTransaction tx, string sql, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(sql, conn, tx);
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
