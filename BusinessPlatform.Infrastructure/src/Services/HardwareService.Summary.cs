/*
 * Reports hardware order counts per status with delivered revenue, and lists an order's
 * warranty-bearing products with their needed quantities. SummaryAsync runs two read-only queries:
 * one groups orders by status, the other sums delivered totals. GetInStockSerialServiceableAsync
 * takes per-product quantities from StockNeeds and filters products by those ids.
 */
using BusinessPlatform.Application.Hardware;

using BusinessPlatform.Domain.Hardware;

using BusinessPlatform.Domain.Common;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class HardwareService : IHardwareService
{
    public async Task<HardwareOrderSummaryDto> SummaryAsync(CancellationToken ct)
    {
        var counts = await _db.HardwareOrders.AsNoTracking()
            .GroupBy(o => o.Status)
            .Select(g => new { Key = g.Key, N = g.Count() })
            .ToListAsync(ct);

        int Get(HardwareOrderStatus s)
        {
            var row = counts.FirstOrDefault(c => c.Key == s);
            // Statuses without any orders produce no group row, so they report 0.
            return row?.N ?? 0;
        }

        // The cast to decimal? makes the sum null when nothing is delivered, which then becomes
        // 0m.
        var revenue = await _db.HardwareOrders.AsNoTracking()
            .Where(o => o.Status == HardwareOrderStatus.Delivered)
            .SumAsync(o => (decimal?)o.Total, ct) ?? 0m;

        return new HardwareOrderSummaryDto(
            Get(HardwareOrderStatus.Pending),
            Get(HardwareOrderStatus.Confirmed),
            Get(HardwareOrderStatus.Shipped),
            Get(HardwareOrderStatus.Delivered),
            Get(HardwareOrderStatus.Cancelled),
            Get(HardwareOrderStatus.Rejected),
            revenue);
    }

    public async Task<List<HardwareSerialNeedDto>> GetInStockSerialServiceableAsync(
        HardwareOrder order,
        CancellationToken ct)
    {
        var need = StockNeeds(order);
        var ids = need.Keys.ToList();
        // Products with WarrantyMonths of zero or less are dropped, so the result can be shorter
        // than the need map.
        var candidates = await _db.HardwareProducts.AsNoTracking()
            .Where(p => ids.Contains(p.Id) && p.WarrantyMonths > 0)
            .Select(p => new { p.Id, p.Name, p.WarrantyMonths })
            .ToListAsync(ct);

        // The need[p.Id] lookup cannot miss, because every candidate id came from need.Keys.
        return candidates
            .OrderBy(p => p.Name)
            .Select(p => new HardwareSerialNeedDto(
                p.Id,
                p.Name,
                need[p.Id],
                p.WarrantyMonths))
            .ToList();
    }
}
