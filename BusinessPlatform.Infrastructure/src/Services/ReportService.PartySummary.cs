/*
 * Builds a per-party ledger summary for a date range. The filtered party list is loaded first,
 * then grouped queries over sales invoices, sales returns, purchases, purchase returns and
 * payments each produce a dictionary keyed by party id. Rows are assembled in memory by looking
 * each party up in those dictionaries, and the report totals are then taken from the dictionaries
 * and the rows.
 */
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;
namespace BusinessPlatform.Infrastructure.Services;

/// <summary>EF-Core implementation of <see cref="IReportService"/>, the party / document /
/// payment ledger. Six server queries run one after another over the parties in the requested
/// period, then per-party sales, sales-return, purchase, purchase-return and settled in/out totals
/// are stitched in memory. The balance columns are lifetime; only the [from..to] figures are
/// period-scoped.</summary>
public sealed partial class ReportService : IReportService
{
    public async Task<PartySummaryReport> PartySummaryAsync(PartyKind? kind, DateOnly from, DateOnly to,
        bool activeOnly, CancellationToken ct)
    {
        // A reversed range is swapped rather than rejected, so a caller passing the later date
        // first gets the same period, and the report echoes the corrected order.
        if (to < from) (from, to) = (to, from);

        var parties = _db.Parties.AsNoTracking().Where(p => !p.IsSystemWalkIn);
        if (activeOnly) parties = parties.Where(p => p.IsActive);
        // A Customer or Vendor filter also keeps parties of kind Both; a null kind or any other
        // value applies no kind filter.
        if (kind is PartyKind.Customer or PartyKind.Vendor)
            parties = parties.Where(p => p.Kind == kind || p.Kind == PartyKind.Both);

        var list = await parties.OrderBy(p => p.Name)
            .Select(p => new { p.Id, p.Name, p.Phone, p.Kind, p.IsActive, p.Balance }).ToListAsync(ct);
        // Returning early with empty rows and zero totals skips the five document and payment
        // queries.
        if (list.Count == 0)
            return new PartySummaryReport(from, to, kind, Array.Empty<PartySummaryRow>(), 0, 0, 0, 0, 0, 0, 0, 0);

        // Live (un-voided) documents inside the period, grouped per party server-side.
        var sales = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.Date >= from && i.Date <= to && i.Status != DocumentStatus.Voided)
            .GroupBy(i => i.PartyId)
            .Select(g => new { PartyId = g.Key, Count = g.Count(), Total = g.Sum(i => i.GrandTotal - i.ReimbursableTotal) })
            .ToDictionaryAsync(x => x.PartyId, ct);
        // Both return dictionaries map straight to a decimal total with no count, unlike sales and
        // purchases, which keep Count and Total.
        var salesReturns = await _db.SalesReturns.AsNoTracking()
            .Where(r => r.Date >= from && r.Date <= to && r.Status != DocumentStatus.Voided)
            .GroupBy(r => r.PartyId)
            .Select(g => new { PartyId = g.Key, Total = g.Sum(r => r.GrandTotal) })
            .ToDictionaryAsync(x => x.PartyId, x => x.Total, ct);
        var purchases = await _db.Purchases.AsNoTracking()
            .Where(p => p.Date >= from && p.Date <= to && p.Status != DocumentStatus.Voided)
            .GroupBy(p => p.PartyId)
            .Select(g => new { PartyId = g.Key, Count = g.Count(), Total = g.Sum(p => p.GrandTotal) })
            .ToDictionaryAsync(x => x.PartyId, ct);
        var purchaseReturns = await _db.PurchaseReturns.AsNoTracking()
            .Where(r => r.Date >= from && r.Date <= to && r.Status != DocumentStatus.Voided)
            .GroupBy(r => r.PartyId)
            .Select(g => new { PartyId = g.Key, Total = g.Sum(r => r.GrandTotal) })
            .ToDictionaryAsync(x => x.PartyId, x => x.Total, ct);
        // Payments with no party are dropped, and In and Out are split by direction inside one
        // grouped query, so one party can show In 300 and Out 50.
        var settled = await _db.Payments.AsNoTracking()
            .Where(p => p.PartyId != null && p.Date >= from && p.Date <= to && p.Status != DocumentStatus.Voided)
            .GroupBy(p => p.PartyId!.Value)
            .Select(g => new
            {
                PartyId = g.Key,
                In = g.Sum(p => p.Direction == PaymentDirection.In ? p.Amount : 0m),
                Out = g.Sum(p => p.Direction == PaymentDirection.Out ? p.Amount : 0m)
            })
            .ToDictionaryAsync(x => x.PartyId, ct);

        var rows = list.Select(p =>
        {
            // When a party has no matching group, TryGetValue leaves s, pu and f null, so the ?? 0
            // fallbacks apply, while sr and pr default to 0m.
            sales.TryGetValue(p.Id, out var s);
            salesReturns.TryGetValue(p.Id, out var sr);
            purchases.TryGetValue(p.Id, out var pu);
            purchaseReturns.TryGetValue(p.Id, out var pr);
            settled.TryGetValue(p.Id, out var f);
            // The lifetime balance is split by sign into two non-negative figures, e.g. 120 gives
            // 120 and 0, and -80 gives 0 and 80.
            return new PartySummaryRow(p.Id, p.Name, p.Phone, p.Kind, p.IsActive,
                s?.Count ?? 0, s?.Total ?? 0, sr, pu?.Count ?? 0, pu?.Total ?? 0, pr,
                f?.In ?? 0, f?.Out ?? 0, Math.Max(p.Balance, 0m), Math.Max(-p.Balance, 0m));
        }).ToList();

        // Document and payment totals are summed from the dictionaries, which hold every party
        // with activity in the period, while receivable and payable are summed from the built
        // rows.
        return new PartySummaryReport(from, to, kind, rows,
            TotalSales: sales.Values.Sum(s => s.Total),
            TotalSalesReturns: salesReturns.Values.Sum(),
            TotalPurchases: purchases.Values.Sum(p => p.Total),
            TotalPurchaseReturns: purchaseReturns.Values.Sum(),
            TotalReceived: settled.Values.Sum(s => s.In),
            TotalPaid: settled.Values.Sum(s => s.Out),
            TotalReceivable: rows.Sum(r => r.Receivable),
            TotalPayable: rows.Sum(r => r.Payable));
    }
}
