using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BusinessPlatform.Application.Hardware;
using BusinessPlatform.Domain.Hardware;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class HardwareService : IHardwareService
{
    /// <summary>
    /// Reversed bounds are swapped rather than rejected, and the returned from/to reflect the
    /// swapped order.
    /// </summary>
    /// <summary>The plans a software line can be sold on, in the order the store shows them.</summary>
    public async Task<IReadOnlyList<HardwarePlanOptionDto>> PlanOptionsAsync(CancellationToken ct) =>
        await _db.Plans.AsNoTracking()
            .Where(p => p.IsActive)
            .OrderBy(p => p.DisplayOrder)
            .Select(p => new HardwarePlanOptionDto(p.Id, p.Code, p.Name))
            .ToListAsync(ct);

    public async Task<HardwareProfitReportDto> ProfitReportAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Calendar days interpreted at the local offset, converted to UTC for the filter.
        // `to` is inclusive → end is the start of the following day.
        if (to < from) (from, to) = (to, from);
        // From 2024-03-01 to 2024-03-31 at +02:00, the window runs from 2024-02-29 22:00 UTC up
        // to, but not including, 2024-03-31 22:00 UTC.
        var start = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue), LocalOffset).ToUniversalTime();
        var end = new DateTimeOffset(to.AddDays(1).ToDateTime(TimeOnly.MinValue), LocalOffset).ToUniversalTime();

        // A revenue report keys off the delivery date, not ClosedAtUtc.
        var delivered = _db.HardwareOrders.AsNoTracking()
            .Where(o => o.Status == HardwareOrderStatus.Delivered
                     && o.DeliveredAtUtc >= start && o.DeliveredAtUtc < end);

        // Only orders with complete cost and a recorded shipping cost count towards profit;
        // the rest are reported separately as pending.
        var totals = (await delivered.Where(o => o.CostComplete && o.ShippingCost != null)
            .GroupBy(_ => 1).Select(g => new
            {
                N = g.Count(),
                Revenue = g.Sum(o => o.Total),
                Goods = g.Sum(o => o.Subtotal),
                Delivery = g.Sum(o => o.DeliveryCharge),
                Cost = g.Sum(o => o.CostTotal),
                Shipping = g.Sum(o => o.ShippingCost ?? 0m),
            }).ToListAsync(ct)).FirstOrDefault();

        // The complement of the totals filter, so every delivered order in range lands in exactly
        // one of the two groups.
        var pending = (await delivered.Where(o => !o.CostComplete || o.ShippingCost == null)
            .GroupBy(_ => 1)
            .Select(g => new { N = g.Count(), Revenue = g.Sum(o => o.Total) })
            .ToListAsync(ct)).FirstOrDefault();

        // Shipping already paid on orders cancelled after dispatch is sunk cost, booked by close date.
        var cancelledShipping = await _db.HardwareOrders.AsNoTracking()
            .Where(o => o.Status == HardwareOrderStatus.Cancelled
                     && o.ShippedAtUtc != null
                     && o.ShippingCost > 0
                     && o.ClosedAtUtc >= start && o.ClosedAtUtc < end)
            .SumAsync(o => o.ShippingCost, ct) ?? 0m;

        // Repairs are keyed off resolution (ResolvedAtUtc), a different population from the orders above.
        var repairs = await _db.HardwareWarrantyClaims.AsNoTracking()
            .Where(c => c.RepairCost > 0 && c.ResolvedAtUtc >= start && c.ResolvedAtUtc < end)
            .Select(c => c.RepairCost)
            .SumAsync(ct);

        // Per-item lines use the same population as the totals (cost complete, shipping recorded),
        // so their revenue and cost sums match the header figures. Lines with neither a product
        // nor a bundle id fall into one group per kind under Guid.Empty.
        var overheads = await _db.HardwareOrderLines.AsNoTracking()
            .Where(l => delivered.Any(o => o.Id == l.OrderId
                            && o.CostComplete
                            && o.ShippingCost != null))
            .GroupBy(l => new { l.Kind, ItemId = l.ProductId ?? l.BundleId ?? Guid.Empty })
            .Select(g => new
            {
                g.Key.Kind,
                g.Key.ItemId,
                Name = g.Max(l => l.Name),
                Units = g.Sum(l => l.Quantity),
                Revenue = g.Sum(l => l.LineTotal),
                Cost = g.Sum(l => l.CostTotal),
            })
            .ToListAsync(ct);

        // Shelf stock valued at cost and at price; NoCost counts products without a cost price.
        var stock = (await _db.HardwareProducts.AsNoTracking()
            .Where(p => p.StockOnHand > 0)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Units = g.Sum(p => p.StockOnHand),
                AtCost = g.Sum(p => (decimal)p.StockOnHand * p.CostPrice),
                AtPrice = g.Sum(p => (decimal)p.StockOnHand * p.Price),
                NoCost = g.Count(p => p.CostPrice == 0m),
            }).ToListAsync(ct)).FirstOrDefault();

        // Each aggregate is null when its filter matches no rows (FirstOrDefault over an empty
        // grouping), so every figure falls back to zero.
        var machinesRevenue = totals?.Revenue ?? 0m;
        var goodsRevenue = totals?.Goods ?? 0m;
        var machinesCost = totals?.Cost ?? 0m;
        // Shipping on delivered orders and shipping lost on cancelled ones are both charged to the
        // period, even though the two are booked by different dates.
        var activity = (totals?.Shipping ?? 0m) + cancelledShipping;

        // Highest profit first, with ties broken by name so the order stays stable between runs.
        var lines = overheads
            .Select(l => new HardwareProfitLineDto(l.Kind, l.ItemId, l.Name, l.Units, l.Revenue, l.Cost, l.Revenue - l.Cost))
            .OrderByDescending(l => l.Profit).ThenBy(l => l.Name)
            .ToList();

        // Goods margin subtracts all cost from goods revenue alone, while net profit starts from
        // full revenue including delivery charges and also deducts shipping and repairs.
        return new HardwareProfitReportDto(
            from,
            to,
            totals?.N ?? 0,
            machinesRevenue,
            goodsRevenue,
            totals?.Delivery ?? 0m,
            machinesCost,
            activity,
            repairs,
            goodsRevenue - machinesCost,
            machinesRevenue - machinesCost - activity - repairs,
            pending?.N ?? 0,
            pending?.Revenue ?? 0m,
            stock?.Units ?? 0,
            HardwarePricing.Round(stock?.AtCost ?? 0m),
            HardwarePricing.Round(stock?.AtPrice ?? 0m),
            stock?.NoCost ?? 0,
            lines);
    }
}
