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
