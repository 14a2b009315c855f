/*
 * Builds a product performance report from completed orders whose expected delivery date, or UTC
 * creation date when none is set, falls within an inclusive range. Each order's items are stored
 * as JSON and are parsed here into per-item sales. These are grouped by product and the order's
 * supplier to get sale count, revenue and average unit price. For each product it then picks the
 * highest- and lowest-earning supplier, looks up product and supplier names, and sorts rows by the
 * requested key.
 */
using System.Text.Json;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    public async Task<ProductPerformanceReport> GetProductPerformanceAsync(
        DateOnly from,
        DateOnly to,
        ProductPerformanceSort sortBy,
        CancellationToken ct)
    {
        // Load completed order items for completed orders within period
        var oq = _db.OrdersQuery();
        // Both bounds are inclusive, and only the ID, supplier and raw item JSON are loaded, since
        // parsing happens in memory below.
        var orders = await oq
            .Where(o => o.Status == OrderStatus.Completed
                        && (o.ExpectedDeliveryDate ?? DateOnly.FromDateTime(o.CreatedAtUtc.UtcDateTime)) >= from
                        && (o.ExpectedDeliveryDate ?? DateOnly.FromDateTime(o.CreatedAtUtc.UtcDateTime)) <= to)
            .Select(o => new
            {
                o.Id,
                SupplierId = (Guid?)o.SupplierId,
                ItemsJson = o.ItemsConfigJson
            })
            .ToListAsync(ct);

        // One entry per order item; SupplierId comes from the order, so all items of an order
        // share it.
        var sales = new List<(Guid ProductId, Guid? SupplierId, decimal Total, decimal Qty)>();

        foreach (var o in orders)
        {
            // Orders with no item JSON add no sales.
            if (string.IsNullOrWhiteSpace(o.ItemsJson)) continue;

            try
            {
                using var doc = JsonDocument.Parse(o.ItemsJson);
                // A JSON root that is not an array is skipped, and malformed JSON is caught below,
                // so one bad order never fails the whole report.
                if (doc.RootElement.ValueKind != JsonValueKind.Array) continue;

                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    if (!el.TryGetProperty("productId", out var pId)) continue;
                    // Items whose productId is missing, not a string, or not a GUID are dropped
                    // entirely.
                    if (pId.ValueKind != JsonValueKind.String || !Guid.TryParse(pId.GetString(), out var productId)) continue;

                    // A missing, non-numeric or non-decimal quantity or price becomes 0, so the
                    // item still counts as a sale; for example, quantity 3 with no price gives
                    // subtotal 0 and Qty 3.
                    var qty = el.TryGetProperty("quantity", out var qEl) && qEl.ValueKind == JsonValueKind.Number && qEl.TryGetDecimal(out var q) ? q : 0m;
                    var price = el.TryGetProperty("price", out var pEl) && pEl.ValueKind == JsonValueKind.Number && pEl.TryGetDecimal(out var pr) ? pr : 0m;
                    var subtotal = qty * price;

                    sales.Add((productId, o.SupplierId, subtotal, qty));
                }
            }
            catch (JsonException)
            {
                continue;
            }
        }

        // Group by ProductId + SupplierId (nullable)
        var grouped = sales
            .GroupBy(x => new { x.ProductId, x.SupplierId })
            .Select(g => new
            {
                g.Key.ProductId,
                g.Key.SupplierId,
                SaleCount = g.Count(),
                TotalRevenue = g.Sum(x => x.Total),
                AvgUnitPrice = g.Sum(x => x.Qty) == 0 ? 0m : g.Sum(x => x.Total) / g.Sum(x => x.Qty)
            })
            .OrderBy(x => x.TotalRevenue)
            .ToList();

        // Best/Worst per product (prefer supplier-specific, fallback first row if all nulls)
        var bestWorstByProduct = new Dictionary<Guid, (string Best, string Worst)>();
        var byProduct = grouped.GroupBy(x => x.ProductId);
        foreach (var g in byProduct)
        {
            // Ranking ignores rows with no supplier; for example, supplier A at 500, B at 200 and
            // no supplier at 900 gives best A and worst B, and a single supplier is both.
            var ordered = g.OrderByDescending(x => x.TotalRevenue).ToList();
            var best = ordered.FirstOrDefault(x => x.SupplierId != null);
            var worst = ordered.Where(x => x.SupplierId != null).OrderBy(x => x.TotalRevenue).FirstOrDefault();
            // Only reached when every row of the product has no supplier; the values then come
            // from its top-revenue row.
            if (best is null && worst is null)
            {
                var anyRow = ordered.FirstOrDefault();
                bestWorstByProduct[g.Key] = (anyRow?.SupplierId.ToString() ?? "—", anyRow?.SupplierId.ToString() ?? "—");
            }
            else
            {
                bestWorstByProduct[g.Key] = (best?.SupplierId.ToString() ?? "—", worst?.SupplierId.ToString() ?? "—");
            }
        }

        // These ID lists drive the name lookups, and rows without a supplier are left out of
        // supplierIds.
        var productIds = grouped.Select(g => g.ProductId).Distinct().ToList();
        var supplierIds = grouped.Where(g => g.SupplierId != null).Select(g => g.SupplierId!.Value).Distinct().ToList();

        // The product query is skipped when there are no sales at all.
        var productNames = productIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.ProductCatalogItems
                .Where(x => productIds.Contains(x.Id))
                .Select(x => new { x.Id, x.Name })
                .ToDictionaryAsync(x => x.Id, x => x.Name, ct);

        // ToDictionary runs this query synchronously, without the cancellation token.
        var supplierNames = _db.SupplierProfilesQuery.Where(s => supplierIds.Contains(s.Id))
            .Select(s => new { s.Id, s.CompanyName })
            .ToDictionary(s => s.Id, s => s.CompanyName);

        // Names absent from the lookups become null, while rows with no supplier show "—"; the
        // best/worst lookup always has an entry, because it was filled from the same groups.
        var rows = grouped.Select(g => new ProductPerformanceRow(
            g.ProductId,
            productNames.TryGetValue(g.ProductId, out var n) ? n : null,
            g.SupplierId,
            g.SupplierId is null ? "—" : supplierNames.TryGetValue(g.SupplierId!.Value, out var sn) ? sn : null,
            g.SaleCount,
            g.TotalRevenue,
            g.AvgUnitPrice,
            bestWorstByProduct[g.ProductId].Best,
            bestWorstByProduct[g.ProductId].Worst
        )).ToList();

        // Revenue, sale count and average price sort descending, and any other value sorts by
        // product name ascending.
        rows = sortBy switch
        {
            ProductPerformanceSort.Revenue => rows.OrderByDescending(r => r.TotalRevenue).ToList(),
            ProductPerformanceSort.SaleCount => rows.OrderByDescending(r => r.SaleCount).ToList(),
            ProductPerformanceSort.AvgPrice => rows.OrderByDescending(r => r.AvgUnitPrice).ToList(),
            _ => rows.OrderBy(r => r.ProductName).ToList()
        };

        return new ProductPerformanceReport(rows);
    }
}
