/*
 * Builds the consignment lot list. The filters run in the database, and each matching lot is
 * loaded with its sale lines and consignment lines. Quantities, gross revenue and the matching
 * settlement record are then computed in memory. Consignor names and settlement records come from
 * two separate queries and are matched to the lots by id.
 */
using BusinessPlatform.Application;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Application.PriceCategories;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.PriceCategories;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Hubs;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// EF Core-сервис комиссионной торговли.
/// </summary>
public sealed partial class ConsignmentService(
    TradeDbContext db, IClock clock, IHubContext<NotificationHub> hub) : IConsignmentService
{
    /// <summary>Список партий; в строке — принято, продано, остаток, выручка и выплата комитенту.</summary>
    public async Task<IReadOnlyList<LotListItem>> ListLotsAsync(
        LotListQuery? query = null, CancellationToken ct = default)
    {
        // No tracking is used because the lots are only read and turned into list items. Nothing
        // loaded here is saved back.
        IQueryable<ConsignmentLot> q = db.ConsignmentLots.AsNoTracking();
        if (query is not null)
        {
            if (query.DateFrom is { } from) q = q.Where(l => l.Date >= from);
            if (query.DateTo is { } to) q = q.Where(l => l.Date <= to);
            // An empty number string is skipped, so it does not narrow the list. A non-empty
            // string matches any lot whose number contains it.
            if (query.Number is { Length: > 0 } num) q = q.Where(l => l.Number.Contains(num));
            if (query.ConsignorPartyId is { } cp) q = q.Where(l => l.ConsignorPartyId == cp);
            // A lot matches if any line of any of its consignment documents refers to the good.
            if (query.GoodId is { } g)
                q = q.Where(l => l.Consignments.Any(c => c.Lines.Any(cl => cl.GoodId == g)));
            if (query.Status is { } st) q = q.Where(l => l.Status == st);
            // Each sum is cast to a nullable decimal so the SQL aggregate can return null for a
            // lot with no lines. For example, received 10, sold 6, returned 1 and wasted 3 gives
            // 0, so the lot counts as sold out and passes this filter but not the Remaining one.
            if (query.RemainderFilter == RemainderFilter.Sold)
                q = q.Where(l => !(l.Consignments.SelectMany(c => c.Lines).Sum(cl => (decimal?)cl.QuantityReceived)
                                 - l.Consignments.SelectMany(c => c.Lines).Sum(cl => (decimal?)cl.QuantitySold)
                                 - l.Consignments.SelectMany(c => c.Lines).Sum(cl => (decimal?)cl.QuantityReturned)
                                 - l.Consignments.SelectMany(c => c.Lines).Sum(cl => (decimal?)cl.QuantityWasted) > 0));
            else if (query.RemainderFilter == RemainderFilter.Remaining)
                q = q.Where(l => l.Consignments.SelectMany(c => c.Lines).Sum(cl => (decimal?)cl.QuantityReceived)
                               - l.Consignments.SelectMany(c => c.Lines).Sum(cl => (decimal?)cl.QuantitySold)
                               - l.Consignments.SelectMany(c => c.Lines).Sum(cl => (decimal?)cl.QuantityReturned)
                               - l.Consignments.SelectMany(c => c.Lines).Sum(cl => (decimal?)cl.QuantityWasted) > 0);
        }

        // Both includes are needed because all totals below are summed in memory from these
        // collections. Results are ordered newest date first, then by number descending.
        var lots = await q
            .Include(l => l.ConsignmentSales).ThenInclude(s => s.Lines)
            .Include(l => l.Consignments).ThenInclude(c => c.Lines)
            .OrderByDescending(l => l.Date)
            .ThenByDescending(l => l.Number)
            .ToListAsync(ct);

        // A consignor with no matching party row gets an empty name in the result.
        var consignorIds = lots.Select(l => l.ConsignorPartyId).Distinct().ToArray();
        var names = await db.Parties.AsNoTracking()
            .Where(p => consignorIds.Contains(p.Id)).Select(p => new { p.Id, p.Name })
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        // Валовая выручка партии — сумма реализаций, ссылающихся на неё.
        var allSaleLines = lots.SelectMany(l => l.ConsignmentSales).SelectMany(s => s.Lines).ToList();
        // Sale lines are grouped by their own lot id, not by the sale they belong to. A lot with
        // no sale lines gets a gross of 0 from the default lookup.
        var gross = allSaleLines
            .GroupBy(sl => sl.ConsignmentLotId)
            .ToDictionary(g => g.Key, g => g.Sum(sl => sl.LineSum));

        // остаток/проданное по партии — сумма по lot-строкам накладных.
        var qty = lots.ToDictionary(l => l.Id, l => new
        {
            LotId = l.Id,
            Received = l.Consignments.SelectMany(c => c.Lines).Sum(cl => cl.QuantityReceived),
            Sold = l.Consignments.SelectMany(c => c.Lines).Sum(cl => cl.QuantitySold),
            Returned = l.Consignments.SelectMany(c => c.Lines).Sum(cl => cl.QuantityReturned),
            Wasted = l.Consignments.SelectMany(c => c.Lines).Sum(cl => cl.QuantityWasted)
        });

        // выплата по партии (для значка «выплачена» в списке).
        var pattis = await db.Pattis.AsNoTracking()
            .Where(p => p.SalesShareAmount > 0 && p.CommissionPayout == 0)
            .Select(p => new { p.Id, p.ConsignmentLotId, p.Number })
            .ToListAsync(ct);

        // Remainder is received minus sold, returned and wasted, with the same formula as the
        // database filter. For example, 10, 4, 1 and 0 gives 5.
        return lots.Select(l =>
        {
            var q0 = qty.GetValueOrDefault(l.Id);
            // Only records with a positive sales share and a zero commission payout were loaded.
            // The first of these that matches the lot is taken, and the search scans the whole
            // list once for each lot.
            var patti = pattis.FirstOrDefault(p => p.ConsignmentLotId == l.Id);
            return new LotListItem(
                l.Id, l.Number, l.ConsignorPartyId,
                names.GetValueOrDefault(l.ConsignorPartyId, ""),
                l.Date, l.Status,
                q0?.Received ?? 0m, q0?.Sold ?? 0m, q0 == null ? 0m : q0.Received - q0.Sold - q0.Returned - q0.Wasted,
                gross.GetValueOrDefault(l.Id),
                patti?.Id, patti?.Number,
                l.Note);
        }).ToList();
    }
}
