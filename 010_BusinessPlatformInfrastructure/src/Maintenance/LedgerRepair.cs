using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BusinessPlatform.Infrastructure.Maintenance;

/// <summary>
/// One-off repair for data written through <c>dotnet ef database update</c>, which applied the
/// ledger schema but never ran the startup seeder.
/// <para>
/// Without system accounts or transaction types, every mutation that posts a journal
/// (goods receipt, receipt, payment, return) threw and rolled back, while CRUD over reference
/// data appeared to work, which hid the defect.
/// </para>
/// <para>
/// Each business is repaired in its own transaction and then checked against its ledger.
/// </para>
/// </summary>
public static partial class LedgerRepair
{
    /// <param name="apply">
    /// <c>false</c> = dry run, changes are discarded; <c>true</c> = commit.
    /// </param>
    public static async Task<IReadOnlyList<BusinessReport>> RunAsync(
        IServiceProvider root, bool apply, TextWriter log, CancellationToken ct = default)
    {
        // Ids and names are read up front in their own short-lived scope. That way each business
        // below gets a fresh context and change tracker.
        List<(Guid Id, string Name)> businesses;
        using (var listScope = root.CreateScope())
        {
            var listDb = listScope.ServiceProvider.GetRequiredService<AppDbContext>();
            businesses = (await listDb.Businesses
                .OrderBy(b => b.Name)
                .Select(b => new { b.Id, b.Name })
                .ToListAsync(ct))
                .Select(b => (b.Id, b.Name))
                .ToList();
        }

        var reports = new List<BusinessReport>(businesses.Count);
        foreach (var (id, name) in businesses)
        {
            // Cancellation is checked only between businesses. A business already in progress
            // finishes or fails inside its own transaction.
            ct.ThrowIfCancellationRequested();

            // Every step goes through the same use cases the app uses, so a
            // journal/projection change is never re-implemented here.
            using var scope = root.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var journal = scope.ServiceProvider.GetRequiredService<IJournalService>();

            // The execution strategy may re-run the whole repair on a transient failure.
            // RepairOneAsync opens its own transaction inside the delegate, so a retry starts from
            // a clean state.
            var r = await db.Database.CreateExecutionStrategy()
                .ExecuteAsync(t => RepairOneAsync(db, journal, id, name, apply, t), ct);
            // A failed Result becomes a report with Error set, so one bad business never stops the
            // run. It falls back to the error code when there is no message, and to an empty
            // string if both are null.
            var report = r.Success
                ? r.Value!
                : Failed(id, name, r.ErrorMessage ?? r.ErrorCode ?? string.Empty);
            reports.Add(report);

            Print(log, report);
        }
        return reports;
    }

    /// <summary>
    /// Count gains booked as profit that exceed both a small threshold and all sales revenue
    /// are almost certainly opening stock or a typo rather than genuine gains.
    /// </summary>
    static bool GainsImplausible(BusinessReport r)
    {
        // Both conditions must hold. With sales of 500, gains of 800 are not flagged because they
        // are under the 1,000 floor. Gains of 1,500 are flagged.
        return r.CountGainsInProfit > 1_000m && r.CountGainsInProfit > r.SalesRevenue;
    }

    static BusinessReport Failed(Guid id, string name, string error) => new(
        id, name,
        PurchasesCapped: 0, PurchaseCapAmount: 0,
        PaymentsAllocated: 0, AmountAllocated: 0, DocumentsSettled: 0,
        StatusesFixed: 0,
        OpeningJournals: 0, OpeningAmount: 0,
        PartyMismatches: 0, PartyMismatchTotal: 0, OverSettledInvoices: 0,
        StockKeyMismatches: 0, InventoryGlGap: 0, MoneyAccountMismatches: 0, MoneyAccountGap: 0,
        Error: error);

    static void Print(TextWriter log, BusinessReport r)
    {
        if (r.Error is not null)
        {
            log.WriteLine($"  ✗ {r.Name}: {r.Error}");
            return;
        }

        var repaired = r.PurchasesCapped + r.PaymentsAllocated + r.StatusesFixed + r.OpeningJournals;
        // Each count of faulty rows adds its own count. An inventory gap above 1 or implausible
        // gains add only 1 each, because they are single per-business findings.
        var outstanding = r.PartyMismatches + r.OverSettledInvoices + r.StockKeyMismatches + r.MoneyAccountMismatches + (Math.Abs(r.InventoryGlGap) > 1m ? 1 : 0) + r.OrphanMovements + (GainsImplausible(r) ? 1 : 0);
        // A business prints as clean only if nothing was repaired and nothing is outstanding. Any
        // repair or warning prints the detailed block.
        if (repaired == 0 && outstanding == 0)
        {
            log.WriteLine($"  ✓ {r.Name}: clean");
            return;
        }

        log.WriteLine($"  • {r.Name} ({r.BusinessId})");
        if (r.PurchasesCapped > 0)
            log.WriteLine($"      purchase bills with negative due: {r.PurchasesCapped} (return credit capped by ৳{r.PurchaseCapAmount:N2})");
        if (r.PaymentsAllocated > 0)
            log.WriteLine($"      unapplied payments settled: {r.PaymentsAllocated} → ৳{r.AmountAllocated:N2} across {r.DocumentsSettled} document(s)");
        if (r.StatusesFixed > 0)
            log.WriteLine($"      document statuses corrected: {r.StatusesFixed}");
        if (r.OpeningJournals > 0)
            log.WriteLine($"      opening balances posted to the ledger: {r.OpeningJournals} (৳{r.OpeningAmount:N2})");
        if (r.PartyMismatches > 0)
            log.WriteLine($"      ⚠ parties whose balance ≠ AR/AP ledger: {r.PartyMismatches} (Σ|gap| ৳{r.PartyMismatchTotal:N2})");
        if (r.OverSettledInvoices > 0)
            log.WriteLine($"      ⚠ invoices settled beyond their total: {r.OverSettledInvoices}");
        if (r.StockKeyMismatches > 0)
            log.WriteLine($"      ⚠ stock balances ≠ movement history: {r.StockKeyMismatches}");
        // Gaps of 1 or less either way are treated as rounding noise and are not reported.
        if (Math.Abs(r.InventoryGlGap) > 1m)
            log.WriteLine($"      ⚠ Inventory account vs stock value gap: ৳{r.InventoryGlGap:N2}");
        if (r.OrphanMovements > 0)
            log.WriteLine($"      ⚠ stock movements whose document does not exist: {r.OrphanMovements}");
        if (GainsImplausible(r))
            log.WriteLine($"      ⚠ count gains in profit ৳{r.CountGainsInProfit:N2} exceed all sales ৳{r.SalesRevenue:N2} — likely opening stock or a typo");

        if (r.MoneyAccountMismatches > 0)
            log.WriteLine($"      ⚠ cash/bank accounts whose balance ≠ their ledger: {r.MoneyAccountMismatches} (Σ|gap| ৳{r.MoneyAccountGap:N2})");
    }

    internal static async Task<Result<BusinessReport>> RepairOneAsync(
        AppDbContext db, IJournalService journal,
        Guid businessId, string name, bool apply, CancellationToken ct)
    {
        // One transaction per business; a dry run leaves it uncommitted.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Set before any query below; presumably the context's tenant filter reads it, so every
        // count and update afterwards is scoped to this business.
        db.CurrentBusinessId = businessId;

        // 1. Projections and allocations for rows already posted.
        var backfill = await journal.BackfillAsync(businessId, ct);
        // Returning here leaves the transaction uncommitted, so nothing from this business is
        // kept. The caller turns the failure into a report with an error and moves on to the next
        // business.
        if (!backfill.Success)
            return Result<BusinessReport>.Fail(backfill.ErrorCode!, backfill.ErrorMessage!);

        // 2. System accounts, codes and transaction types.
        var seeded = await journal.SeedAsync(businessId, ct);
        if (!seeded.Success)
            return Result<BusinessReport>.Fail(seeded.ErrorCode!, seeded.ErrorMessage!);

        // The backfill and seed only stage their changes. This save flushes them so the
        // opening-balance and allocation steps read the seeded accounts and types. Its row count
        // is reported as corrected statuses.
        var statusOnlyRepair = await db.SaveChangesAsync(ct);

        // Opening balances must reach the ledger before anything that
        // allocates against them.
        var openingsPosted = await PostOpeningBalancesAsync(db, journal, businessId, ct);

        // Runs after the backfills above, so every unapplied payment is
        // already present.
        var applied = await journal.ApplyUnappliedAsync(businessId, ct);

        // The corrected-row total combines the seed/backfill save, posted openings and references
        // fixed while applying payments.
        var extraRows = statusOnlyRepair + openingsPosted.Count + applied.ReferencesFixed;

        // 3. Sanity: per-party sub-ledger = stored balance.
        var (gapSum, gapCount) = await PartyBalanceGapAsync(db, businessId, ct);

        // Movement-level Inventory reconciliation.
        var (keyDrift, glGap) = await InventoryReconciliationAsync(db, businessId, ct);
        var orphans = await OrphanMovementsAsync(db, businessId, ct);
        var gains = await Totals.CountGainsAsync(businessId, db, ct);

        // Cash/bank balances against their own ledger.
        var (moneyMismatches, moneyGap) = await MoneyAccountGapAsync(db, businessId, ct);

        // The two invoice kinds use different tolerances: sales counts only below -0.01, purchases
        // below -0.005. A purchase at -0.008 is flagged, but a sales invoice at the same value is
        // not.
        var overSettled = await db.SalesInvoices
            .Where(i => i.OpenDue < -0.01m)
            .Select(i => i.Id)
            .CountAsync(ct)
        + await db.PurchaseInvoices
            .Where(i => i.OpenDue < -0.005m)
            .Select(i => i.Id)
            .CountAsync(ct);

        // This counts purchase invoices the context is tracking as modified at this point. That
        // covers the bills whose negative due was capped during backfill. It is read before
        // commit, so a dry run reports the same number.
        var capped = db.ChangeTracker.Entries<PurchaseInvoice>()
                         .Count(e => e.State == Microsoft.EntityFrameworkCore.EntityState.Modified);

        // On a dry run the transaction is never committed. Disposing it on return discards every
        // staged write, yet the report still shows what would have changed.
        if (apply)
        {
            if (gains is not null)
            {
                // Count-gain rows are added to the corrected-status total only when committing. A
                // dry run therefore reports a smaller StatusesFixed than the matching apply run.
                extraRows += gains.Rows;
            }

            await tx.CommitAsync(ct);
        }
        // Payments and documents settled combine expense-payment backfill with general unapplied
        // allocation. With no gains data, both profit figures fall back to 0, so the gains warning
        // cannot fire.
        return Result<BusinessReport>.Ok(new BusinessReport(
            businessId, name,
            PurchasesCapped: capped,
            PurchaseCapAmount: backfill.Purchases.CappedAmount,
            PaymentsAllocated: backfill.ExpensePayments.Count + applied.PaymentsAllocated,
            AmountAllocated: backfill.ExpensePayments.Amount + applied.AmountAllocated,
            DocumentsSettled: backfill.ExpensePayments.Documents + applied.DocumentsSettled,
            StatusesFixed: extraRows,
            OpeningJournals: openingsPosted.Count,
            OpeningAmount: openingsPosted.Amount,
            PartyMismatches: gapCount,
            PartyMismatchTotal: gapSum,
            OverSettledInvoices: overSettled,
            StockKeyMismatches: keyDrift,
            InventoryGlGap: glGap,
            MoneyAccountMismatches: moneyMismatches,
            MoneyAccountGap: moneyGap,
            Error: null,
            OrphanMovements: orphans,
            CountGainsInProfit: gains is null ? 0m : gains.InProfit,
            SalesRevenue: gains is null ? 0m : gains.OutProfit));
    }

    /// <param name="OrphanMovements">
    /// Movements whose source document no longer exists.
    /// </param>
    public sealed record BusinessReport(
        Guid BusinessId, string Name,
        int PurchasesCapped, decimal PurchaseCapAmount,
        int PaymentsAllocated, decimal AmountAllocated, int DocumentsSettled,
        int StatusesFixed,
        int OpeningJournals, decimal OpeningAmount,
        int PartyMismatches, decimal PartyMismatchTotal, int OverSettledInvoices,
        int StockKeyMismatches, decimal InventoryGlGap,
        int MoneyAccountMismatches, decimal MoneyAccountGap,
        string? Error, int OrphanMovements = 0,
        decimal CountGainsInProfit = 0m, decimal SalesRevenue = 0m);
}
