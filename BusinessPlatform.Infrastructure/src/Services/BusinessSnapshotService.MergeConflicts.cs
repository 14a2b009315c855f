/*
 * Detects and records conflicts between staged snapshot rows held in per-table temp tables, keyed
 * by table name in byName, and the destination tables, all inside the caller's transaction.
 * SeedPostedCollisionsAsync fills merge_edit_seed, which QuarantineAsync reads, so seeding has to
 * run first for collisions to be held. QuarantineAsync and SkipDoubleCancellationAsync each start
 * from a set of ids and spread it through uuid references until it stops growing, then mark the
 * staged rows. The report methods append to merge_conflicts, and DescribeConflictsAsync later
 * rewrites some of those details with document numbers. ComputedFigures lists, per table, the
 * columns the database derives from other rows.
 */
using System.Text;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Npgsql;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class BusinessSnapshotService {
    /// <summary>
    /// Holds back documents that one side cancelled while the other still uses them,
    /// plus rows edited on both sides, together with every staged row that hangs off them.
    /// </summary>
    private async Task QuarantineAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Dictionary<string, (TenantTable Table, string Temp, List<string> Columns)> byName,
        Dictionary<string, List<string>> uuidColumns,
        HashSet<string> posted,
        Guid biz,
        CancellationToken ct) {
        // The enum values are cast to int because they are pasted into SQL text and compared with
        // the integer Status columns.
        var cancelled = (int)DocumentStatus.Cancelled;
        var draft = (int)DocumentStatus.Draft;

        // Returns the staged temp table for a table name, or null when that table is not staged,
        // so every clause that reads a staged table checks this first.
        string? Staged(string table) => byName.TryGetValue(table, out var entry) ? entry.Temp : null;

        var payments = TableOf<Payment>();
        var allocations = TableOf<PaymentAllocation>();
        var sPay = Staged(payments);
        var sAlloc = Staged(allocations);

        // A payment that is still live on either side.
        string LivePayment(string column) =>
            $"(EXISTS (SELECT 1 FROM public.{Q(payments)} p WHERE p.\"Id\" = {column} AND p.\"Status\" <> {cancelled})"
            + (sPay == null ? "" : $" OR EXISTS (SELECT 1 FROM {sPay} p WHERE p.\"Id\" = {column} AND p.\"Status\" <> {cancelled})")
            + ")";

        // Collects one quarantine INSERT per document family so they run as a single batch.
        var sql = new StringBuilder();
        // Each tuple pairs a document table with its return table and the return column that
        // points back at the document.
        foreach (var (docs, returns, link) in new[] {
                     (TableOf<SalesInvoice>(), TableOf<SalesReturn>(), "SalesInvoiceId"),
                     (TableOf<Purchase>(), TableOf<PurchaseReturn>(), "PurchaseId"),
                 }) {
            var sDocs = Staged(docs);
            // A family whose documents are not staged has nothing to compare, so it adds no SQL.
            if (sDocs == null) {
                continue;
            }
            var sReturns = Staged(returns);
            // Uses that exist at the destination: an allocation targeting the document whose
            // payment is live on either side, or a return that is neither cancelled nor draft.
            // Allocations and returns whose Id is also staged are left out of this list.
            var usedHere = new List<string> {
                $"""
                EXISTS (SELECT 1 FROM public.{Q(allocations)} a WHERE a."BusinessId" = '{biz}' AND a."TargetDocumentId" = s."Id"
                        AND {LivePayment("a.\"PaymentId\"")}{(sAlloc == null ? "" : " AND NOT EXISTS (SELECT 1 FROM " + sAlloc + " x WHERE x.\"Id\" = a.\"Id\")")})
                """,
                $"""
                EXISTS (SELECT 1 FROM public.{Q(returns)} r WHERE r."BusinessId" = '{biz}' AND r.{Q(link)} = s."Id"
                        AND r."Status" NOT IN ({cancelled}, {draft}){(sReturns == null ? "" : " AND NOT EXISTS (SELECT 1 FROM " + sReturns + " x WHERE x.\"Id\" = r.\"Id\")")})
                """,
            };
            // Uses that exist only in the staged rows at merge_state 0. The list can be empty, in
            // which case " AND false" below keeps the SQL valid and that branch never matches.
            var usedThere = new List<string>();
            if (sAlloc != null) {
                usedThere.Add($"EXISTS (SELECT 1 FROM {sAlloc} a WHERE a.merge_state = 0 AND a.\"TargetDocumentId\" = s.\"Id\" AND {LivePayment("a.\"PaymentId\"")})");
            }
            if (sReturns != null) {
                usedThere.Add($"EXISTS (SELECT 1 FROM {sReturns} r WHERE r.merge_state = 0 AND r.{Q(link)} = s.\"Id\" AND r.\"Status\" NOT IN ({cancelled}, {draft}))");
            }
            // Holds a staged document at merge_state 1 that shares its Id with a destination
            // document of this business when one side is cancelled, the other is not, and the
            // uncancelled side still uses it. For example, an invoice cancelled in the staged rows
            // while a posted return at the destination still points at it is held. Duplicate ids
            // are ignored.
            sql.Append($"""
                INSERT INTO merge_quarantine (id)
                SELECT s."Id" FROM {sDocs} s JOIN public.{Q(docs)} t ON t."Id" = s."Id" AND t."BusinessId" = '{biz}'
                WHERE s.merge_state = 1 AND (
                      (s."Status" = {cancelled} AND t."Status" <> {cancelled} AND ({string.Join(" OR ", usedHere)}))
                   OR (t."Status" = {cancelled} AND s."Status" <> {cancelled}{(usedThere.Count == 0 ? " AND false" : " AND (" + string.Join(" OR ", usedThere) + ")")}))
                ON CONFLICT DO NOTHING;
                """);
        }
        // Runs only when at least one family produced SQL.
        if (sql.Length > 0) {
            await ExecAsync(conn, tx, sql.ToString(), ct);
        }
        // Order matters here: edit seeds are reported only when they are not already held, so the
        // NOT IN check must read merge_quarantine before the seed ids are added. If the last
        // INSERT ran first, no seed would ever be reported.
        await ExecAsync(conn, tx, """
            INSERT INTO merge_conflicts (tbl, id, kind, detail)
            SELECT 'documents', id, 'quarantined', 'cancelled on one side, still used on the other' FROM merge_quarantine;
            INSERT INTO merge_conflicts (tbl, id, kind, detail)
            SELECT tbl, id, 'quarantined', 'edited on both sides' FROM merge_edit_seed
            WHERE id NOT IN (SELECT id FROM merge_quarantine);
            INSERT INTO merge_quarantine SELECT id FROM merge_edit_seed ON CONFLICT DO NOTHING;
            """, ct);
        // With nothing held there is nothing to spread or mark.
        if (await ScalarLongAsync(conn, tx, "SELECT count(*) FROM merge_quarantine", ct) == 0L) {
            return;
        }

        // Gathers the Ids of staged rows in the money-family tables, which are the only rows the
        // upward spread may pull in.
        var family = MoneyFamilyTables(ForeignKeys().ToList());
        var familyIds = string.Join(" UNION ALL ", byName
            .Where(kv => family.Contains(kv.Key))
            .Select(kv => "SELECT \"Id\" FROM " + kv.Value.Temp));
        // When no family table is staged, an empty uuid table is created so the later IN
        // subqueries still parse. ON COMMIT DROP keeps it only until the transaction commits.
        await ExecAsync(conn, tx,
            "CREATE TEMP TABLE merge_family_ids ON COMMIT DROP AS "
            + (familyIds.Length == 0 ? "SELECT NULL::uuid AS \"Id\" WHERE false" : familyIds), ct);

        // Spread the quarantine to everything that references a held row, and to the
        // money documents a held row references, until nothing more is added.
        var round = 0;
        // Runs at most 30 rounds and stops early once a round adds nothing. For example, a held
        // invoice first pulls in the staged allocation whose TargetDocumentId names it, and that
        // allocation then pulls in its payment if the payment is a staged family row.
        while (round < 30) {
            var before = await ScalarLongAsync(conn, tx, "SELECT count(*) FROM merge_quarantine", ct);
            var step = new StringBuilder();
            // Downward: any staged row whose uuid column holds a held id becomes held.
            foreach (var (name, (_, temp, _)) in byName) {
                foreach (var column in uuidColumns[name]) {
                    step.Append($"INSERT INTO merge_quarantine SELECT s.\"Id\" FROM {temp} s WHERE s.{Q(column)} IN (SELECT id FROM merge_quarantine) ON CONFLICT DO NOTHING;");
                    // Upward: a held row's referenced id becomes held only when that id belongs to
                    // a staged money-family row.
                    step.Append($"""
                        INSERT INTO merge_quarantine SELECT DISTINCT s.{Q(column)} FROM {temp} s
                        WHERE s."Id" IN (SELECT id FROM merge_quarantine) AND s.{Q(column)} IN (SELECT "Id" FROM merge_family_ids) ON CONFLICT DO NOTHING;
                        """);
                }
            }
            // Journal entries with no SourceDocumentId have no uuid link to their document. They
            // are instead held when their Memo matches OldNumberWord, evaluated against the Number
            // of each held row in a numbered family table.
            if (byName.TryGetValue(TableOf<JournalEntry>(), out var journal)) {
                foreach (var (name, (_, temp, columns)) in byName) {
                    if (family.Contains(name) && columns.Contains("Number") && name != journal.Table.Name) {
                        step.Append($"""
                            INSERT INTO merge_quarantine
                            SELECT e."Id" FROM {journal.Temp} e, (SELECT "Number" AS old FROM {temp} WHERE "Id" IN (SELECT id FROM merge_quarantine)) r
                            WHERE e."SourceDocumentId" IS NULL AND e."Memo" ~ ({OldNumberWord})
                            ON CONFLICT DO NOTHING;
                            """);
                    }
                }
            }
            // Statements in one round run in order, so later statements in the same round already
            // see ids added by earlier ones.
            await ExecAsync(conn, tx, step.ToString(), ct);
            // Growth is measured on the whole quarantine set, so a round that adds no id ends the
            // loop.
            if (await ScalarLongAsync(conn, tx, "SELECT count(*) FROM merge_quarantine", ct) == before) {
                break;
            }
            round++;
        }

        // Every staged table gets the same update. Held rows are set to merge_state 4 with
        // merge_win false.
        var hold = new StringBuilder();
        foreach (var (_, (_, temp, _)) in byName) {
            hold.Append($"UPDATE {temp} SET merge_state = 4, merge_win = false WHERE \"Id\" IN (SELECT id FROM merge_quarantine);");
        }
        await ExecAsync(conn, tx, hold.ToString(), ct);
    }

    /// <summary>
    /// Seeds the edit conflicts of posted tables whose rows never matched by id but
    /// collide with a destination row on one of the table's unique indexes.
    /// </summary>
    private async Task SeedPostedCollisionsAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Dictionary<string, (TenantTable Table, string Temp, List<string> Columns)> byName,
        HashSet<string> posted,
        Guid biz,
        CancellationToken ct) {
        // Only posted tables are checked, and StockBalance is never among them.
        foreach (var name in PostedNeverMatched(byName.Keys, posted)) {
            var (table, temp, _) = byName[name];
            // The business table is scoped by its own Id, and every other table by its BusinessId
            // column.
            var key = table.IsBusiness ? "Id" : "BusinessId";
            // Each unique index yields its column list, its partial-index predicate or null, and
            // whether it treats NULLs as equal.
            foreach (var (columns, filter, nullsNotDistinct) in await UniqueIndexesAsync(conn, tx, name, ct)) {
                // Indexes that include Number or PhoneNormalized are skipped by this check.
                if (!columns.Contains("Number") && !columns.Contains("PhoneNormalized")) {
                    // The predicate is applied to both rows, because a partial unique index only
                    // constrains rows that satisfy it.
                    var where = filter == null ? "true" : "(" + filter + ")";
                    // Mirrors the index's NULL rule. With staged (1, NULL) and destination (1,
                    // NULL), the rows collide only when nullsNotDistinct is set; plain equality
                    // never matches on NULL.
                    var same = string.Join(" AND ", columns.Select(c => nullsNotDistinct
                        ? "t." + Q(c) + " IS NOT DISTINCT FROM s." + Q(c)
                        : "t." + Q(c) + " = s." + Q(c)));
                    // A staged row at merge_state 0 is seeded when a destination row with a
                    // different Id would clash with it on this index.
                    await ExecAsync(conn, tx, $"""
                        INSERT INTO merge_edit_seed (tbl, id)
                        SELECT {Lit(name)}, s."Id" FROM {temp} s
                        WHERE s.merge_state = 0 AND {where}
                          AND EXISTS (SELECT 1 FROM public.{Q(name)} t WHERE t.{Q(key)} = '{biz}' AND t."Id" <> s."Id" AND {same} AND {where})
                        ON CONFLICT DO NOTHING
                        """, ct);
                }
            }
        }
    }

    /// <summary>
    /// A serial sold on both sides on different bills keeps the destination's bill; the
    /// incoming one is skipped and reported.
    /// </summary>
    private async Task ReportSerialSoldTwiceAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Dictionary<string, (TenantTable Table, string Temp, List<string> Columns)> byName,
        Guid biz,
        CancellationToken ct) {
        var serials = TableOf<ProductSerial>();
        // Returns unless the serial table is staged with both a SalesInvoiceId column and a Status
        // column.
        if (!byName.TryGetValue(serials, out var staged) || !staged.Columns.Contains("SalesInvoiceId") || !staged.Columns.Contains("Status")) {
            return;
        }
        var sold = (int)SerialStatus.Sold;
        // Marks the staged serial as merge_state 3 and writes its conflict in the same statement.
        // Only serials at merge_state 1 or 2 that reach a destination row via merge_target
        // qualify, and both sides must be sold on different non-null invoices. The detail carries
        // both invoice ids as text, which DescribeConflictsAsync later swaps for numbers.
        await ExecAsync(conn, tx, $"""
            WITH x AS (
                UPDATE {staged.Temp} s SET merge_state = 3
                FROM public.{Q(serials)} t
                WHERE t."Id" = s.merge_target AND t."BusinessId" = '{biz}' AND s.merge_state IN (1, 2)
                  AND s."Status" = {sold} AND t."Status" = {sold}
                  AND s."SalesInvoiceId" IS NOT NULL AND t."SalesInvoiceId" IS NOT NULL AND s."SalesInvoiceId" <> t."SalesInvoiceId"
                RETURNING s."Id", s."Serial", s."SalesInvoiceId" AS other, t."SalesInvoiceId" AS kept)
            INSERT INTO merge_conflicts (tbl, id, kind, detail)
            SELECT {Lit(serials)}, "Id", 'serial_sold_twice', "Serial" || ' sold on both sides; kept on bill ' || kept::text || ', also on bill ' || other::text FROM x
            """, ct);
    }

    /// <summary>
    /// Reports coupons used past their limit and parties whose reward points went below
    /// zero once the rows of both sides were added together.
    /// </summary>
    private async Task ReportLimitsPassedAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid biz, CancellationToken ct) {
        var coupons = TableOf<SalesCoupon>();
        var invoices = TableOf<SalesInvoice>();
        var parties = TableOf<Party>();
        var points = TableOf<RewardPointsLedger>();
        var cancelled = (int)DocumentStatus.Cancelled;
        // Counts the non-cancelled destination invoices per coupon and reports a coupon only when
        // the count exceeds its UsageLimit and at least one of those invoices is in
        // merge_inserted. For example, with a limit of 5, three existing invoices plus three
        // inserted ones give 6 and are reported. A party is reported only when its RewardPoints
        // are negative and an inserted ledger row belongs to it.
        await ExecAsync(conn, tx, $"""
            INSERT INTO merge_conflicts (tbl, id, kind, detail)
            SELECT {Lit(coupons)}, c."Id", 'coupon_over_limit',
                   'coupon ' || c."Code" || ' used ' || u.n || ' times, limit ' || c."UsageLimit"
            FROM public.{Q(coupons)} c
            JOIN (SELECT v."CouponId" AS id, count(*) AS n FROM public.{Q(invoices)} v
                  WHERE v."BusinessId" = '{biz}' AND v."CouponId" IS NOT NULL AND v."Status" <> {cancelled} GROUP BY 1) u ON u.id = c."Id"
            WHERE c."BusinessId" = '{biz}' AND c."UsageLimit" IS NOT NULL AND u.n > c."UsageLimit"
              AND EXISTS (SELECT 1 FROM public.{Q(invoices)} v JOIN merge_inserted i ON i.tbl = {Lit(invoices)} AND i.id = v."Id"
                          WHERE v."CouponId" = c."Id");

            INSERT INTO merge_conflicts (tbl, id, kind, detail)
            SELECT {Lit(parties)}, p."Id", 'points_below_zero',
                   p."Name" || ': reward points ' || p."RewardPoints"::text || ' after both sides redeemed'
            FROM public.{Q(parties)} p
            WHERE p."BusinessId" = '{biz}' AND p."RewardPoints" < 0
              AND EXISTS (SELECT 1 FROM public.{Q(points)} r JOIN merge_inserted i ON i.tbl = {Lit(points)} AND i.id = r."Id"
                          WHERE r."PartyId" = p."Id");
            """, ct);
    }

    /// <summary>
    /// Rewrites conflict details in terms a person recognises: document number, party and
    /// date instead of ids.
    /// </summary>
    private async Task DescribeConflictsAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Dictionary<string, (TenantTable Table, string Temp, List<string> Columns)> byName,
        Guid biz,
        CancellationToken ct) {
        var parties = Q(TableOf<Party>());
        // merge_described records ids already rewritten, so a conflict found in both the
        // destination table and its staged copy is rewritten once. ON COMMIT DROP means this can
        // run once per transaction.
        var sql = new StringBuilder("CREATE TEMP TABLE merge_described (id uuid PRIMARY KEY) ON COMMIT DROP;\n");
        // Numbered tables are those with a BusinessId column and a string Number. DistinctBy is
        // used because more than one entity type can map to the same table.
        var numbered = _db.Model.GetEntityTypes()
            .Where(e => e.GetTableName() != null
                        && e.FindProperty("BusinessId") != null
                        && e.FindProperty("Number")?.ClrType == typeof(string))
            .DistinctBy(e => e.GetTableName());
        foreach (var entity in numbered) {
            var table = entity.GetTableName()!;
            // The destination table is tried first, and the staged copy is added only if it has
            // Number. Because described ids are skipped afterwards, the destination's number wins
            // when both have the row.
            var sources = new List<(string From, bool HasDate, bool HasParty)> {
                ("public." + Q(table), entity.FindProperty("Date") != null, entity.FindProperty("PartyId") != null),
            };
            if (byName.TryGetValue(table, out var staged) && staged.Columns.Contains("Number")) {
                sources.Add((staged.Temp, staged.Columns.Contains("Date"), staged.Columns.Contains("PartyId")));
            }
            foreach (var (from, hasDate, hasParty) in sources) {
                var date = hasDate ? "' · ' || t.\"Date\"::text" : "''";
                // coalesce turns a missing party into an empty string, so a NULL name cannot null
                // the whole detail.
                var party = hasParty
                    ? "coalesce(' · ' || (SELECT p.\"Name\" FROM public." + parties + " p WHERE p.\"Id\" = t.\"PartyId\"), '')"
                    : "''";
                // The rewrite gives a detail of the form Number · party · date: old detail and
                // moves tbl to this table. It touches only the three listed kinds, and a NULL old
                // detail leaves just the prefix.
                sql.Append($"""
                    WITH d AS (
                        UPDATE merge_conflicts c SET tbl = {Lit(table)},
                            detail = t."Number" || {party} || {date} || coalesce(': ' || c.detail, '')
                        FROM {from} t WHERE t."Id" = c.id AND t."BusinessId" = '{biz}' AND c.kind IN ('quarantined', 'overpaid', 'cancelled_both_sides')
                          AND NOT EXISTS (SELECT 1 FROM merge_described m WHERE m.id = c.id)
                        RETURNING c.id)
                    INSERT INTO merge_described SELECT DISTINCT id FROM d ON CONFLICT DO NOTHING;

                    """);
            }
        }
        // For serial_sold_twice rows, each pair of distinct invoices whose ids both appear in the
        // detail has those ids replaced by their numbers.
        var invoices = Q(TableOf<SalesInvoice>());
        sql.Append($"""
            UPDATE merge_conflicts c SET detail = replace(replace(c.detail, k."Id"::text, k."Number"), o."Id"::text, o."Number")
            FROM public.{invoices} k, public.{invoices} o
            WHERE c.kind = 'serial_sold_twice' AND k."BusinessId" = '{biz}' AND o."BusinessId" = '{biz}'
              AND strpos(c.detail, k."Id"::text) > 0 AND strpos(c.detail, o."Id"::text) > 0 AND k."Id" <> o."Id";
            """);
        await ExecAsync(conn, tx, sql.ToString(), ct);
    }

    private IEnumerable<string> PostedNeverMatched(IEnumerable<string> tables, HashSet<string> posted) {
        // Excludes StockBalance from the posted tables passed to the collision check.
        return tables.Where(t => posted.Contains(t) && t != TableOf<StockBalance>());
    }

    /// <summary>
    /// A document cancelled on both sides is reported once and not merged again, and a
    /// reversal of a journal entry already reversed at the destination is dropped, with
    /// every new staged row that depends on either.
    /// </summary>
    private async Task SkipDoubleCancellationAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Dictionary<string, (TenantTable Table, string Temp, List<string> Columns)> byName,
        Dictionary<string, List<string>> uuidColumns,
        HashSet<string> posted,
        Guid biz,
        CancellationToken ct) {
        var cancelled = (int)DocumentStatus.Cancelled;
        // merge_skip is created here, so a second call in the same transaction would fail on the
        // existing table.
        await ExecAsync(conn, tx, "CREATE TEMP TABLE merge_skip (id uuid PRIMARY KEY) ON COMMIT DROP", ct);
        var sql = new StringBuilder();
        foreach (var (name, (table, temp, columns)) in byName) {
            // Limited to posted, non-business tables that have a Status column.
            if (posted.Contains(name) && columns.Contains("Status") && !table.IsBusiness) {
                // Staged rows at merge_state 1 that are cancelled on both sides with the same Id
                // are reported once, with a NULL detail, and their ids seed merge_skip. The rows
                // themselves keep their state.
                sql.Append($"""
                    WITH d AS (
                        SELECT s."Id" FROM {temp} s JOIN public.{Q(name)} t ON t."Id" = s."Id" AND t."BusinessId" = '{biz}'
                        WHERE s.merge_state = 1 AND s."Status" = {cancelled} AND t."Status" = {cancelled}),
                    cb AS (INSERT INTO merge_conflicts (tbl, id, kind, detail)
                        SELECT {Lit(name)}, "Id", 'cancelled_both_sides', NULL FROM d RETURNING id)
                    INSERT INTO merge_skip SELECT id FROM cb ON CONFLICT DO NOTHING;
                    """);
            }
        }
        var journals = TableOf<JournalEntry>();
        if (byName.TryGetValue(journals, out var journal)
            && journal.Columns.Contains("IsReversal")
            && journal.Columns.Contains("ReversesJournalEntryId")) {
            // A staged reversal at merge_state 0 is skipped when the destination already holds a
            // reversal of the same journal entry.
            sql.Append($"""
                INSERT INTO merge_skip
                SELECT s."Id" FROM {journal.Temp} s WHERE s.merge_state = 0 AND s."IsReversal" AND s."ReversesJournalEntryId" IS NOT NULL
                  AND EXISTS (SELECT 1 FROM public.{Q(journals)} r WHERE r."BusinessId" = '{biz}' AND r."IsReversal"
                              AND r."ReversesJournalEntryId" = s."ReversesJournalEntryId")
                ON CONFLICT DO NOTHING;
                """);
        }
        if (sql.Length == 0) {
            return;
        }
        await ExecAsync(conn, tx, sql.ToString(), ct);
        if (await ScalarLongAsync(conn, tx, "SELECT count(*) FROM merge_skip", ct) == 0L) {
            return;
        }
        var round = 0;
        // Any staged row at merge_state 0 that references a skipped id through a uuid column is
        // set to merge_state 3 and joins the set. This repeats until the count stops growing, for
        // at most 30 rounds.
        while (round < 30) {
            var step = new StringBuilder();
            foreach (var (name, (_, temp, _)) in byName) {
                foreach (var column in uuidColumns[name]) {
                    step.Append($"""
                        WITH x AS (UPDATE {temp} s SET merge_state = 3 WHERE s.merge_state = 0 AND s.{Q(column)} IN (SELECT id FROM merge_skip) RETURNING s."Id")
                        INSERT INTO merge_skip SELECT "Id" FROM x ON CONFLICT DO NOTHING;
                        """);
                }
            }
            var before = await ScalarLongAsync(conn, tx, "SELECT count(*) FROM merge_skip", ct);
            await ExecAsync(conn, tx, step.ToString(), ct);
            if (await ScalarLongAsync(conn, tx, "SELECT count(*) FROM merge_skip", ct) == before) {
                break;
            }
            round++;
        }
        // When the journal table is not staged, TryGetValue leaves journal at its default and Temp
        // is null. The reversals seeded above are only in merge_skip, since the loop marks just
        // the rows that reference a skipped id, so this update moves them to merge_state 3.
        if (journal.Temp != null) {
            await ExecAsync(conn, tx,
                "UPDATE " + journal.Temp + " SET merge_state = 3 WHERE merge_state = 0 AND \"Id\" IN (SELECT id FROM merge_skip)", ct);
        }
    }

    /// <summary>
    /// Columns that the database derives from other rows rather than storing as entered,
    /// by table.
    /// </summary>
    private Dictionary<string, HashSet<string>> ComputedFigures() {
        // Ordinal comparison means table names must match exactly, including case.
        var figures = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        figures[TableOf<Party>()] = new HashSet<string> { "Balance", "RewardPoints" };
        figures[TableOf<FinancialAccount>()] = new HashSet<string> { "CurrentBalance" };
        figures[TableOf<StockBalance>()] = new HashSet<string> { "QtyBase", "MovingAvgCost" };
        // The invoice figures are payment and return totals that are filled in from other rows.
        figures[TableOf<SalesInvoice>()] = new HashSet<string> {
            "PaidAmount", "ReturnedTotal", "ReturnSettled", "ReturnRefunded", "ReturnRewardRestored"
        };
        figures[TableOf<Purchase>()] = new HashSet<string> { "PaidAmount", "ReturnedTotal", "ReturnSettled" };
        figures[TableOf<Payment>()] = new HashSet<string> { "AllocatedAmount" };
        return figures;
    }
}
