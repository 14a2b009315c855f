/*
 * Counts one business's rows per table, and resolves clashes when a business snapshot staged in
 * temporary tables is merged into the live PostgreSQL tables. SummaryAsync reads every selected
 * table's count and latest change time in a single query. The merge helpers all run on a caller's
 * open connection and transaction, and share state through the merge_conflicts, merge_renumbered
 * and merge_ids tables and through each staged table's merge_state and merge_target columns.
 * ResolveCollisionsAsync and RecodeAsync renumber, clear, recode or match clashing staged rows and
 * record each change. FollowRenumberedAsync and FollowRenumberedHereAsync read those records to
 * rewrite journal memos and references, and table sets come from the EF Core model.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Summarises a business's tables and merges business snapshots into this database.
/// </summary>
public sealed partial class BusinessSnapshotService
{
    private const int MaxReportedConflicts = 500;
    private const string MediaTable = "media_assets";
    /// <summary>
    /// SQL that builds a regex from r.old: regex metacharacters are escaped, and the number must be
    /// bounded by the text's start or end or by a character that is not a letter, digit or hyphen.
    /// The two boundaries are groups 1 and 2, so the replacement '\1' || r.new || '\2' keeps them.
    /// For example, old "INV-5" matches in "see INV-5." but not in "INV-50" or "XINV-5".
    /// </summary>
    private const string OldNumberWord = "'(^|[^A-Za-z0-9-])' || regexp_replace(r.old, '([.*+?^${}()|\\[\\]\\\\])', '\\\\\\1', 'g') || '($|[^A-Za-z0-9-])'";
    public const int DuplicateWindowDays = 60;
    private const string NoRows = "(SELECT NULL::uuid AS \"Id\", NULL::text AS \"Name\" WHERE false)";
    public const string FormatName = "bisnesy-business-snapshot";
    public const long MaxUnpackedBytes = 2147483648L;
    private const string MembersTable = "business_members";
    public const string SettingsTable = "business_settings";
    public const string BusinessTable = "businesses";
    public const string TeamTable = "business_members";

    private readonly AppDbContext _db;
    private readonly NpgsqlDataSource _dataSource;
    private readonly ICacheService _cache;
    private readonly IBusinessService _businesses;

    private static bool IsAggregate(string column) => AggregateColumns.Contains(column);

    /// <summary>Row count and latest change time of each of the business's tables.</summary>
    public async Task<List<SnapshotTableSummary>> SummaryAsync(Guid businessId, CancellationToken ct, IReadOnlySet<string>? only = null)
    {
        // Tables in NotMerged are always left out; when only is given, it further narrows the list
        // to the names it contains.
        var tables = TenantTables()
            .Where(t => !NotMerged.Contains(t.Name) && (only is null || only.Contains(t.Name)))
            .ToList();
        // Returns before opening a connection when no table is left, so an empty filter costs no
        // database call.
        if (tables.Count == 0) return [];

        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        // Repeatable read makes the column lookup and the count query see one snapshot, so a
        // column seen by ColumnTypesAsync is still there for the aggregate.
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        var types = await ColumnTypesAsync(conn, tx, tables.Select(t => t.Name).ToList(), ct);
        var selects = new List<string>();
        foreach (var table in tables)
        {
            // A table the model knows but ColumnTypesAsync did not return is skipped and gets no
            // row in the result.
            if (!types.TryGetValue(table.Name, out var cols)) continue;
            var names = cols.Select(c => c.ColumnName).ToHashSet(StringComparer.Ordinal);
            // Picks the newest change time from whichever audit columns exist. With both, each
            // row's UpdatedAtUtc falls back to its CreatedAtUtc before the max, so a never-updated
            // row still counts; with neither, the time is NULL and becomes a null DateTimeOffset.
            var latest = (names.Contains("UpdatedAtUtc"), names.Contains("CreatedAtUtc")) switch
            {
                (true, true) => "max(coalesce(\"UpdatedAtUtc\", \"CreatedAtUtc\"))",
                (true, false) => "max(\"UpdatedAtUtc\")",
                (false, true) => "max(\"CreatedAtUtc\")",
                _ => "NULL::timestamptz",
            };
            // The business table is keyed by its own Id, every other tenant table by BusinessId.
            var owner = table.IsBusiness ? "Id" : "BusinessId";
            // The table name is emitted as a literal for the first column, so each result row
            // names its table.
            selects.Add($"SELECT {Lit(table.Name)}, count(*), {latest} FROM public.{Q(table.Name)} WHERE {Q(owner)} = '{businessId}'");
        }

        var list = new List<SnapshotTableSummary>();
        // All selects are joined with UNION ALL, so the whole summary is one round trip returning
        // one row per table.
        await using (var cmd = new NpgsqlCommand(string.Join(" UNION ALL ", selects), conn, tx))
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
                list.Add(new SnapshotTableSummary(r.GetString(0), r.GetInt64(1),
                    r.IsDBNull(2) ? default(DateTimeOffset?) : r.GetFieldValue<DateTimeOffset>(2)));
        }
        await tx.CommitAsync(ct);
        return list;
    }

    private string TableOf<TEntity>() =>
        _db.Model.FindEntityType(typeof(TEntity))!.GetTableName()!;

    /// <summary>Tables holding posted rows: every numbered document, stock movements and balances, journal entries
    /// and lines, payment allocations, and every table that hangs off a numbered one by a required key.</summary>
    private HashSet<string> PostedTables(List<ForeignKey> fks)
    {
        // Every mapped entity with a Number property counts as a numbered document.
        var numbered = _db.Model.GetEntityTypes()
            .Where(e => e.FindProperty("Number") is not null && e.GetTableName() is not null)
            .Select(e => e.GetTableName()!).ToHashSet(StringComparer.Ordinal);
        var posted = new HashSet<string>(numbered, StringComparer.Ordinal)
        {
            TableOf<BusinessPlatform.Domain.Inventory.StockMovement>(),
            TableOf<BusinessPlatform.Domain.Inventory.StockBalance>(),
            TableOf<BusinessPlatform.Domain.Accounting.JournalEntry>(),
            TableOf<BusinessPlatform.Domain.Accounting.JournalLine>(),
            TableOf<BusinessPlatform.Domain.Payments.PaymentAllocation>(),
        };
        // Adds tables that reference a numbered table through a non-nullable key, skipping
        // self-references. This goes one level deep only: a table hanging off one of these
        // children is added only if it is itself numbered or listed above.
        foreach (var f in fks.Where(f => !f.Nullable && numbered.Contains(f.To) && f.From != f.To))
            posted.Add(f.From);
        return posted;
    }

    /// <summary>The documents that carry money — the heads, the tables that hang off them by a required key, and the
    /// allocations, journal lines and stock movements.</summary>
    private HashSet<string> MoneyFamilyTables(List<ForeignKey> fks)
    {
        var heads = new HashSet<string>(StringComparer.Ordinal)
        {
            TableOf<BusinessPlatform.Domain.Sales.SalesInvoice>(), TableOf<BusinessPlatform.Domain.Purchases.Purchase>(),
            TableOf<BusinessPlatform.Domain.Sales.SalesReturn>(), TableOf<BusinessPlatform.Domain.Purchases.PurchaseReturn>(),
            TableOf<BusinessPlatform.Domain.Payments.Payment>(), TableOf<BusinessPlatform.Domain.Accounting.JournalEntry>(),
        };
        var money = new HashSet<string>(heads, StringComparer.Ordinal)
            { TableOf<BusinessPlatform.Domain.Payments.PaymentAllocation>(), TableOf<BusinessPlatform.Domain.Accounting.JournalLine>(),
              TableOf<BusinessPlatform.Domain.Inventory.StockMovement>() };
        // Same one-level rule as PostedTables, but anchored on the six money heads rather than on
        // every numbered table.
        foreach (var f in fks.Where(f => !f.Nullable && heads.Contains(f.To) && f.From != f.To))
            money.Add(f.From);
        return money;
    }

    /// <summary>The staged uuid columns of each table, other than Id, BusinessId and user references.</summary>
    private static Dictionary<string, List<string>> UuidColumns(
        List<(TenantTable Table, string Temp, List<string> Columns)> staged,
        Dictionary<string, List<(string Name, string Udt)>> types) =>
        staged.ToDictionary(
            x => x.Table.Name,
            x => types.TryGetValue(x.Table.Name, out var cols)
                ? cols.Where(c => c.Udt == "uuid" && c.Name is not "Id" and not "BusinessId"
                               && !c.Name.EndsWith("UserId", StringComparison.Ordinal)
                               && x.Columns.Contains(c.Name)).Select(c => c.Name).ToList()
                : [], StringComparer.Ordinal);

    /// <summary>Resolves staged rows that clash with the business's existing rows on a unique index: numbers are
    /// suffixed, shared phones cleared, clashing codes recoded, and the remaining clashes matched.</summary>
    private static async Task<bool> ResolveCollisionsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, string name, string temp,
        List<string> stagedColumns, string key, Guid biz, SnapshotMergeOptions options, bool neverMatch, CancellationToken ct)
    {
        // Set by NameMatches when any staged row is matched, in any index; the Number branch never
        // sets it.
        var matched = false;
        foreach (var (columns, nullsExpr, nullsNotDistinct) in await UniqueIndexesAsync(conn, tx, name, ct))
        {
            // When an expression is given, it is an extra condition on both the local and the
            // staged row; otherwise it is the constant true.
            var nullsDistinct = nullsExpr is null ? "true" : $"({nullsExpr})";
            // Under NULLS NOT DISTINCT, NULLs must compare equal, so IS NOT DISTINCT FROM is used;
            // with plain = a NULL column never clashes, as in the index.
            var joinMine = string.Join(" AND ", columns.Select(c =>
                nullsNotDistinct ? $"t.{Q(c)} IS NOT DISTINCT FROM s.{Q(c)}" : $"t.{Q(c)} = s.{Q(c)}"));
            // A clash is another row of the same business, with a different Id, that has equal
            // values in every index column.
            var hit = $"FROM public.{Q(name)} t WHERE t.{Q(key)} = '{biz}' AND t.\"Id\" <> s.\"Id\" AND {joinMine} AND {nullsDistinct}";
            // Only unresolved staged rows (merge_state 0) that clash with at least one local row
            // are acted on.
            var where = $"s.merge_state = 0 AND {nullsDistinct} AND EXISTS (SELECT 1 {hit})";
            if (columns.Contains("Number"))
            {
                // In mirror mode the local rows give way. Only local rows that are not themselves
                // in the staged set are renumbered, and they are logged with here = true for
                // FollowRenumberedHereAsync.
                if (options.Mirror)
                {
                    // The new number is the old one plus "-" and the first four hex characters of
                    // the md5 of the row's Id, upper-cased. For example, "INV-7" becomes something
                    // like "INV-7-3FA1", and the same Id always yields the same suffix.
                    await ExecAsync(conn, tx, $"""
                        WITH loc AS (
                            SELECT DISTINCT t."Id", t."Number" FROM public.{Q(name)} t JOIN {temp} s ON {joinMine} AND {nullsDistinct}
                            WHERE t.{Q(key)} = '{biz}' AND t."Id" <> s."Id" AND s.merge_state = 0
                              AND NOT EXISTS (SELECT 1 FROM {temp} x WHERE x."Id" = t."Id")),
                        c AS (UPDATE public.{Q(name)} t SET "Number" = loc."Number" || '-' || upper(substr(md5(t."Id"::text), 1, 4))
                              FROM loc WHERE t."Id" = loc."Id" RETURNING t."Id", loc."Number" AS old, t."Number" AS new),
                        r AS (INSERT INTO merge_renumbered (tbl, id, old, new, here) SELECT {Lit(name)}, "Id", old, new, true FROM c RETURNING id, new)
                        INSERT INTO merge_conflicts (tbl, id, kind, detail) SELECT {Lit(name)}, id, 'renumbered_here', new FROM r
                        """, ct);
                }
                else
                {
                    // Otherwise the staged rows are renumbered the same way and logged without
                    // here, which FollowRenumberedAsync picks up.
                    await ExecAsync(conn, tx, $"""
                        WITH o AS (SELECT s."Id", s."Number" FROM {temp} s WHERE {where}),
                        c AS (UPDATE {temp} s SET "Number" = o."Number" || '-' || upper(substr(md5(s."Id"::text), 1, 4))
                              FROM o WHERE s."Id" = o."Id" RETURNING s."Id", o."Number" AS old, s."Number" AS new),
                        r AS (INSERT INTO merge_renumbered (tbl, id, old, new) SELECT {Lit(name)}, "Id", old, new FROM c RETURNING id, new)
                        INSERT INTO merge_conflicts (tbl, id, kind, detail) SELECT {Lit(name)}, id, 'renumbered', new FROM r
                        """, ct);
                }
            }
            else if (columns.Contains("PhoneNormalized"))
            {
                // A shared phone only matches when the name is the same too, and where OpeningBalance is
                // staged only when it is zero.
                if (!neverMatch && stagedColumns.Contains("Name"))
                {
                    // A staged customer with a nonzero opening balance is never matched by phone
                    // and name, and so keeps its own row.
                    var opening = stagedColumns.Contains("OpeningBalance") ? " AND s.\"OpeningBalance\" = 0" : "";
                    await NameMatches(hit + " AND lower(btrim(t.\"Name\")) = lower(btrim(s.\"Name\"))",
                        $"s.merge_state = 0 AND {nullsDistinct}{opening} AND EXISTS (SELECT 1 {hit} AND lower(btrim(t.\"Name\")) = lower(btrim(s.\"Name\")))");
                }
                // Runs after matching, so matched rows (now merge_state 1) keep their phone, and
                // only the rows left unresolved have it cleared.
                await ExecAsync(conn, tx, $"""
                    WITH c AS (UPDATE {temp} s SET "PhoneNormalized" = NULL WHERE {where} RETURNING s."Id")
                    INSERT INTO merge_conflicts (tbl, id, kind, detail) SELECT {Lit(name)}, "Id", 'phone_shared', NULL FROM c
                    """, ct);
            }
            else
            {
                // With neverMatch, clashes on other indexes are neither recoded nor matched and
                // stay unresolved.
                if (!neverMatch)
                {
                    // A Code that clashes with a differently named row is recoded before matching.
                    if (columns.Contains("Code") && stagedColumns.Contains("Name"))
                    {
                        await RecodeAsync(conn, tx, name, temp, key, biz, hit, where, ct);
                    }
                    // After recoding, only clashes whose names agree, or clashes on indexes
                    // without Code, are left to be matched.
                    await NameMatches(hit, where);
                }
            }
        }
        // Tells the caller whether any staged row of this table was matched, so references to it
        // must follow merge_ids.
        return matched;

        // Marks staged rows as matched (merge_state 1) to the lowest Id among the clashing local
        // rows, so the choice is deterministic. It records whether any row matched in this call,
        // and lists each match in merge_ids so the staged references follow it.
        async Task NameMatches(string restHit, string weakWhere)
        {
            // ON CONFLICT DO NOTHING keeps the first mapping recorded for a staged Id, so a later
            // index cannot redirect it. The count comes from the update itself, not from
            // merge_ids.
            var found = await ScalarLongAsync(conn, tx, $"""
                WITH c AS (UPDATE {temp} s SET merge_state = 1, merge_target = (SELECT t."Id" {restHit} ORDER BY t."Id" LIMIT 1)
                      WHERE {weakWhere} AND EXISTS (SELECT 1 {restHit}) RETURNING s."Id", s.merge_target),
                m AS (INSERT INTO merge_ids (old, new) SELECT "Id", merge_target FROM c ON CONFLICT DO NOTHING)
                SELECT count(*) FROM c
                """, ct);
            // Only a positive count sets the flag; a call that matches nothing never clears it.
            if (found > 0) matched = true;
        }
    }

    /// <summary>Gives each staged row whose Code clashes with a differently named row a free code: the next number of
    /// the same length and first digit for numeric codes, otherwise the old code with a hashed suffix.</summary>
    private static async Task RecodeAsync(NpgsqlConnection conn, NpgsqlTransaction tx, string name, string temp,
        string key, Guid biz, string hit, string where, CancellationToken ct)
    {
        // Candidates are clashing staged rows with no same-named clashing local row, numbered per
        // (length, first character) by Id. A numeric code gets the largest same-shaped numeric
        // code among the business's rows and all staged rows plus its rank. For example, "1005"
        // with "1042" the largest four-digit code starting with 1 becomes "1043", and the next
        // candidate "1044". Codes longer than 17 digits find no top, so like non-numeric codes
        // they get the hashed suffix.
        await ExecAsync(conn, tx, $"""
            WITH cand AS (
                SELECT s."Id", s."Code" AS old,
                       row_number() OVER (PARTITION BY length(s."Code"), left(s."Code", 1) ORDER BY s."Id") AS rn
                FROM {temp} s
                WHERE {where} AND NOT EXISTS (SELECT 1 {hit} AND lower(btrim(t."Name")) = lower(btrim(s."Name")))),
            c AS (
                UPDATE {temp} s SET "Code" = CASE WHEN cand.old ~ '^[0-9]+$' AND m.top IS NOT NULL
                        THEN (m.top + cand.rn)::text
                        ELSE cand.old || '-' || upper(substr(md5(s."Id"::text), 1, 4)) END
                FROM cand CROSS JOIN LATERAL (
                    SELECT max(x::bigint) AS top FROM (
                        SELECT t."Code" AS x FROM public.{Q(name)} t WHERE t.{Q(key)} = '{biz}'
                        UNION ALL SELECT s2."Code" FROM {temp} s2) u
                    WHERE x ~ '^[0-9]+$' AND length(x) <= 17 AND length(x) = length(cand.old) AND left(x, 1) = left(cand.old, 1)) m
                WHERE s."Id" = cand."Id"
                RETURNING s."Id", cand.old, s."Code" AS new)
            INSERT INTO merge_conflicts (tbl, id, kind, detail) SELECT {Lit(name)}, "Id", 'recoded', old || ' → ' || new FROM c
            """, ct);
    }

    /// <summary>Carries renumbered document numbers into the staged journal memos and references.</summary>
    private async Task FollowRenumberedAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Dictionary<string, (TenantTable Table, string Temp, List<string> Columns)> byName,
        Dictionary<string, List<(string Name, string Udt)>> types, CancellationToken ct)
    {
        // Nothing to rewrite when no number changed, so no statement is sent.
        if (await ScalarLongAsync(conn, tx, "SELECT count(*) FROM merge_renumbered", ct) == 0) return;
        var body = new StringBuilder();
        // Journal memos are rewritten only for rows renumbered in the snapshot (here not true),
        // and only where the entry's source is that document or the entry has no source.
        if (byName.TryGetValue(TableOf<BusinessPlatform.Domain.Accounting.JournalEntry>(), out var je) && je.Columns.Contains("Memo"))
        {
            body.Append($"""
                UPDATE {je.Temp} s SET "Memo" = regexp_replace(s."Memo", {OldNumberWord}, '\1' || r.new || '\2', 'g')
                FROM merge_renumbered r
                WHERE s.merge_state = 0 AND r.here IS NOT TRUE AND s."Memo" ~ ({OldNumberWord})
                  AND (s."SourceDocumentId" = r.id OR s."SourceDocumentId" IS NULL);
                """);
            // Lines follow through their staged entry, under the same source rule, and only when
            // journal entries are staged with a Memo.
            if (byName.TryGetValue(TableOf<BusinessPlatform.Domain.Accounting.JournalLine>(), out var jl) && jl.Columns.Contains("Memo"))
                body.Append($"""
                    UPDATE {jl.Temp} l SET "Memo" = regexp_replace(l."Memo", {OldNumberWord}, '\1' || r.new || '\2', 'g')
                    FROM merge_renumbered r, {je.Temp} s
                    WHERE l.merge_state = 0 AND r.here IS NOT TRUE AND l."JournalEntryId" = s."Id" AND l."Memo" ~ ({OldNumberWord})
                      AND (s."SourceDocumentId" = r.id OR s."SourceDocumentId" IS NULL);
                    """);
        }
        // Any staged table with a Reference column and some uuid column has a Reference equal to
        // an old number replaced by the new one.
        foreach (var (dependent, (table, temp, columns)) in byName)
            if (columns.Contains("Reference") && types.TryGetValue(dependent, out var tc) && tc.Any(c => c.Udt == "uuid"))
                body.Append($"""
                    UPDATE {temp} s SET "Reference" = r.new FROM merge_renumbered r WHERE s.merge_state = 0 AND r.here IS NOT TRUE AND s."Reference" = r.old;
                    """);
        // All rewrites go out as one batch, in the order they were appended.
        if (body.Length > 0) await ExecAsync(conn, tx, body.ToString(), ct);
    }

    /// <summary>Carries numbers renumbered in this database into the business's existing journal memos.</summary>
    private async Task FollowRenumberedHereAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid biz, CancellationToken ct)
    {
        // Only numbers changed in this database (here) are followed, and only within this
        // business's journals.
        if (await ScalarLongAsync(conn, tx, "SELECT count(*) FROM merge_renumbered WHERE here", ct) == 0) return;
        var je = Q(TableOf<BusinessPlatform.Domain.Accounting.JournalEntry>());
        var jl = Q(TableOf<BusinessPlatform.Domain.Accounting.JournalLine>());
        // Lines are updated before entries because a line under a source-less entry qualifies only
        // while the entry's memo still holds the old number. Updating entries first would hide
        // those lines.
        await ExecAsync(conn, tx, $"""
            UPDATE public.{jl} l SET "Memo" = regexp_replace(l."Memo", {OldNumberWord}, '\1' || r.new || '\2', 'g')
            FROM merge_renumbered r, public.{je} e
            WHERE r.here AND l."JournalEntryId" = e."Id" AND e."BusinessId" = '{biz}' AND l."Memo" ~ ({OldNumberWord})
              AND (e."SourceDocumentId" = r.id OR (e."SourceDocumentId" IS NULL AND e."Memo" ~ ({OldNumberWord})));
            UPDATE public.{je} e SET "Memo" = regexp_replace(e."Memo", {OldNumberWord}, '\1' || r.new || '\2', 'g')
            FROM merge_renumbered r
            WHERE r.here AND e."BusinessId" = '{biz}' AND e."Memo" ~ ({OldNumberWord})
              AND (e."SourceDocumentId" = r.id OR e."SourceDocumentId" IS NULL);
            """, ct);
    }

    /// <summary>Clears the source document of matched, non-reversal journal entries that arrive without one and
    /// that have a reversal, staged or already in the business.</summary>
    private async Task ReleaseRetaggedVouchersAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Dictionary<string, (TenantTable Table, string Temp, List<string> Columns)> byName, Guid biz, CancellationToken ct)
    {
        var je = TableOf<BusinessPlatform.Domain.Accounting.JournalEntry>();
        // No journal entries staged means no matched vouchers to release.
        if (!byName.TryGetValue(je, out var j)) return;
        // Applies to local entries whose staged row has the same Id, is matched, arrives without a
        // source and is reversed somewhere, staged or local. clock_timestamp gives the real time
        // of the update, not the transaction start.
        await ExecAsync(conn, tx, $"""
            UPDATE public.{Q(je)} t SET "SourceDocumentType" = NULL, "SourceDocumentId" = NULL, "UpdatedAtUtc" = clock_timestamp()
            FROM {j.Temp} s
            WHERE t."Id" = s."Id" AND t."BusinessId" = '{biz}' AND s.merge_state = 1 AND NOT t."IsReversal"
              AND s."SourceDocumentId" IS NULL AND t."SourceDocumentId" IS NOT NULL
              AND (EXISTS (SELECT 1 FROM {j.Temp} r WHERE r."ReversesJournalEntryId" = s."Id")
                   OR EXISTS (SELECT 1 FROM public.{Q(je)} r WHERE r."BusinessId" = '{biz}' AND r."ReversesJournalEntryId" = s."Id"))
            """, ct);
    }
}
