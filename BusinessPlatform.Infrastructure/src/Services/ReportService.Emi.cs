/*
 * Builds the financed-sale (EMI) report for a date window. It loads the non-draft, non-cancelled
 * financed invoices dated in the window and the incoming payments allocated to financed invoices
 * in that window. It then fetches every involved party's name in one lookup and adds a standing
 * summary from EmiLedger as of the business date. ResolveTargetNumbersAsync separately maps
 * allocation target ids to document numbers.
 */
using BusinessPlatform.Application.Accounting;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// Grouping by target type runs one query per document table with an id list. Ids of an
    /// unhandled type match the empty branch, so they are simply absent from the result.
    /// </summary>
    private async Task<Dictionary<Guid, string>> ResolveTargetNumbersAsync(
        IEnumerable<(AllocationTargetType Type, Guid Id)> refs, CancellationToken ct)
    {
        var numbers = new Dictionary<Guid, string>();
        foreach (var group in refs.GroupBy(r => r.Type))
        {
            // Distinct keeps repeated references from inflating the query's id list.
            var ids = group.Select(r => r.Id).Distinct().ToList();
            var found = group.Key switch
            {
                AllocationTargetType.SalesInvoice => await _db.SalesInvoices.AsNoTracking()
                    .Where(x => ids.Contains(x.Id))
                    .Select(x => new { x.Id, x.Number })
                    .ToListAsync(ct),
                AllocationTargetType.Purchase => await _db.Purchases.AsNoTracking()
                    .Where(x => ids.Contains(x.Id))
                    .Select(x => new { x.Id, x.Number })
                    .ToListAsync(ct),
                AllocationTargetType.SalesReturn => await _db.SalesReturns.AsNoTracking()
                    .Where(x => ids.Contains(x.Id))
                    .Select(x => new { x.Id, x.Number })
                    .ToListAsync(ct),
                AllocationTargetType.PurchaseReturn => await _db.PurchaseReturns.AsNoTracking()
                    .Where(x => ids.Contains(x.Id))
                    .Select(x => new { x.Id, x.Number })
                    .ToListAsync(ct),
                _ => []
            };

            // Assigning through the indexer means an id returned under two types keeps the later
            // number instead of throwing.
            foreach (var row in found)
                numbers[row.Id] = row.Number;
        }
        return numbers;
    }


    public async Task<EmiReport> EmiAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        await ScopeBranchAsync(ct);
        // Today is used only for the standing summary below, not for the window filters.
        var today = (await BusinessClock.TodayAsync(_db, ct)).Date;
        // Financed sales made in the window, each with what is still open on it.
        var sales = await Invoices()
            .Where(i => i.EmiMonths != null && i.Status != DocumentStatus.Draft && i.Status != DocumentStatus.Cancelled
                && i.Date >= from && i.Date <= to)
            .OrderByDescending(i => i.Date)
            .Select(i => new { i.Id, i.Date, i.Number, i.PartyId, Months = i.EmiMonths!.Value, i.EmiMarkupPercent, i.EmiMarkup,
                i.EmiDownPayment, i.GrandTotal, Open = i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled })
            .ToListAsync(ct);
        // Instalments collected in the window on any financed sale.
        var collections = await _db.PaymentAllocations.AsNoTracking()
            .Where(a => a.TargetType == AllocationTargetType.SalesInvoice)
            .Join(LivePayments(from, to).Where(p => p.Direction == PaymentDirection.In), a => a.PaymentId, p => p.Id,
                (a, p) => new { p.Date, p.Number, p.PartyId, a.TargetDocumentId, a.AllocatedAmount })
            .Join(Invoices().Where(i => i.EmiMonths != null), x => x.TargetDocumentId, i => i.Id,
                (x, i) => new { x.Date, x.Number, x.PartyId, Invoice = i.Number, x.AllocatedAmount })
            .OrderBy(x => x.Date)
            .ToListAsync(ct);
        // Party ids from sales and collections are merged so names come back in a single query.
        // Collections without a party add nothing.
        var partyIds = sales.Select(s => s.PartyId).Concat(collections.Where(c => c.PartyId != null).Select(c => c.PartyId!.Value)).Distinct().ToList();
        var parties = await _db.PartiesForDocuments.AsNoTracking().Where(p => partyIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        // Cash price is the grand total minus the markup, and the financed amount is the grand
        // total minus the down payment. For example, a total of 1,100 with a markup of 100 and a
        // down payment of 200 gives a cash price of 1,000 and 900 financed. The open balance is
        // clamped at zero.
        var saleRows = sales.Select(s => new EmiSaleRow(s.Id, s.Date, s.Number, parties.GetValueOrDefault(s.PartyId, ""),
            s.Months, s.EmiMarkupPercent, s.GrandTotal - s.EmiMarkup, s.EmiMarkup, s.EmiDownPayment,
            s.GrandTotal - s.EmiDownPayment, Math.Max(0m, s.Open))).ToList();
        // An unknown party gives a null name here, but an empty string on sale rows.
        var collRows = collections.Select(c => new EmiCollectionRow(c.Date, c.Number,
            c.PartyId is { } p ? parties.GetValueOrDefault(p) : null, c.Invoice, c.AllocatedAmount)).ToList();
        // Standing is computed as of today, independent of from and to.
        var standing = EmiLedger.Summarize(await EmiLedger.LoadAsync(_db, _branch, today, true, ct), today);
        // Totals are summed from the built rows, so they cover only the window.
        return new EmiReport(from, to, saleRows, saleRows.Sum(r => r.CashPrice), saleRows.Sum(r => r.Markup),
            saleRows.Sum(r => r.DownPayment), saleRows.Sum(r => r.Financed), collRows, collRows.Sum(r => r.Amount), standing);
    }
}
