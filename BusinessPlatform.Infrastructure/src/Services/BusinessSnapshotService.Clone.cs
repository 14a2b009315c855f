/*
 * Stages a snapshot's text sections into temporary tables and checks they all belong to one
 * business. Also clones a template business and deletes a business's rows, each over one
 * connection and transaction. For a clone, the template's rows are copied into temp tables, their
 * ids are mapped to new ones, and references, dates and a few owner-specific rows are rewritten.
 * Rows are then inserted in the order given by DependencyOrder over the foreign keys, and deletion
 * walks that order backwards. Temp tables are created ON COMMIT DROP, so they vanish with the
 * transaction whether it commits or not.
 */
using System.Data;
using System.Text;
using Npgsql;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Copies one business out of — or back into — the platform, using PostgreSQL over the platform's connection,
/// in a dependency order derived from the schema. A clone is one transaction, so a failure leaves nothing behind.
/// </summary>
public sealed partial class BusinessSnapshotService
{
    /// <summary>
    /// Reads sections of the form "#TABLE name col1,col2", each followed by COPY text lines and
    /// closed by a "\." line. Each kept section becomes one staged entry, in stream order, with
    /// temp names snap_0, snap_1 and so on.
    /// </summary>
    private static async Task<List<(TenantTable Table, string Temp, List<string> Columns)>> StageTablesAsync(
        StreamReader reader, NpgsqlConnection conn, NpgsqlTransaction tx,
        Dictionary<string, TenantTable> allowed, IReadOnlySet<string>? skip, CancellationToken ct)
    {
        var staged = new List<(TenantTable Table, string Temp, List<string> Columns)>();
        string? line;
        while ((line = await reader.ReadLineAsync(ct)) is not null)
        {
            // Blank lines between sections are allowed and ignored.
            if (line.Length == 0) continue;
            if (!line.StartsWith("#TABLE ", StringComparison.Ordinal))
                throw new BusinessSnapshotException("The snapshot is damaged (unexpected data).");
            // The limit of three keeps the column list whole, so "#TABLE bookings Id,BusinessId"
            // splits into "#TABLE", "bookings" and "Id,BusinessId".
            var header = line.Split(' ', 3);
            if (header.Length != 3)
                throw new BusinessSnapshotException("The snapshot is damaged (unexpected data).");

            // A skipped section is still read through its terminator, so the next ReadLine lands
            // on the following header.
            if (skip is not null && skip.Contains(header[1]))
            {
                do line = await reader.ReadLineAsync(ct);
                while (line is not null && line != "\\.");
                if (line is null)
                    throw new BusinessSnapshotException("The snapshot is incomplete.");
                continue;
            }

            // A table name outside the allowed set is reported as too new rather than as damage.
            if (!allowed.TryGetValue(header[1], out var table))
                throw new BusinessSnapshotTooNewException([header[1]]);
            var columns = header[2].Split(',').ToList();
            var known = await ColumnsAsync(conn, tx, table.Name, ct);
            // Only snapshot columns missing from the live table fail here. Live columns absent
            // from the snapshot are filled by the defaults copied into the temp table.
            var unknown = columns.Except(known).ToList();
            if (unknown.Count > 0)
                throw new BusinessSnapshotTooNewException(unknown.Select(c => table.Name + "." + c).ToList());

            var temp = $"snap_{staged.Count}";
            // LIKE with INCLUDING DEFAULTS gives the temp table the live table's columns and
            // defaults.
            await ExecAsync(conn, tx, $"CREATE TEMP TABLE {temp} (LIKE public.{Q(table.Name)} INCLUDING DEFAULTS) ON COMMIT DROP", ct);
            await using (var writer = await conn.BeginTextImportAsync(
                $"COPY {temp} ({string.Join(',', columns.Select(Q))}) FROM STDIN (FORMAT text)", ct))
            {
                // Data lines pass through verbatim, and the "\." terminator itself is not written
                // to COPY.
                while ((line = await reader.ReadLineAsync(ct)) is not null && line != "\\.")
                    await writer.WriteLineAsync(line);
            }
            // A null line means the stream ended before the terminator.
            if (line is null)
                throw new BusinessSnapshotException("The snapshot is incomplete.");
            staged.Add((table, temp, columns));
        }
        return staged;
    }

    /// <summary>
    /// Every staged row must carry the expected id, in Id for the business table and BusinessId
    /// elsewhere. IS DISTINCT FROM also counts a NULL key as foreign.
    /// </summary>
    private static async Task CheckStagedBelongsAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        List<(TenantTable Table, string Temp, List<string> Columns)> staged, Guid expectedBusinessId, CancellationToken ct)
    {
        foreach (var (table, temp, _) in staged)
        {
            var key = table.IsBusiness ? "Id" : "BusinessId";
            if (await ScalarLongAsync(conn, tx,
                    $"SELECT count(*) FROM {temp} WHERE {Q(key)} IS DISTINCT FROM '{expectedBusinessId}'", ct) > 0L)
                throw new BusinessSnapshotException("The snapshot contains rows of another business.");
        }
        // Checked after the loop, so a snapshot with several sections but no business row still
        // fails.
        if (!staged.Any(s => s.Table.IsBusiness))
            throw new BusinessSnapshotException("The snapshot has no business record.");
    }

    /// <summary>
    /// Looks for the "ustar" magic at offset 257 of the first header block, which needs at least
    /// 262 bytes. Non-seekable or shorter streams count as not tar.
    /// </summary>
    private static async Task<bool> IsTarArchiveAsync(Stream input, CancellationToken ct)
    {
        if (!input.CanSeek || input.Length < 262) return false;
        var block = new byte[262];
        var read = await input.ReadAtLeastAsync(block, block.Length, false, ct);
        // Rewinds so the caller reads the stream from the start whichever way it is treated.
        input.Position = 0;
        return read >= 262 && Encoding.ASCII.GetString(block, 257, 5) == "ustar";
    }

    /// <summary>
    /// Returns the new business id only after the commit. Any exception before CommitAsync,
    /// including one from insideClone, disposes the transaction uncommitted and leaves nothing
    /// behind.
    /// </summary>
    public async Task<Guid> CloneAsync(Guid templateId, Guid ownerUserId, string name, int shiftDays,
        Func<NpgsqlConnection, NpgsqlTransaction, Guid, Task>? insideClone = null, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        // RepeatableRead makes every read of the template see one consistent snapshot across the
        // many statements.
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);

        var template = await ReadBusinessAsync(conn, tx, templateId, ct)
            ?? throw new BusinessSnapshotException("The demo template is missing.");
        var newId = Guid.CreateVersion7();
        var tables = TenantTables().Where(t => !NotCloned.Contains(t.Name)).ToList();
        var types = await ColumnTypesAsync(conn, tx, tables.Select(t => t.Name).ToList(), ct);

        // 1. The map from every template id to its counterpart in the copy.
        var sb = new StringBuilder("CREATE TEMP TABLE clone_ids (old uuid PRIMARY KEY, new uuid NOT NULL) ON COMMIT DROP;");
        // The template's own id maps to newId, and every other copied id later gets a random
        // counterpart.
        sb.Append($"INSERT INTO clone_ids VALUES ('{templateId}', '{newId}');");
        var staged = new List<(TenantTable Table, string Temp, List<string> Columns)>();
        foreach (var table in tables)
        {
            // Tables with no columns found in the public schema are not cloned at all.
            if (!types.TryGetValue(table.Name, out var columns)) continue;
            var temp = $"clone_{staged.Count}";
            var scope = table.IsBusiness ? "Id" : "BusinessId";
            // Each temp table holds the template's rows, selected by Id for the business table and
            // by BusinessId for the others.
            sb.Append($"CREATE TEMP TABLE {temp} ON COMMIT DROP AS SELECT * FROM public.{Q(table.Name)} WHERE {Q(scope)} = '{templateId}';");
            // Every copied row with an id of its own gets a fresh counterpart.
            if (!table.IsBusiness && columns.Any(c => c.ColumnName == "Id"))
                sb.Append($"INSERT INTO clone_ids SELECT \"Id\", gen_random_uuid() FROM {temp} ON CONFLICT DO NOTHING;");
            staged.Add((table, temp, columns.Select(c => c.ColumnName).ToList()));
        }
        // The whole batch runs before step 2, so clone_ids is complete when references are
        // translated. ON CONFLICT keeps the first counterpart when one id appears in two tables.
        await ExecAsync(conn, tx, sb.ToString(), ct);

        // 2. Every reference translated to its counterpart where the target was copied.
        sb = new StringBuilder();
        foreach (var (table, temp, columns) in staged)
        {
            var colTypes = types[table.Name];
            // Every uuid column whose name ends in "Id" is translated. A value with no mapping keeps
            // its old value through COALESCE.
            var sets = colTypes.Where(c => c.TypeName == "uuid" && c.ColumnName.EndsWith("Id", StringComparison.Ordinal))
                .Select(c =>
                {
                    var q = Q(c.ColumnName);
                    var map = $"(SELECT m.new FROM clone_ids m WHERE m.old = {q})";
                    // A user reference to the template's own id is handed to the new owner.
                    return c.ColumnName.EndsWith("UserId", StringComparison.Ordinal)
                        ? $"{q} = CASE WHEN {q} = '{template.Owner}' THEN '{ownerUserId}'::uuid ELSE COALESCE({map}, {q}) END"
                        : $"{q} = COALESCE({map}, {q})";
                })
                .ToList();
            // With shiftDays 7, a date 2 becomes 9 and a timestamp moves forward by interval '7
            // days'. A negative value moves them back.
            if (shiftDays != 0)
            {
                foreach (var c in colTypes.Where(c => c.TypeName == "date"))
                    sets.Add($"{Q(c.ColumnName)} = {Q(c.ColumnName)} + {shiftDays}");
                foreach (var c in colTypes.Where(c => c.TypeName is "timestamptz" or "timestamp"))
                    sets.Add($"{Q(c.ColumnName)} = {Q(c.ColumnName)} + interval '{shiftDays} days'");
            }
            // Skipped when empty, since an UPDATE with no SET items is invalid SQL.
            if (sets.Count > 0)
                sb.Append($"UPDATE {temp} SET {string.Join(',', sets)};");

            // A reference that points outside the copy is cleared; one that cannot be cleared stops the copy.
            foreach (var fk in ForeignKeys().Where(f => f.From == table.Name && TenantTableNames().Contains(f.To) && staged.All(s => s.Table.Name != f.To)))
            {
                // Only foreign keys into tenant tables that were not staged are handled here, and
                // only their first column is cleared.
                if (!fk.Nullable)
                    throw new BusinessSnapshotException(
                        $"{table.Name} needs {fk.To}, which a demo copy does not carry.");
                sb.Append($"UPDATE {temp} SET {Q(fk.Columns[0])} = NULL;");
            }
        }
        // Name, owner and slug — slug with a fresh suffix so two copies of one template never collide.
        var root = staged.First(s => s.Table.IsBusiness).Temp;
        // The slug keeps at most 40 characters plus "-" and six hex digits, so "sunny-cafe"
        // becomes something like "sunny-cafe-3f9a1c".
        sb.Append($"UPDATE {root} SET \"Name\" = @name, \"OwnerUserId\" = '{ownerUserId}',\r\n"
            + "    \"PublicSlug\" = CASE WHEN \"PublicSlug\" IS NULL THEN NULL\r\n"
            + "                        ELSE left(\"PublicSlug\", 40) || '-' || substr(md5(random()::text), 1, 6) END;");
        // A copy's staff are the owner's alone until the owner adds more.
        var staff = staged.FirstOrDefault(s => s.Table.Name == "staff_members").Temp;
        // FirstOrDefault on a tuple list yields a tuple whose Temp is null when the table was not
        // staged, hence the null check.
        if (staff is not null) sb.Append($"DELETE FROM {staff} WHERE \"AegisUserId\" <> '{ownerUserId}';");
        // A demo.* setting names a catalogue this copy does not have.
        var settings = staged.FirstOrDefault(s => s.Table.Name == "property_settings").Temp;
        if (settings is not null)
            sb.Append($"DELETE FROM {settings} WHERE \"Key\" LIKE 'demo.%';");
        // The batch runs as one command, because only the name is passed as a parameter and every
        // other value is written into the SQL text.
        await using (var cmd = new NpgsqlCommand(sb.ToString(), conn, tx))
        {
            cmd.Parameters.AddWithValue("name", name);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // Runs after every rewrite and before any row reaches the public tables.
        await DetachMissingSharedReferencesAsync(staged, conn, tx, ct);
        await InsertInDependencyOrderAsync(conn, tx, staged, ct);
        if (insideClone is not null)
            // Before the commit: a copy that cannot be prepared is no copy at all, and commits nothing.
            await insideClone(conn, tx, newId);

        await tx.CommitAsync(ct);
        // Runs only after the commit succeeds, so a failed clone leaves the cache alone.
        await ForgetCachedStateAsync(newId, ownerUserId);
        return newId;
    }

    /// <summary>
    /// Maps each table to its columns in definition order. attnum above zero drops system columns,
    /// and attisdropped and attgenerated exclude dropped and generated columns, which cannot be
    /// inserted. Tables not found in public are simply absent from the map.
    /// </summary>
    private static async Task<Dictionary<string, List<(string ColumnName, string TypeName)>>> ColumnTypesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, IReadOnlyList<string> tables, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(
            "SELECT c.relname, a.attname, t.typname FROM pg_attribute a\r\n"
            + "JOIN pg_class c ON c.oid = a.attrelid JOIN pg_namespace n ON n.oid = c.relnamespace\r\n"
            + "JOIN pg_type t ON t.oid = a.atttypid\r\n"
            + "WHERE n.nspname = 'public' AND c.relname = ANY(@t) AND a.attnum > 0 AND NOT a.attisdropped\r\n"
            + "  AND a.attgenerated = ''\r\n"
            + "ORDER BY c.relname, a.attnum", conn, tx);
        cmd.Parameters.AddWithValue("t", tables.ToArray());
        var map = new Dictionary<string, List<(string ColumnName, string TypeName)>>(StringComparer.Ordinal);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var table = r.GetString(0);
            if (!map.TryGetValue(table, out var list))
                map[table] = list = new List<(string ColumnName, string TypeName)>();
            list.Add((r.GetString(1), r.GetString(2)));
        }
        return map;
    }

    /// <summary>
    /// Self-references are left out of the edges. DependencyOrder returns the insert order plus the
    /// (table, column) pairs that must wait because of a cycle.
    /// </summary>
    private async Task InsertInDependencyOrderAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        List<(TenantTable Table, string Temp, List<string> Columns)> staged, CancellationToken ct)
    {
        var byName = staged.ToDictionary(s => s.Table.Name, StringComparer.Ordinal);
        var edges = ForeignKeys()
            .Where(fk => byName.ContainsKey(fk.From) && byName.ContainsKey(fk.To) && fk.From != fk.To)
            .ToList();
        var (order, deferred) = DependencyOrder(new HashSet<string>(byName.Keys, StringComparer.Ordinal), edges);

        foreach (var name in order)
        {
            var (table, temp, columns) = byName[name];
            // A deferred column is inserted as NULL. For columns Id, ParentId and Name with
            // ParentId deferred, the select list becomes Id, NULL, Name.
            var values = string.Join(',', columns.Select(c => deferred.Contains((name, c)) ? "NULL" : Q(c)));
            await ExecAsync(conn, tx,
                $"INSERT INTO public.{Q(table.Name)} ({string.Join(',', columns.Select(Q))}) SELECT {values} FROM {temp}", ct);
        }

        // Columns held back to break a cycle are filled in once every row exists.
        foreach (var group in deferred.GroupBy(d => d.Item1))
        {
            // The second pass joins on "Id", so every table with a deferred column needs an Id
            // that matches its temp copy.
            var source = byName[group.Key].Temp;
            var sets = string.Join(',', group.Select(d => Q(d.Item2) + " = s." + Q(d.Item2)));
            await ExecAsync(conn, tx,
                $"UPDATE public.{Q(group.Key)} t SET {sets} FROM {source} s WHERE t.\"Id\" = s.\"Id\"", ct);
        }
    }

    /// <summary>
    /// Uses every tenant table, not just the cloned ones, so rows excluded from clones are removed
    /// too.
    /// </summary>
    private async Task DeleteBusinessRowsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid businessId,
        CancellationToken ct)
    {
        var names = TenantTables().Select(t => t.Name).ToHashSet(StringComparer.Ordinal);
        var edges = ForeignKeys()
            .Where(fk => names.Contains(fk.From) && names.Contains(fk.To) && fk.From != fk.To)
            .ToList();
        var (order, deferred) = DependencyOrder(names, edges);

        // Cyclic references are cleared first so the rows can go in reverse dependency order.
        foreach (var group in deferred.GroupBy(d => d.Item1))
        {
            // Nulling the cyclic columns first means no remaining row points at one about to be
            // deleted.
            var sets = string.Join(',', group.Select(d => Q(d.Item2) + " = NULL"));
            await ExecAsync(conn, tx,
                $"UPDATE public.{Q(group.Key)} SET {sets} WHERE {LanBusinessKey(group.Key)} = '{businessId}'", ct);
        }
        // Reversing the insert order deletes referencing rows before the rows they reference.
        foreach (var table in Enumerable.Reverse(order))
            await ExecAsync(conn, tx,
                $"DELETE FROM public.{Q(table)} WHERE {LanBusinessKey(table)} = '{businessId}'", ct);
    }

    /// <summary>
    /// Applies the same key rule as the clone: the BusinessTable table is matched on Id, and every
    /// other table on BusinessId.
    /// </summary>
    private static string LanBusinessKey(string table) =>
        table == BusinessTable ? "\"Id\"" : "\"BusinessId\"";
}
