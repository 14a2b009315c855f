/*
 * Merges a snapshot archive for one existing business into the live database inside a single
 * read-committed transaction. The archive's rows are staged into per-table scratch tables. They
 * are rewritten through a user map and an optional media prefix swap, then checked against the
 * business. Staged tables are then walked in foreign-key dependency order: rows are marked against
 * existing ones, collisions are resolved, rows still in merge_state 0 are inserted, and any that
 * could not be inserted abort the merge. The temp tables created mid-method are shared state for
 * the helper calls. The finished report is returned after a rollback for a dry run, or after
 * commit and cache invalidation otherwise.
 */
using System.Data;
using System.Text;
using Npgsql;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Takes a business apart into an archive, and merges one into this installation.</summary>
public sealed partial class BusinessSnapshotService
{
    /// <summary>
    /// The before hook runs right after the transaction opens, so its work is committed or undone
    /// together with the merge; beforeCommit runs only when DryRun is off, after the report is
    /// built and still inside the transaction.
    /// </summary>
    public async Task<SnapshotMergeReport> MergeAsync(
        Stream input,
        Guid expectedBusinessId,
        Guid targetOwnerUserId,
        SnapshotMergeOptions options,
        Func<NpgsqlConnection, NpgsqlTransaction, Task>? before = null,
        Func<NpgsqlConnection, NpgsqlTransaction, SnapshotMergeReport, Task>? beforeCommit = null,
        CancellationToken ct = default)
    {
        // options.MaxUnpackedBytes overrides the service-wide cap when it is set.
        await using var reader = await SnapshotReader.OpenAsync(input, ct, options.MaxUnpackedBytes ?? MaxUnpackedBytes);

        // The header supplies OwnerUserId, which is always remapped to targetOwnerUserId below.
        var header = await reader.ReadHeaderAsync(expectedBusinessId, ct);
        var mapped = TenantTables().ToDictionary(t => t.Name, StringComparer.Ordinal);
        // Every later check and match uses the caller's expected id, not a value read from the
        // archive.
        var sourceBusinessId = expectedBusinessId;

        await using var connection = await _dataSource.OpenConnectionAsync(ct);
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);

        if (before is not null) await before(connection, transaction);

        // The business must already exist here; the merge throws rather than create it.
        _ = await ReadBusinessAsync(connection, transaction, sourceBusinessId, ct)
            ?? throw new BusinessSnapshotException(
                "This shop is not here yet, so there is nothing to merge with.");

        // A mirror stages its rows with foreign key triggers switched off until this transaction ends.
        if (options.Mirror)
            await ExecAsync(connection, transaction, "SET LOCAL session_replication_role = replica", ct);

        // Each staged entry is a triple of table description, staging table name and staged column
        // list, and every later step works from these triples.
        var tables = await StageTablesAsync(reader.Reader, connection, transaction, mapped, NotMerged, ct);
        await CheckStagedBelongsAsync(connection, transaction, tables, sourceBusinessId, ct);
        // ON COMMIT DROP removes these tables when the transaction ends, and a rollback discards
        // them too, since they were created inside it; merge_inserted's key on (tbl, id) is what
        // the per-table counts read.
        await ExecAsync(connection, transaction, """
            CREATE TEMP TABLE merge_ids (old uuid PRIMARY KEY, new uuid NOT NULL) ON COMMIT DROP;
            CREATE TEMP TABLE merge_local_ids (tbl text NOT NULL, old uuid NOT NULL, new uuid NOT NULL) ON COMMIT DROP;
            CREATE TEMP TABLE merge_inserted (tbl text NOT NULL, id uuid NOT NULL, PRIMARY KEY (tbl, id)) ON COMMIT DROP;
            CREATE TEMP TABLE merge_conflicts (tbl text NOT NULL, id uuid NOT NULL, kind text NOT NULL, detail text) ON COMMIT DROP;
            CREATE TEMP TABLE merge_users (source uuid PRIMARY KEY, target uuid NOT NULL) ON COMMIT DROP;
            CREATE TEMP TABLE merge_renumbered (tbl text NOT NULL, id uuid NOT NULL, old text NOT NULL, new text NOT NULL, here boolean NOT NULL DEFAULT false) ON COMMIT DROP;
            CREATE TEMP TABLE merge_quarantine (id uuid PRIMARY KEY) ON COMMIT DROP;
            CREATE TEMP TABLE merge_edit_seed (tbl text NOT NULL, id uuid PRIMARY KEY) ON COMMIT DROP;
            """, ct);

        // The archive's owner always lands under whoever imports it; any other users follow the supplied map.
        var userMap = new Dictionary<Guid, Guid>(options.UserMap ?? new Dictionary<Guid, Guid>())
        {
            [header.OwnerUserId] = targetOwnerUserId,
        };

        // Tables missing from this result get no media swap and an empty live-column set in the
        // insert loop.
        var columnTypes = await ColumnTypesAsync(connection, transaction, [.. mapped.Keys], ct);

        var sql = new StringBuilder();
        // The initializer's owner entry replaces any entry for the same source user in
        // options.UserMap, so a caller cannot map the owner elsewhere.
        foreach (var (k, v) in userMap)
            sql.Append($"INSERT INTO merge_users VALUES ('{k}', '{v}') "
                     + "ON CONFLICT (source) DO UPDATE SET target = excluded.target;");

        // The name test is ordinal and case-sensitive, and staged users absent from merge_users
        // keep their original id.
        foreach (var (t, sourceTable, columns) in tables)
        {
            // User columns are rewritten through the user map.
            foreach (var c in columns.Where(c => c.EndsWith("UserId", StringComparison.Ordinal)))
                sql.Append($"UPDATE {sourceTable} s SET {Q(c)} = m.target FROM merge_users m WHERE s.{Q(c)} = m.source;");

            // The business row's owner is forced to the importer regardless of what the user map
            // says.
            if (t.IsBusiness)
                sql.Append($"UPDATE {sourceTable} SET \"OwnerUserId\" = '{targetOwnerUserId}';");

            // Media keys are moved from the exporting installation's prefix to this one's.
            if (options.MediaFrom is { Length: > 0 } from && options.MediaTo is { } to
                && columnTypes.TryGetValue(t.Name, out var mediaCols))
                sql.Append(MediaSwapSql(sourceTable, columns, mediaCols, from, to));

            // merge_state defaults to 0, so every staged row starts as a candidate for the insert
            // below unless a later step changes its state.
            sql.Append($"ALTER TABLE {sourceTable} ADD COLUMN merge_target uuid, "
                     + "ADD COLUMN merge_state smallint NOT NULL DEFAULT 0, "
                     + "ADD COLUMN merge_win boolean NOT NULL DEFAULT false;");
        }
        // All rewrites run as one batch; the media parameters fall back to empty strings, but the
        // swap SQL is only appended when MediaFrom is non-empty and MediaTo is set.
        await ExecAsync(connection, transaction, sql.ToString(), ct, ("media_from", options.MediaFrom ?? ""), ("media_to", options.MediaTo ?? ""));
        // These checks run after the rewrite, so they see remapped users and swapped media keys.
        await CheckStagedMediaAsync(connection, transaction, tables, sourceBusinessId, ct);
        await CheckReferencesStayInShopAsync(connection, transaction, tables, columnTypes, sourceBusinessId, ct);
        await DetachMissingSharedReferencesAsync(tables, connection, transaction, ct);

        var byName = tables.ToDictionary(s => s.Item1.Name, StringComparer.Ordinal);
        var allForeignKeys = ForeignKeys().ToList();
        // Only keys between two staged tables drive the order, while the full list is still used
        // to find posted tables.
        var foreignKeys = allForeignKeys.Where(fk => byName.ContainsKey(fk.From) && byName.ContainsKey(fk.To)).ToList();
        // deferred holds (table, column) pairs that break a reference cycle; they are inserted as
        // NULL and filled in after every row exists.
        var (order, deferred) = DependencyOrder(new HashSet<string>(byName.Keys, StringComparer.Ordinal), foreignKeys);

        var posted = PostedTables(allForeignKeys);
        var postedNeverMatched = PostedNeverMatched(byName.Keys, posted).ToHashSet(StringComparer.Ordinal);
        // Once any pass renumbers rows, every later step repoints staged references before using a
        // table.
        var changedAnyway = false;

        var inserted = new List<SnapshotMergeTableCount>();
        var idColumns = UuidColumns(tables, columnTypes);

        // The matching column is "Id" for the business table and "BusinessId" for every other
        // table.
        foreach (var name in order)
        {
            var (t, stagedName, columns) = byName[name];
            if (!columns.Contains("Id"))
                throw new BusinessSnapshotException($"The snapshot's {name} rows carry no key.");
            await MarkExistingAsync(connection, transaction, name, stagedName, t.IsBusiness ? "Id" : "BusinessId",
                sourceBusinessId, ct);
        }

        await RefuseUnsupportedModulesAsync(connection, transaction, byName, columnTypes, sourceBusinessId, ct);
        await ReleaseRetaggedVouchersAsync(connection, transaction, byName, sourceBusinessId, ct);

        // Mirror mode skips these passes and resolves collisions once per table inside the insert
        // loop instead.
        if (!options.Mirror)
        {
            // Resolving a collision renumbers rows, which can uncover further collisions; a bounded number of passes.
            for (var pass = 0; pass < 6; pass++)
            {
                var changed = false;
                foreach (var name in order)
                {
                    var (t, stagedName, columns) = byName[name];
                    var targetTable = t.IsBusiness ? "Id" : "BusinessId";
                    // After an earlier renumbering, a table's references are refreshed before its
                    // rows are marked again.
                    if (changedAnyway)
                        await RepointStagedAsync(connection, transaction, stagedName, idColumns[name], ct);
                    await MarkExistingAsync(connection, transaction, name, stagedName, targetTable, sourceBusinessId, ct);
                    if (await ResolveCollisionsAsync(connection, transaction, name, stagedName, columns, targetTable,
                            sourceBusinessId, options, postedNeverMatched.Contains(name), ct))
                    {
                        changed = true;
                        changedAnyway = true;
                        // Repointing straight after a change lets tables later in the order see
                        // the new ids in the same pass.
                        await RepointStagedAsync(connection, transaction, stagedName, idColumns[name], ct);
                    }
                }

                // A pass with no change ends the loop early, so at most six passes run.
                if (!changed) break;
            }

            await FollowRenumberedAsync(connection, transaction, byName, columnTypes, ct);
        }

        // These steps run after all renumbering, so they work on final ids.
        await SeedPostedCollisionsAsync(connection, transaction, byName, posted, sourceBusinessId, ct);
        await QuarantineAsync(connection, transaction, byName, idColumns, posted, sourceBusinessId, ct);
        await SkipDoubleCancellationAsync(connection, transaction, byName, idColumns, posted, sourceBusinessId, ct);
        await ReportSerialSoldTwiceAsync(connection, transaction, byName, sourceBusinessId, ct);

        // Duplicate detection is skipped entirely for a mirror.
        var duplicates = options.Mirror
            ? new List<SnapshotDuplicate>()
            : await FindDuplicatesAsync(connection, transaction, byName, sourceBusinessId, ct);

        // Dependency order means referenced rows are inserted before rows that point at them.
        foreach (var name in order)
        {
            var (t, stagedName, columns) = byName[name];
            var targetTable = t.IsBusiness ? "Id" : "BusinessId";
            var liveColumns = columnTypes.TryGetValue(name, out var live)
                ? live.Select(c => c.Item1).ToHashSet(StringComparer.Ordinal)
                : new HashSet<string>();

            if (changedAnyway && !options.Mirror)
                await RepointStagedAsync(connection, transaction, stagedName, idColumns[name], ct);

            // Each table's resolve step is told whether the table is posted.
            var (kept, won, equal) = await ResolveExistingAsync(connection, transaction, name, stagedName, columns,
                liveColumns, targetTable, sourceBusinessId, posted.Contains(name), options, ct);

            if (options.Mirror)
                changedAnyway |= await ResolveCollisionsAsync(connection, transaction, name, stagedName, columns,
                    targetTable, sourceBusinessId, options, postedNeverMatched.Contains(name), ct);

            var insertedColumns = columns.ToList();
            // Deferred columns are inserted as NULL to break the cycle.
            var insertedValues = columns.Select(c => deferred.Contains((name, c)) ? "NULL" : Q(c)).ToList();
            // A live table that tracks its last change gets it stamped when the archive does not carry it.
            if (liveColumns.Contains("UpdatedAtUtc") && !insertedColumns.Contains("UpdatedAtUtc"))
            {
                insertedColumns.Add("UpdatedAtUtc");
                // clock_timestamp() gives the time at evaluation, not at transaction start.
                insertedValues.Add("clock_timestamp()");
            }
            // ON CONFLICT DO NOTHING silently skips a row that hits any unique constraint, and
            // RETURNING yields only rows actually written, which are recorded in merge_inserted.
            await ExecAsync(connection, transaction, $"""
                WITH ins AS (
                    INSERT INTO public.{Q(name)} ({string.Join(',', insertedColumns.Select(Q))})
                    SELECT {string.Join(',', insertedValues)} FROM {stagedName} WHERE merge_state = 0
                    ON CONFLICT DO NOTHING RETURNING "Id")
                INSERT INTO merge_inserted (tbl, id) SELECT {Lit(name)}, "Id" FROM ins
                """, ct);
            // A state-0 row that is missing from merge_inserted was skipped by a conflict, so it
            // is recorded as unmatched.
            await ExecAsync(connection, transaction, $"""
                INSERT INTO merge_conflicts (tbl, id, kind, detail)
                SELECT {Lit(name)}, s."Id", 'unmatched', NULL FROM {stagedName} s
                WHERE s.merge_state = 0 AND NOT EXISTS (SELECT 1 FROM merge_inserted i WHERE i.tbl = {Lit(name)} AND i.id = s."Id")
                """, ct);
            // The conflict figure leaves out the 'cancel_applied' kind.
            inserted.Add(new(name,
                (int)await ScalarLongAsync(connection, transaction, $"SELECT count(*) FROM merge_inserted WHERE tbl = {Lit(name)}", ct),
                kept, won, equal, (int)await ScalarLongAsync(connection, transaction,
                    $"SELECT count(*) FROM merge_conflicts WHERE tbl = {Lit(name)} AND kind <> 'cancel_applied'", ct)));
        }

        if (options.Mirror)
            await FollowRenumberedHereAsync(connection, transaction, sourceBusinessId, ct);

        // Unmatched rows are checked only after every table is processed, so the exception lists
        // all of them; the transaction is never committed.
        if (await ScalarLongAsync(connection, transaction,
                "SELECT count(*) FROM merge_conflicts WHERE kind = 'unmatched'", ct) > 0)
        {
            var unmatched = await ConflictsAsync(connection, transaction, "WHERE kind = 'unmatched'", ct);
            throw new SnapshotMergeRefusedException(
                $"{unmatched.Count} record(s) could not be matched with this shop's own (first in {unmatched[0].Table}). Nothing was merged.",
                unmatched);
        }

        // Columns held back on insert because of a reference cycle are filled in once every row is in place.
        foreach (var group in deferred.GroupBy(d => d.Item1))
        {
            // Only rows this merge inserted get their deferred columns set, so existing rows keep
            // their values.
            var stagedTableName = byName[group.Key].Item2;
            var setClause = string.Join(',', group.Select(d => $"{Q(d.Item2)} = s.{Q(d.Item2)}"));
            await ExecAsync(connection, transaction, $"""
                UPDATE public.{Q(group.Key)} t SET {setClause} FROM {stagedTableName} s
                WHERE t."Id" = s."Id" AND s."Id" IN (SELECT id FROM merge_inserted WHERE tbl = {Lit(group.Key)})
                """, ct);
        }

        if (options.Mirror)
            await RepointLocalAsync(connection, transaction, sourceBusinessId, ct);

        // Running figures are recomputed after all rows and deferred references are in place.
        await RecomputeRunningFiguresAsync(connection, transaction, sourceBusinessId, ct);
        await ReportLimitsPassedAsync(connection, transaction, sourceBusinessId, ct);
        await DescribeConflictsAsync(connection, transaction, byName, sourceBusinessId, ct);
        // An empty filter returns every conflict.
        var conflicts = await ConflictsAsync(connection, transaction, "", ct);
        var totalConflicts = (int)await ScalarLongAsync(connection, transaction, "SELECT count(*) FROM merge_conflicts", ct);
        var was = inserted;
        // A table whose inserted, updated, kept and conflict counts are all zero is left out of
        // the report.
        var report = new SnapshotMergeReport(
            [.. was.Where(c => c.Inserted + c.Updated + c.Kept + c.Conflicts > 0)],
            conflicts, totalConflicts, duplicates);
        // A dry run does all the work and then rolls back, skipping beforeCommit and cache
        // invalidation.
        if (options.DryRun)
        {
            await transaction.RollbackAsync(ct);
            return report;
        }

        if (beforeCommit is not null) await beforeCommit(connection, transaction, report);
        // Cached state is cleared only after the commit succeeds, so later reads load the merged
        // rows.
        await transaction.CommitAsync(ct);

        // The merged rows invalidate anything this process had already read for the affected business and user.
        await ForgetCachedStateAsync(sourceBusinessId, targetOwnerUserId);
        return report;
    }
}
