/*
 * Builds a discount report for an inclusive date range. Non-cancelled sales invoices and purchases
 * that have a positive discount are each summed by party, filtered by the branch in _branch when
 * one is set. The two sums are merged into one row per party, named from the party list, ordered
 * by combined discount, and totalled.
 */
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Отчёты. Все запросы с AsNoTracking и инвариантом веток.
/// </summary>
public sealed partial class ReportService : IReportService
{
    public async Task<DiscountReport> DiscountReportAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Awaited before the queries, which filter on _branch.
        await ScopeBranchAsync(ct);

        // Both bounds are inclusive, so a one-day report uses the same date for from and to.
        var lo = from;
        var hi = to;

        // Фактические продажи с ненулевой скидкой (фильтр по дате, NoTracking).
        var salesByParty = await _db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(i => i.Date >= lo && i.Date <= hi && i.Status != DocumentStatus.Cancelled && i.DiscountTotal > 0)
            .GroupBy(i => i.PartyId)
            .Select(g => new { PartyId = g.Key, Disc = g.Sum(x => x.DiscountTotal) })
            .ToListAsync(ct);

        // Фактические закупки с ненулевой скидкой (фильтр по дате, NoTracking).
        var purchByParty = await _db.Purchases.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(b => b.Date >= lo && b.Date <= hi && b.Status != DocumentStatus.Cancelled && b.DiscountTotal > 0)
            .GroupBy(b => b.PartyId)
            .Select(g => new { PartyId = g.Key, Disc = g.Sum(x => x.DiscountTotal) })
            .ToListAsync(ct);

        // Имена контрагентов (PartiesForDocuments)
        var names = await _db.PartiesForDocuments.AsNoTracking()
            .Select(p => new { p.Id, p.Name })
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);

        var byParty = new Dictionary<Guid, (decimal s, decimal p)>();
        // Sales go in first with a zero purchase part, so each party appears once even when it has
        // both kinds of document.
        foreach (var x in salesByParty) byParty[x.PartyId] = (x.Disc, 0m);
        foreach (var x in purchByParty)
        {
            // For a purchase-only party, TryGetValue leaves cur as (0, 0), so its sales part stays
            // zero. For example, sales of 50 and purchases of 20 give (50, 20), while purchases of
            // 30 alone give (0, 30).
            byParty.TryGetValue(x.PartyId, out var cur);
            byParty[x.PartyId] = (cur.s, x.Disc);
        }

        // Parties with no known name get "—". With the example above, the row totalling 70 sorts
        // before the row totalling 30.
        var rows = byParty
            .Select(kv => new DiscountRow(kv.Key, names.GetValueOrDefault(kv.Key, "—"), kv.Value.s, kv.Value.p, kv.Value.s + kv.Value.p))
            .OrderByDescending(x => x.Total)
            .ToList();

        // The grand totals are summed from the rows, so they match the per-party figures.
        return new DiscountReport(from, to, rows, rows.Sum(x => x.SalesDiscount), rows.Sum(x => x.PurchaseDiscount));
    }
}
