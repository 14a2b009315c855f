using System.Data.Common;
using System.Text;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class BusinessSnapshotService
{
    private async Task<(int Updated, int Unchanged, int Kept)> ResolveExistingAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, string name, string temp, List<string> columns,
        HashSet<string> all, string key, Guid biz, bool posted, SnapshotMergeOptions options, CancellationToken ct)
    {
        // A register turned more than once: each reading is floored and the higher wins.
        if (name == SettingsTable && columns.Contains("Key") && columns.Contains("Value"))
        {

    // Only seq: counters are merged here, by keeping the larger number. The 18-digit cap keeps
    // both sides inside bigint; a 19-digit value could overflow the cast. For example, a file
    // value of 120 against a cloud value of 95 stores 120. A cloud value of 150 against 95 leaves
    // the row alone.
    await ExecAsync(conn, tx,
                $@"UPDATE public.{Q(name)} t SET ""Value"" = greatest(t.""Value""::bigint, s.""Value""::bigint)::text, ""UpdatedAtUtc"" = clock_timestamp()
FROM {temp} s WHERE t.""Id"" = s.merge_target AND t.""BusinessId"" = '{biz}' AND s.merge_state IN (1, 2)
  AND s.""Key"" LIKE 'seq:%' AND s.""Value"" ~ '^[0-9]+$' AND t.""Value"" ~ '^[0-9]+$' AND length(s.""Value"") <= 18 AND length(t.""Value"") <= 18
  AND s.""Value""::bigint > t.""Value""::bigint;
UPDATE {temp} SET merge_state = 3 WHERE merge_state IN (1, 2) AND ""Key"" LIKE 'seq:%';", ct);
    }


        // Aggregate columns are never copied. Only those not listed as computed figures for this
        // table are reported, once per differing column, as figure_differs. The detail shows the
        // cloud value first and the file value second, with '-' for null.
        var computed = ComputedFigures().GetValueOrDefault(name) ?? new HashSet<string>();
        var derived = columns.Where(c => IsAggregate(c) && !computed.Contains(c)).ToList();
        foreach (var c in derived)

    await ExecAsync(conn, tx,
                $@"INSERT INTO merge_conflicts (tbl, id, kind, detail)
SELECT {Lit(name)}, s.""Id"", 'figure_differs', {Lit(c)} || ': this side ' || coalesce(t.{Q(c)}::text, '-') || ', other side ' || coalesce(s.{Q(c)}::text, '-')
FROM {temp} s JOIN public.{Q(name)} t ON t.""Id"" = s.merge_target AND t.{Q(key)} = '{biz}'
WHERE s.merge_state IN (1, 2) AND s.{Q(c)} IS DISTINCT FROM t.{Q(c)}", ct);

        // ReplicaEpoch is not shop data: it is the store's own stamp of which table
        // snapshot a row arrived under, so it is left out of the comparison.
        // Outside a mirror, the user fields never take the file's.
        var compare = columns.Where(c => c != "Id" && c != "BusinessId" && c != "UpdatedAtUtc"
                                         && c != "ReplicaEpoch"
                                         && !IsAggregate(c)
                                         && !(posted && c == "Status")
                                         && (options.Mirror || (!c.EndsWith("UserId", StringComparison.Ordinal)
                                                                && c != "CreatedAtUtc" && c != "PublicSlug")))
            .ToList();

        // This counts every staged row that matched an existing cloud row. Rows already set to
        // state 3 are left out.
        var total = await ScalarLongAsync(conn, tx, $"SELECT count(*) FROM {temp} WHERE merge_state IN (1, 2)", ct);
        var join = $"FROM public.{Q(name)} t WHERE t.\"Id\" = s.merge_target AND t.{Q(key)} = '{biz}' AND s.merge_state IN (1, 2)";
        // With nothing to compare, diff is the literal false, so only a cancellation can make a
        // row differ.
        var diff = compare.Count == 0 ? "false"
            : $"ROW({string.Join(',', compare.Select(c => "s." + Q(c)))}) IS DISTINCT FROM ROW({string.Join(',', compare.Select(c => "t." + Q(c)))})";
        // This is built only for posted tables that have a Status column. It catches a file row
        // that is cancelled where the cloud row is not.
        var cancels = posted && columns.Contains("Status") ? $@"(s.""Status"" = {(int)TransferStatus.Cancelled} AND t.""Status"" <> {(int)TransferStatus.Cancelled})" : "false";
        var differing = await ScalarLongAsync(conn, tx,
            $"SELECT count(*) FROM {temp} s, public.{Q(name)} t WHERE t.\"Id\" = s.merge_target AND t.{Q(key)} = '{biz}' AND s.merge_state IN (1, 2) AND ({diff} OR {cancels})", ct);
        // Nothing differs, so every matched row counts as unchanged and no update runs.
        if (differing == 0)
            return (0, (int)total, 0);

        // copy refers to the same list as compare, so the final update writes exactly the compared
        // columns.
        var copy = compare;
        var updated = 0;

        if (posted)
        {
            // A cancellation overrides both the Mirror option and the rule, and it is logged as
            // cancel_applied.
            if (cancels != "false")
            {
                // Cancel is terminal: a cancelled source wins over an uncancelled
                // target, and the row is recorded as such.
                await ExecAsync(conn, tx, $@"WITH w AS (UPDATE {temp} s SET merge_win = true {join} AND {cancels} RETURNING s.""Id"")
INSERT INTO merge_conflicts (tbl, id, kind, detail) SELECT {Lit(name)}, ""Id"", 'cancel_applied', NULL FROM w", ct);

                // Here the whole file row is written, including user fields, CreatedAtUtc and
                // aggregates. Only Id, BusinessId and UpdatedAtUtc are excluded.
                var rest = columns.Where(c => c != "Id" && c != "BusinessId" && c != "UpdatedAtUtc")
                    .Select(c => Q(c) + " = s." + Q(c)).ToList();
                if (all.Contains("UpdatedAtUtc"))
                    rest.Add(@"""UpdatedAtUtc"" = clock_timestamp()");
                updated += await ExecCountAsync(conn, tx,
                    $@"UPDATE public.{Q(name)} t SET {string.Join(',', rest)} FROM {temp} s
WHERE t.""Id"" = s.merge_target AND t.{Q(key)} = '{biz}' AND s.merge_win AND s.merge_state IN (1, 2)", ct);
                // Cancelled winners are set to state 3, so the general update further down does
                // not write them again.
                await ExecAsync(conn, tx, $@"UPDATE {temp} SET merge_state = 3 WHERE merge_win AND merge_state IN (1, 2)", ct);
            }
            if (options.Mirror)
            {
                // On a posted table, Mirror lets every remaining differing row win.
                await ExecAsync(conn, tx, $@"UPDATE {temp} s SET merge_win = true {join} AND {diff}", ct);
            }
            else
            {
                // Without Mirror, changed posted rows are never overwritten. Each one is listed as
                // changed_both_sides, and the method returns before the general update.
                await ExecAsync(conn, tx, $@"INSERT INTO merge_conflicts (tbl, id, kind, detail)
SELECT {Lit(name)}, s.""Id"", 'changed_both_sides', NULL FROM {temp} s, public.{Q(name)} t
WHERE t.""Id"" = s.merge_target AND t.{Q(key)} = '{biz}' AND s.merge_state IN (1, 2) AND {diff}", ct);
                // kept is every differing row that was not updated. For example, 5 differing and 2
                // cancellations applied gives kept = 3.
                return (updated, (int)(total - differing), (int)differing - updated);
            }
        }
        else if (options.Mirror)
        {
            await ExecAsync(conn, tx, $@"UPDATE {temp} s SET merge_win = true {join} AND {diff}", ct);
        }
        else
        {
            // The date it was last edited, else the date it was born.
            var lastTouched = all.Contains("UpdatedAtUtc")
                ? all.Contains("CreatedAtUtc")
                    ? ("coalesce(s.\"UpdatedAtUtc\", s.\"CreatedAtUtc\")", "coalesce(t.\"UpdatedAtUtc\", t.\"CreatedAtUtc\")")
                    : ("s.\"UpdatedAtUtc\"", "t.\"UpdatedAtUtc\"")
                : ((string, string)?)null;

            // When both last-touched times are equal, the file wins only if it comes from the main
            // side.
            var tie = options.SourceIsMain ? "true" : "false";
            // SourceWins and TargetWins ignore timestamps. Otherwise the newer edit wins. A cloud
            // row with no time loses to a file row that has one. A table with no UpdatedAtUtc
            // column falls back to the tie rule alone.
            var strictlyNewer = options.Rule switch
            {
                SnapshotMergeRule.SourceWins => "true",
                SnapshotMergeRule.TargetWins => "false",
                _ => lastTouched is (var src, var tgt)
                    ? $"({src} > {tgt} OR ({src} IS NOT DISTINCT FROM {tgt} AND {tie}) OR ({tgt} IS NULL AND {src} IS NOT NULL))"
                    : tie,
            };
            // Only rows that differ and pass the rule are marked as winners. The others stay in
            // the cloud's form and are counted as kept.
            await ExecAsync(conn, tx, $@"UPDATE {temp} s SET merge_win = true {join} AND {diff} AND {strictlyNewer}", ct);
        }

        // With no comparable columns, no row can have been marked for the general update.
        if (copy.Count > 0)
        {
            var set = copy.Select(c => Q(c) + " = s." + Q(c)).ToList();
            if (all.Contains("UpdatedAtUtc"))
                set.Add(@"""UpdatedAtUtc"" = clock_timestamp()");
            updated += await ExecCountAsync(conn, tx,
                $@"UPDATE public.{Q(name)} t SET {string.Join(',', set)} FROM {temp} s
WHERE t.""Id"" = s.merge_target AND t.{Q(key)} = '{biz}' AND s.merge_win AND s.merge_state IN (1, 2)", ct);
        }
        // Rows that differ but did not win are reported as kept. There is no conflict entry for
        // them on this path.
        return (updated, (int)(total - differing), (int)differing - updated);

    }


    private static async Task
        RepointStagedAsync(NpgsqlConnection conn, NpgsqlTransaction tx, string temp,
            List<string> uuidColumns, CancellationToken ct)
    {
        // References inside staged rows are rewritten through merge_ids before they are compared
        // or copied. Each column is updated in its own statement, all sent in one batch.
        if (uuidColumns.Count == 0) return;

        var sql = new StringBuilder();
        foreach (var column in uuidColumns)
            sql.Append(
                $@"UPDATE {temp} s SET {Q(column)} = m.new FROM merge_ids m WHERE s.{Q(column)} = m.old;");

        await ExecAsync(conn, tx, sql.ToString(), ct);
    }


    /// <summary>
    /// Sets <c>merge_target</c> and <c>merge_state</c> for every staged row, and
    /// refuses when a row's key exists in the cloud under a different shop.
    /// </summary>
    private static async Task
        MarkExistingAsync(NpgsqlConnection conn, NpgsqlTransaction tx, string name, string temp, string key,
            Guid biz, CancellationToken ct)
    {
        // State 1 means the key already exists under this shop, and merge_target is then the same
        // id. Rows still at 0 afterwards are new, unless the next check finds them.
        await ExecAsync(conn, tx,
                $@"UPDATE {temp} s SET merge_target = s.""Id"", merge_state = 1
WHERE s.merge_state = 0 AND EXISTS (SELECT 1 FROM public.{Q(name)} t WHERE t.""Id"" = s.""Id"" AND t.{Q(key)} = '{biz}')", ct);

        // A row whose key the cloud holds under another shop refuses the whole merge.
        if (await ScalarLongAsync(conn, tx,
                $@"SELECT count(*) FROM {temp} s WHERE s.merge_state = 0
  AND EXISTS (SELECT 1 FROM public.{Q(name)} t WHERE t.""Id"" = s.""Id"")", ct) > 0)
            throw new SnapshotMergeRefusedException(
                $"Some records of this shop ({name}) carry the key of another shop's records. Nothing was merged.", []);
    }


    /// <summary>A record's own file must not point at another shop's record.</summary>
    private async Task
        CheckReferencesStayInShopAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
            List<(TenantTable Table, string Temp, List<string> Columns)> staged,
            Dictionary<string, List<(string Column, string Type)>> types, Guid biz, CancellationToken ct)
    {
        // A record's declared key must not point at another shop's record: left in
        // place it would read another shop's business on that shop's own computer.
        var refs = UuidColumns(staged, types);
        // merge_refs is dropped at commit. Its primary key plus ON CONFLICT removes duplicate
        // references across tables.
        var set = new StringBuilder("CREATE TEMP TABLE merge_refs (id uuid PRIMARY KEY) ON COMMIT DROP;");
        foreach (var (table, temp, _) in staged)
            foreach (var column in refs[table.Name])
                set.Append(
                    $@"INSERT INTO merge_refs SELECT DISTINCT {Q(column)} FROM {temp} WHERE {Q(column)} IS NOT NULL ON CONFLICT DO NOTHING;");
        // Records of this shop travel in the same file, so a row may refer to
        // another row in the same file; this check's question is only whether
        // the reference reaches out of the file at all.
        foreach (var (_, temp, _) in staged)
            set.Append($@"DELETE FROM merge_refs r USING {temp} s WHERE r.id = s.""Id"";");
        await ExecAsync(conn, tx, set.ToString(), ct);
        if (await ScalarLongAsync(conn, tx, "SELECT count(*) FROM merge_refs", ct) == 0)
            return;

        // The business table's own key is its shop; every other table carries the shop's key.
        static string ShopKey(TenantTable t)
            => t.IsBusiness ? "Id" : "BusinessId";

        // A reference passes when its record belongs to this shop or to the platform tenant.
        // Anything else owned by another shop refuses the merge. Only the first offending table
        // name is reported.
        var probes = string.Join(" UNION ALL ", TenantTables()
            .Where(t => types.ContainsKey(t.Name))
            .Select(t =>
                $@"SELECT {Lit(t.Name)} FROM public.{Q(t.Name)} x JOIN merge_refs r ON r.id = x.""Id"" WHERE x.{Q(ShopKey(t))} <> '{biz}' AND x.{Q(ShopKey(t))} <> '{TenantIds.Platform}'"));

        await using var owner = new NpgsqlCommand(
            "SELECT * FROM (" + probes + ") q LIMIT 1", conn, tx);
        // Any result is a table name, so a string here means a foreign record was found.
        if (await owner.ExecuteScalarAsync(ct) is string foreignIn)
            throw new SnapshotMergeRefusedException(
                $"This file refers to a record of another shop ({foreignIn}). Nothing was changed.", []);
    }

    /// <summary>
    /// The shop's own photos travel in its file and are written back under its
    /// own address, so the file must not point anywhere else.
    /// </summary>
    private static async Task
        CheckStagedMediaAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
            List<(TenantTable Table, string Temp, List<string> Columns)> staged, Guid biz, CancellationToken ct)
    {
        var media = staged.FirstOrDefault(s => s.Table.Name == MediaTable);
        // When the file has no media table, FirstOrDefault returns a default tuple with null
        // members, and the check is skipped.
        if (media.Temp == null || media.Columns == null) return;
        var folder = biz.ToString("N");
        var keyShared = NotUnderFolder("m.\"StorageKey\"", folder);
        // Without a StorageKey column the condition is true, so any media row makes the file be
        // refused.
        var conn0 = new List<string> { media.Columns.Contains("StorageKey") ? keyShared : "true" };
        if (media.Columns.Contains("Url"))
            conn0.Add(UrlNotUnderFolder("m.\"Url\"", folder));
        // VariantsJson that is present but not an array is refused as well. An array is refused
        // when any element has a key or url outside this shop's folder, in either letter case.
        if (media.Columns.Contains("VariantsJson"))
            conn0.Add(
                $@"(m.""VariantsJson"" IS NOT NULL AND (jsonb_typeof(m.""VariantsJson""::jsonb) <> 'array' OR EXISTS (
    SELECT 1 FROM jsonb_array_elements(CASE WHEN jsonb_typeof(m.""VariantsJson""::jsonb) = 'array' THEN m.""VariantsJson""::jsonb ELSE '[]'::jsonb END) v
    WHERE (coalesce(v->>'key', v->>'Key') IS NOT NULL AND {NotUnderFolder(@"coalesce(v->>'key', v->>'Key')", folder)})
       OR {UrlNotUnderFolder(@"coalesce(v->>'url', v->>'Url')", folder)})))");
        var foreign = await ScalarLongAsync(conn, tx,
            $"SELECT count(*) FROM {media.Temp} m WHERE " + string.Join(" OR ", conn0), ct);
        if (foreign > 0)
            throw new BusinessSnapshotException(
                "This file has photo records that are not this shop's own files. Nothing was changed.");
    }

    /// <summary>
    /// Tables whose records cannot be merged record by record, because each one is
    /// meaningful only paired with its other half (a consignment with its
    /// consignee's address, a mobile-money agent with its own settings). Merging
    /// them is refused wherever the two sides differ: a staged row that is new, a
    /// shared row that differs, or a cloud row of this shop missing from the file.
    /// </summary>
    private async Task
        RefuseUnsupportedModulesAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
            Dictionary<string, (TenantTable Table, string Temp, List<string> Columns)> byName,
            Dictionary<string, List<(string Column, string Type)>> types, Guid biz, CancellationToken ct)
    {
        // Which records are held back is decided by the model's entity types, by
        // namespace and type name rather than by listing tables, so a consignment
        // table this build has never seen is still held back.
        var unmergeable = _db.Model.GetEntityTypes()
            .Where(e => e.GetTableName() != null
                && e.ClrType.Namespace is { } ns
                && (ns.EndsWith(".Consignment", StringComparison.Ordinal)
                    || ns.EndsWith(".Agent", StringComparison.Ordinal)
                    || e.ClrType.Name.StartsWith("LetterOfCredit", StringComparison.Ordinal)
                    || e.ClrType.Name.StartsWith("Payroll", StringComparison.Ordinal)))
            .Select(e => (Table: e.GetTableName()!,
                          What: e.ClrType.Namespace!.EndsWith(".Consignment", StringComparison.Ordinal) ? "consignment (arat)"
                              : e.ClrType.Namespace.EndsWith(".Agent", StringComparison.Ordinal) ? "mobile-money agent"
                              : e.ClrType.Name.StartsWith("LetterOfCredit", StringComparison.Ordinal) ? "letters of credit"
                              : "payroll"))
            .DistinctBy(m => m.Table)
            .ToList();
        foreach (var (name, what) in unmergeable)
        {
            // Tables that are not in the database are skipped.
            if (!types.TryGetValue(name, out var cols)) continue;
            var biza = Q("BusinessId");
            // The file does not carry this table: any cloud record of this shop means the two
            // sides differ.
            if (!byName.TryGetValue(name, out var staging))
            {
                // The file does not carry this table: any cloud record of this shop
                // means the two sides differ.
                var both = await ScalarLongAsync(conn, tx,
                    $@"SELECT count(*) FROM public.{Q(name)} WHERE {biza} = '{biz}'", ct);
                if (both > 0)
                    throw new SnapshotMergeRefusedException(
                        $"This shop uses {what}, and its records differ between this computer and the cloud. Merging those is not supported yet, so nothing was merged. Contact Cytanex support.", []);
                continue;
            }
            // User fields are left out of this comparison, as they are in the general one.
            // CreatedAtUtc is compared here.
            var mine = staging.Columns.Where(c => c != "Id" && c != "BusinessId"
                    && c != "UpdatedAtUtc" && c != "ReplicaEpoch" && !c.EndsWith("UserId", StringComparison.Ordinal)).ToList();
            var dif = mine.Count == 0 ? "false"
                : $"ROW({string.Join(',', mine.Select(c => "s." + Q(c)))}) IS DISTINCT FROM ROW({string.Join(',', mine.Select(c => "t." + Q(c)))})";

            // This sums three counts: new staged rows, matched rows that differ, and cloud rows of
            // this shop missing from the file. Any non-zero total refuses the merge.
            var held = await ScalarLongAsync(conn, tx,
                $@"SELECT (SELECT count(*) FROM {staging.Temp} WHERE merge_state = 0)
     + (SELECT count(*) FROM {staging.Temp} s JOIN public.{Q(name)} t ON t.""Id"" = s.""Id"" WHERE s.merge_state = 1 AND {dif})
     + (SELECT count(*) FROM public.{Q(name)} t WHERE t.{biza} = '{biz}' AND NOT EXISTS (SELECT 1 FROM {staging.Temp} s WHERE s.""Id"" = t.""Id""))", ct);
            if (held > 0)
                throw new SnapshotMergeRefusedException(
                    $"This shop uses {what}, and its records differ between this computer and the cloud. Merging those is not supported yet, so nothing was merged. Contact Cytanex support.", []);
        }
    }
    /// <summary>
    /// Repoints every reference in this shop's tables from a local id to the id it
    /// was merged onto, as listed in <c>merge_local_ids</c>.
    /// </summary>
    /// <remarks>
    /// Every uuid column is repointed except a table's own key and its shop key.
    /// </remarks>
    private async Task
        RepointLocalAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid biz, CancellationToken ct)
    {
        // With no local ids merged onto cloud ids, there is nothing to repoint.
        if (await ScalarLongAsync(conn, tx, "SELECT count(*) FROM merge_local_ids", ct) == 0)
            return;
        var tables = TenantTables();
        var types =
            await ColumnTypesAsync(conn, tx, tables.Select(t => t.Name).ToList(), ct);
        var sql = new System.Text.StringBuilder();
        foreach (var t in tables)
        {
            if (!types.TryGetValue(t.Name, out var cols)) continue;
            // The business table's own Id is its shop key, so it is never rewritten. Only this
            // shop's rows are updated.
            var shop = t.IsBusiness ? "Id" : "BusinessId";
            foreach (var c in
                     cols.Where(c => c.TypeName == "uuid" && c.ColumnName != "Id" && c.ColumnName != "BusinessId"))
                sql.Append(
                    $@"UPDATE public.{Q(t.Name)} c SET {Q(c.ColumnName)} = m.new FROM merge_local_ids m
WHERE c.{Q(c.ColumnName)} = m.old AND c.{Q(shop)} = '{biz}';");
        }
        // The batch is empty when no known table has a uuid column to rewrite.
        if (sql.Length > 0)
            await ExecAsync(conn, tx, sql.ToString(), ct);
    }

    private static async Task<List<SnapshotMergeConflict>>
        ConflictsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, string where, CancellationToken ct)
    {
        var list = new List<SnapshotMergeConflict>();
        await using var cmd = new NpgsqlCommand(
            $@"SELECT tbl, id, kind, detail FROM merge_conflicts {where} ORDER BY tbl, kind, id LIMIT {MaxReportedConflicts}", conn, tx);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(new SnapshotMergeConflict(r.GetString(0), r.GetGuid(1), r.GetString(2),
                r.IsDBNull(3) ? null : r.GetString(3)));
        return list;
    }

    /// <summary>
    /// Every unique index on a table that is built from plain columns, with its
    /// predicate and whether it treats nulls as equal. An expression index is left
    /// out, since a load reads columns, not expressions.
    /// </summary>
    private static async Task<
        List<(List<string> Columns, string? Predicate, bool NullsNotDistinct)>>
        UniqueIndexesAsync(NpgsqlConnection conn, NpgsqlTransaction tx, string table,
            CancellationToken ct)
    {
        var list = new List<(List<string>, string?, bool)>();

        await using var cmd = new NpgsqlCommand(@"SELECT array_agg(a.attname::text ORDER BY k.ord), pg_get_expr(i.indpred, i.indrelid), i.indnullsnotdistinct
FROM pg_index i
JOIN pg_class c ON c.oid = i.indrelid JOIN pg_namespace n ON n.oid = c.relnamespace
CROSS JOIN LATERAL unnest(i.indkey::int2[]) WITH ORDINALITY AS k(attnum, ord)
JOIN pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = k.attnum
WHERE n.nspname = 'public' AND c.relname = @t AND i.indisunique AND NOT i.indisprimary
  AND NOT (0 = ANY (i.indkey::int2[])) AND i.indexprs IS NULL
GROUP BY i.indexrelid, i.indpred, i.indrelid, i.indnullsnotdistinct", conn, tx);
        cmd.Parameters.AddWithValue("t", table);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add((((string[])r.GetValue(0)).ToList(),
                r.IsDBNull(1) ? null : r.GetString(1), r.GetBoolean(2)));
        return list;
    }
}
