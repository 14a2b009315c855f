/*
 * Builds the settlement plan for a van trip from the stock still held in the van's warehouse and
 * the trip's sales. PlanAsync checks the returned and damaged quantities against that stock and
 * treats whatever is neither returned nor damaged as missing goods, valued at moving average cost.
 * It then works out the commission from the sales totals that SalesOfAsync gathers. All reads are
 * untracked, so building a plan changes nothing in the database.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Van-sales trips and their reconciliation.</summary>
public sealed partial class VanTripService : IVanTripService
{
    private async Task<Result<SettlePlan>> PlanAsync(VanTrip trip, SettleVanTrip input, CancellationToken ct)
    {
        if (input.DepositAmount < 0) return Error.Validation("The deposit can't be negative.");
        if (input.CommissionPercent is < 0 or > 100) return Error.Validation("Commission must be between 0 and 100%.");
        // A null Returned or Damaged list counts as empty, here and in the lines below.
        if ((input.Returned ?? []).Concat(input.Damaged ?? []).Any(l => l.QtyBase < 0)) return Error.Validation("Quantities can't be negative.");

        // What's left in the van: the trip's balances, at what they cost.
        var left = await _db.StockBalances.AsNoTracking()
            .Where(b => b.WarehouseId == trip.VanWarehouseId && b.QtyBase > 0)
            .GroupBy(b => new { b.ProductId, b.VariantId })
            .Select(g => new { g.Key.ProductId, g.Key.VariantId, Qty = g.Sum(x => x.QtyBase), Value = g.Sum(x => x.QtyBase * x.MovingAvgCost) })
            .ToListAsync(ct);

        // Can't return or write off more than was loaded, per item.
        foreach (var g in (input.Returned ?? []).Concat(input.Damaged ?? []).GroupBy(l => (l.ProductId, l.VariantId)))
        {
            // Returned and damaged lines for the same product and variant are checked together. An
            // item with no positive balance in the van gives inVan 0, so any positive quantity for
            // it is rejected. The 0.0001 tolerance lets tiny decimal differences pass.
            var inVan = left.Where(x => x.ProductId == g.Key.ProductId && x.VariantId == g.Key.VariantId).Sum(x => x.Qty);
            if (g.Sum(l => l.QtyBase) > inVan + 0.0001m) return Error.Validation("More is being returned and written off than is in the van for one of the items.");
        }

        var sold = new List<(Guid ProductId, Guid? VariantId, decimal Loaded, decimal Returned, decimal Damaged, decimal Remaining, decimal AvgCost)>();
        foreach (var x in left)
        {
            var r = (input.Returned ?? []).Where(l => l.ProductId == x.ProductId && l.VariantId == x.VariantId).Sum(l => l.QtyBase);
            var d = (input.Damaged ?? []).Where(l => l.ProductId == x.ProductId && l.VariantId == x.VariantId).Sum(l => l.QtyBase);
            // For example, with 10 left in the van, 6 returned and 3 damaged, 1 is missing. Items
            // with nothing remaining are not listed. AvgCost is the quantity-weighted average over
            // the item's balance rows.
            var remaining = Math.Round(x.Qty - r - d, 4);
            if (remaining <= 0) continue;
            sold.Add((x.ProductId, x.VariantId, x.Qty, r, d, remaining, x.Qty > 0 ? x.Value / x.Qty : 0));
        }

        var ids = sold.Select(s => s.ProductId).Distinct().ToList();
        // IgnoreQueryFilters drops the global filters, so the current business is filtered for by
        // hand. The unit shown is the symbol of the product's base unit.
        var names = await _db.Products.AsNoTracking().IgnoreQueryFilters()
            .Where(z => z.BusinessId == _db.CurrentBusinessId)
            .Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, Unit = _db.Units.Where(u => u.Id == p.BaseUnitId).Select(u => u.Symbol).FirstOrDefault() })
            .ToDictionaryAsync(p => p.Id, ct);
        var vIds = sold.Where(s => s.VariantId != null).Select(s => s.VariantId!.Value).ToList();
        var vNames = await _db.ProductVariants.AsNoTracking().IgnoreQueryFilters()
            .Where(z => z.BusinessId == _db.CurrentBusinessId)
            .Where(v => vIds.Contains(v.Id))
            .ToDictionaryAsync(v => v.Id, v => v.VariantName, ct);

        // The name is the product name, followed by " — " and the variant name when one is found,
        // or empty when the product isn't found. Value is rounded to cents away from zero, so 1.5
        // at 3.333 gives 4.9995, which becomes 5.00.
        var missing = sold.Select(s => new VanMissingItemDto(s.ProductId, s.VariantId,
                names.TryGetValue(s.ProductId, out var p) ? p.Name + (s.VariantId is { } v && vNames.TryGetValue(v, out var vn) ? " — " + vn : "") : "",
                names.TryGetValue(s.ProductId, out var p2) ? p2.Unit ?? "" : "", s.Loaded, s.Returned, s.Damaged, s.Remaining, s.AvgCost,
                Math.Round(s.Remaining * s.AvgCost, 2, MidpointRounding.AwayFromZero)))
            .OrderBy(m => m.Name).ToList();

        var settings = await _db.BusinessSettings.AsNoTracking()
            .Where(x => x.Key == "vanTrips.missingGoods" || x.Key == "vanTrips.commissionBasis")
            .ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        // Values given in the input win over the business settings. A missing setting key passes
        // null to VanSettleRules.
        var missingGoods = input.MissingGoods ?? VanSettleRules.MissingGoodsOf(settings.GetValueOrDefault("vanTrips.missingGoods"));
        var basis = input.CommissionBasis ?? VanSettleRules.BasisOf(settings.GetValueOrDefault("vanTrips.commissionBasis"));

        var s2 = await SalesOfAsync(trip, ct);
        // On the Collected basis, the lower of collected and net is used, so overpayments don't
        // raise the commission. A negative net is clamped to zero. For example, net 1000,
        // collected 700 and 5% give a commission of 35.00.
        var eligible = Math.Max(0, basis == VanCommissionBasis.Collected ? Math.Min(s2.Collected, s2.Net) : s2.Net);
        var commission = Math.Round(eligible * input.CommissionPercent / 100m, 2, MidpointRounding.AwayFromZero);

        // The total missing value is the sum of the per-item values, which were already rounded.
        return Result.Success(new SettlePlan(missing, missing.Sum(m => m.Value), missingGoods, basis, eligible, commission, s2));
    }

    /// <summary>
    /// What the van sold on this trip: the bills from its store since the trip began (up to its
    /// settlement), their net, what was collected, and the quantities sold.
    /// </summary>
    private async Task<TripSales> SalesOfAsync(VanTrip trip, CancellationToken ct)
    {
        // This query is not run here. It is reused as the source for both the totals and the line
        // subquery. Once a trip is settled, bills created after settlement are excluded.
        var bills = _db.SalesInvoices.AsNoTracking()
            .Where(i => i.WarehouseId == trip.VanWarehouseId && i.Date >= trip.Date && i.Status != DocumentStatus.Cancelled
                        && (trip.SettledAtUtc == null || i.CreatedAtUtc <= trip.SettledAtUtc));
        // Grouping on a constant gets all three aggregates in one query. When there are no bills,
        // the result is null, and the line at the end turns that into zeros.
        var totals = await bills.GroupBy(_ => 1)
            .Select(g => new { Net = g.Sum(i => i.GrandTotal - i.ReturnedTotal), Collected = g.Sum(i => i.PaidAmount), Bills = g.Count() })
            .FirstOrDefaultAsync(ct);
        // Lines are limited to the trip's bills through a subquery on the same bills query.
        var sold = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => bills.Any(i => i.Id == l.SalesInvoiceId))
            .GroupBy(l => new { l.ProductId, l.VariantId })
            .Select(g => new { g.Key.ProductId, g.Key.VariantId, Qty = g.Sum(l => l.QtyBase) })
            .ToListAsync(ct);
        return new TripSales(totals?.Net ?? 0m, totals?.Collected ?? 0m, totals?.Bills ?? 0,
            sold.ToDictionary(x => (x.ProductId, x.VariantId), x => x.Qty));
    }
}
