/*
 * Builds three read-only reports from the db context: a paged list of stock movements, a stock
 * summary per product and warehouse, and a ranking of customers or suppliers by order totals.
 * Every query uses AsNoTracking, so the loaded entities are not change-tracked. The movement
 * report loads one page of movements, then fetches product, warehouse and source document details
 * in batched follow-up queries and joins them in memory into Reference and Who text. The summary
 * computes available quantity in SQL and attaches a base unit per product through a cache shared
 * by its two loops.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// Returns one page of stock movements, newest first, with names and document references filled
    /// in after the page is loaded.
    /// </summary>
    public async Task<PagedResult<StockMovementRow>> GetStockMovementsAsync(
        Guid? productId, Guid? warehouseId, StockMovementType? type, DateOnly? from, DateOnly? to,
        PageRequest page, CancellationToken ct)
    {
        IQueryable<StockMovement> query = db.Set<StockMovement>().AsNoTracking();
        // Each filter is applied only when its argument is given. The date bounds on the lines
        // below are both inclusive.
        if (productId is not null) query = query.Where(m => m.ProductId == productId);
        if (warehouseId is not null) query = query.Where(m => m.WarehouseId == warehouseId);
        if (type is not null) query = query.Where(m => m.Type == type);
        if (from is not null) query = query.Where(m => m.OccurredOn >= from);
        if (to is not null) query = query.Where(m => m.OccurredOn <= to);

        // The count runs on the filtered query before paging, so totalCount covers every matching
        // movement and not just this page.
        var totalCount = await query.CountAsync(ct);
        // Id breaks ties between movements on the same day, which keeps page boundaries stable.
        // For example, page 3 with a page size of 20 skips (3 - 1) * 20 = 40 rows and takes the
        // next 20.
        var rows = await query
            .OrderByDescending(m => m.OccurredOn).ThenByDescending(m => m.Id)
            .Skip((page.NormalizedPage - 1) * page.NormalizedPageSize)
            .Take(page.NormalizedPageSize)
            .Select(m => new StockMovementRow(
                m.Id, m.OccurredOn, m.Type.ToString(),
                m.ProductId, null!, m.WarehouseId, null!,
                m.Quantity, m.UnitCost, m.ReferenceType, m.ReferenceId, m.CreatedBy))
            .ToListAsync(ct);

        // Resolve product/warehouse names in two small follow-ups (no navigation to Product/Warehouse).
        var productIds = rows.Select(r => r.ProductId).Distinct().ToList();
        // Only the ids on this page are looked up, so each name query is bounded by the page size.
        var warehouseIds = rows.Select(r => r.WarehouseId).Distinct().ToList();
        var productNames = await db.Set<Product>().AsNoTracking()
            .Where(p => productIds.Contains(p.Id)).Select(p => new { p.Id, p.Name }).ToDictionaryAsync(x => x.Id, x => x.Name, ct);
        var warehouseNames = await db.Set<Warehouse>().AsNoTracking()
            .Where(w => warehouseIds.Contains(w.Id)).Select(w => new { w.Id, w.Name }).ToDictionaryAsync(x => x.Id, x => x.Name, ct);

        // Movement ids are bucketed by ReferenceType so that each document kind is resolved with
        // one batched query. Return types share a bucket with their forward type.
        var sales = rows.Where(r => r.ReferenceType == "sales_order" || r.ReferenceType == "sales_return").Select(r => r.ReferenceId!.Value).Distinct().ToList();
        var isn = rows.Where(r => r.ReferenceType == "invoice_sales_note" || r.ReferenceType == "invoice_sales_note_return").Select(r => r.ReferenceId!.Value).Distinct().ToList();
        var grns = rows.Where(r => r.ReferenceType == "goods_received_note" || r.ReferenceType == "goods_received_note_return").Select(r => r.ReferenceId!.Value).Distinct().ToList();
        var adjs = rows.Where(r => r.ReferenceType == "adjustment_note").Select(r => r.ReferenceId!.Value).Distinct().ToList();
        // salesMap maps a sales order id to the text printed after "SO #", and adjMap supplies an
        // adjustment's DocNumber, CreatedByKind and ApprovalId.
        var salesMap = await ResolveSalesOrdersAsync(sales, ct);
        var adjMap = await ResolveAdjustmentNotesAsync(adjs, ct);
        // Finds the invoice sales notes raised against the sales orders on this page, so a sales
        // order movement can also point to its note.
        var soIsn = await db.Set<InvoiceSalesNote>().AsNoTracking()
            .Where(n => sales.Contains((Guid)n.SalesOrderId))
            .Select(n => new { n.Id, SOrderId = (Guid)n.SalesOrderId })
            .ToListAsync(ct);
        // When a sales order has several notes, only the first one returned is kept.
        var soToIsn = soIsn.GroupBy(x => x.SOrderId).ToDictionary(g => g.Key, g => g.First().Id);
        var isnMap = await ResolveInvoiceSalesNotesAsync(isn.Concat(soIsn.Select(x => x.Id)).Distinct().ToList(), ct);
        // This second invoice sales note lookup supplies the doc number, the linked sales order
        // and the customer name. The lookup above also covers the notes of the listed sales
        // orders, which the "who" text reaches through soToIsn.
        var isn2Map = await db.Set<InvoiceSalesNote>().AsNoTracking()
            .Where(n => isn.Contains(n.Id))
            .Select(n => new { n.Id, n.DocNumber, SOrderId = (Guid?)n.SalesOrderId, CName = n.Customer!.Name })
            .ToDictionaryAsync(x => x.Id, x => new { x.DocNumber, x.SOrderId, x.CName }, ct);
        // Goods received notes carry a PurchaseOrderId. The purchase orders are then fetched in
        // one more query so the PO number can be appended.
        var grnMap = await db.Set<GoodsReceivedNote>().AsNoTracking()
            .Where(g => grns.Contains(g.Id))
            .Select(g => new { g.Id, g.DocNumber, g.PurchaseOrderId })
            .ToDictionaryAsync(x => x.Id, x => new { x.DocNumber, x.PurchaseOrderId }, ct);
        var po_ids = grnMap.Values.Select(x => x.PurchaseOrderId).Distinct().ToList();
        var poMap = await db.Set<PurchaseOrder>().AsNoTracking()
            .Where(p => po_ids.Contains(p.Id)).Select(p => new { p.Id, p.DocNumber })
            .ToDictionaryAsync(p => p.Id, p => p.DocNumber, ct);

        // The rows are rebuilt rather than edited in place, because StockMovementRow is changed
        // through with-expressions.
        var enriched = new List<StockMovementRow>(rows.Count);
        foreach (var r in rows)
        {
            // Builds the short reference text for each kind of document. When the referenced
            // document is not found, the result is null. For example, a goods received note whose
            // purchase order was found gives "GRN #<doc> · PO #<po>".
            string? reference = r.ReferenceType switch
            {
                "sales_order" => (salesMap.TryGetValue(r.ReferenceId!.Value, out var s) ? $"SO #{s}" : null),
                "sales_return" => (salesMap.TryGetValue(r.ReferenceId!.Value, out var sr) ? $"SO #{sr}" : null),
                "goods_received_note" => grnMap.TryGetValue(r.ReferenceId!.Value, out var g)
                    ? $"GRN #{g.DocNumber}" + (poMap.TryGetValue(g.PurchaseOrderId, out var po) ? $" · PO #{po}" : "")
                    : null,
                "goods_received_note_return" => grnMap.TryGetValue(r.ReferenceId!.Value, out var g2)
                    ? $"GRN #{g2.DocNumber}" + (poMap.TryGetValue(g2.PurchaseOrderId, out var po2) ? $" · PO #{po2}" : "")
                    : null,
                "invoice_sales_note" => isn2Map.TryGetValue(r.ReferenceId!.Value, out var i)
                    ? $"ISN #{i.DocNumber}" + (i.SOrderId is not null && salesMap.TryGetValue(i.SOrderId.Value, out var s2) ? $" · SO #{s2}" : "") +
                      (i.CName is not null ? $" · {i.CName}" : "")
                    : null,
                "invoice_sales_note_return" => isn2Map.TryGetValue(r.ReferenceId!.Value, out var i2)
                    ? $"ISN #{i2.DocNumber}" + (i2.SOrderId is not null && salesMap.TryGetValue(i2.SOrderId.Value, out var s3) ? $" · SO #{s3}" : "") +
                      (i2.CName is not null ? $" · {i2.CName}" : "")
                    : null,
                "adjustment_note" => adjMap.TryGetValue(r.ReferenceId!.Value, out var resolved)
                    ? $"ADJ #{resolved.DocNumber} ({resolved.CreatedByKind})"
                    : null,
                _ => null,
            };
            // Who prefers a descriptive chain and falls back to the raw ReferenceType whenever the
            // document is missing or the kind is not handled. For an adjustment, "approval" gives
            // the approval id, "channel" gives "portal", and any other kind gives the reference
            // type.
            var who = r.ReferenceType switch
            {
                "sales_order" or "sales_return"
                    when salesMap.TryGetValue(r.ReferenceId!.Value, out var sord) =>
                    $"sales order #{sord}" + (soToIsn.TryGetValue(r.ReferenceId!.Value, out var isnId) && isnMap.TryGetValue(isnId, out var isnNo) ? $" → {isnNo}" : null),
                "goods_received_note" or "goods_received_note_return"
                    when grnMap.TryGetValue(r.ReferenceId!.Value, out var gd) =>
                    $"GRN #{gd.DocNumber}" + (poMap.TryGetValue(gd.PurchaseOrderId, out var poNo) ? $" · PO #{poNo}" : null),
                "invoice_sales_note" or "invoice_sales_note_return"
                    when isn2Map.TryGetValue(r.ReferenceId!.Value, out var inote) =>
                    $"ISN #{inote.DocNumber}" + (inote.SOrderId is not null && salesMap.TryGetValue(inote.SOrderId.Value, out var sod) ? $" · SO #{sod}" : null) +
                    (inote.CName is not null ? $" → {inote.CName}" : null),
                "adjustment_note"
                    when adjMap.TryGetValue(r.ReferenceId!.Value, out var a) => a.CreatedByKind switch
                {
                    "approval" => $"adjustment approval #{a.ApprovalId}",
                    "channel" => "portal",
                    _ => r.ReferenceType,
                },
                _ => r.ReferenceType,
            };
            // Names that were not found come out null through GetValueOrDefault. A Reference
            // already on the row is kept, and the built text is used only when it is null.
            enriched.Add(r with { ProductName = productNames.GetValueOrDefault(r.ProductId), WarehouseName = warehouseNames.GetValueOrDefault(r.WarehouseId), Reference = r.Reference ?? reference, Who = who });
        }
        return new PagedResult<StockMovementRow>(enriched, totalCount, page.NormalizedPage, page.NormalizedPageSize);
    }

    /// <summary>
    /// Lists stock per product and warehouse, sorted by product name and then by warehouse name. It
    /// can optionally append active products that have no stock here.
    /// </summary>
    public async Task<IReadOnlyList<StockSummaryRow>> GetStockSummaryAsync(Guid? warehouseId, bool includeNeverStocked, CancellationToken ct)
    {
        // Balances with zero on hand are skipped. Locked is the sum of QuantityLocked on sales
        // order lines for the same product and warehouse, and it is 0 when there are no such
        // lines. Available is OnHand minus Reserved minus Locked, for example 100 - 10 - 5 = 85.
        // The warehouse join is an inner join, so a balance whose warehouse row is missing drops
        // out.
        var summary = await db.Set<StockBalance>().AsNoTracking()
            .Where(b => (warehouseId == null || b.WarehouseId == warehouseId) && b.QuantityOnHand != 0)
            .Join(db.Set<Product>().AsNoTracking(), b => b.ProductId, p => p.Id, (b, p) => new { b, p })
            .Select(x => new
            {
                ProductId = x.b.ProductId,
                Sku = x.p.Sku,
                ProductName = x.p.Name,
                WarehouseId = (Guid?)x.b.WarehouseId,
                OnHand = x.b.QuantityOnHand,
                Reserved = x.b.QuantityReserved,
                Locked = db.Set<SalesOrderLine>()
                    .Where(l => l.ProductId == x.b.ProductId && l.WarehouseId == x.b.WarehouseId)
                    .Sum(z => (decimal?)z.QuantityLocked) ?? 0m,
                LowestMargin = x.p.LowestMargin,
                StockKeeping = x.p.StockKeeping,
            })
            .Join(db.Set<Warehouse>().AsNoTracking(), a => a.WarehouseId, w => (Guid?)w.Id, (a, w) => new
            {
                a.ProductId,
                a.Sku,
                a.ProductName,
                a.WarehouseId,
                WarehouseName = (string?) w.Name,
                a.OnHand,
                a.Reserved,
                a.Locked,
                a.LowestMargin,
                a.StockKeeping,
                Available = a.OnHand - a.Reserved - a.Locked,
            })
            .OrderBy(x => x.ProductName).ThenBy(x => x.WarehouseName)
            .ToListAsync(ct);

        var rows = new List<StockSummaryRow>(summary.Count);
        // Caches the base unit per product id and is shared by both loops, so a product listed in
        // several warehouses is queried only once.
        var productUoms = new Dictionary<Guid, UomRow?>();
        foreach (var s in summary)
        {
            UomRow? uom;
            if (productUoms.TryGetValue(s.ProductId, out var cached))
                uom = cached;
            else
            {
                // Looks up the product's base unit, joined to its name. This runs one query per
                // product not yet in the cache.
                var baseUnit = await db.Set<ProductUoM>().AsNoTracking()
                    .Where(u => u.CatalogProductId == s.ProductId && u.IsBase)
                    .Join(db.Set<UomRow>().AsNoTracking(), u => u.UnitCode, x => x.UnitCode,
                        (u, x) => new { MeasureProductId = u.CatalogProductId, u.Factor, u.UnitCode, UomName = x.Name })
                    .FirstOrDefaultAsync(ct);
                // When the product has no base unit, the unit defaults to a factor of 1, "PCS" and
                // "Pieces".
                uom = new UomRow(s.ProductId, baseUnit?.Factor ?? 1m, baseUnit?.UnitCode ?? "PCS", baseUnit?.UomName ?? "Pieces");
                productUoms[s.ProductId] = uom;
            }
            rows.Add(new StockSummaryRow(
                s.ProductId, s.Sku, s.ProductName, s.WarehouseId, s.WarehouseName,
                s.OnHand, s.Reserved, s.Locked, s.Available,
                s.LowestMargin, s.StockKeeping, uom));
        }

        // Without the flag, the report holds only products that have a nonzero balance.
        if (!includeNeverStocked) return rows;

        // The "never stocked" test uses the rows above, which are already filtered by warehouseId.
        // A product that has stock only in other warehouses therefore counts as unstocked for this
        // report.
        var balancedProductIds = rows.Select(r => r.ProductId).ToHashSet();
        var activeProducts = await db.Set<Product>().AsNoTracking()
            .Where(p => p.IsActive && !balancedProductIds.Contains(p.Id))
            .OrderBy(p => p.Name).Select(p => new { p.Id, p.Sku, p.Name, p.LowestMargin, p.StockKeeping })
            .ToListAsync(ct);
        // Returning here skips the unit query when there is nothing to add.
        if (activeProducts.Count == 0) return rows;

        // Fetches the base units for all the remaining products in one query. If a product has
        // several base units, only the first in each group is kept.
        var step1 = await db.Set<ProductUoM>().AsNoTracking()
            .Where(u => activeProducts.Select(x => x.Id).Contains(u.CatalogProductId) && u.IsBase)
            .Join(db.Set<UomRow>().AsNoTracking(), u => u.UnitCode, x => x.UnitCode,
                (u, x) => new { u.CatalogProductId, u.Factor, u.UnitCode, UomName = x.Name })
            .GroupBy(x => x.CatalogProductId)
            .ToDictionaryAsync(g => g.Key, g => g.First(), ct);
        foreach (var p in activeProducts)
        {
            UomRow? uom;
            if (productUoms.TryGetValue(p.Id, out var cached))
                uom = cached;
            else
            {
                // Uses the same defaults as the per-product path when no base unit was found.
                uom = step1.TryGetValue(p.Id, out var x)
                    ? new UomRow(p.Id, x.Factor, x.UnitCode, x.UomName)
                    : new UomRow(p.Id, 1, "PCS", "Pieces");
                productUoms[p.Id] = uom;
            }
            // The warehouse and all the quantities are null, which marks these rows as having no
            // balance. They follow the stocked rows in name order.
            rows.Add(new StockSummaryRow(
                p.Id, p.Sku, p.Name, null, null, null, null, null, null,
                LowestMargin: p.LowestMargin, StockKeeping: p.StockKeeping, uom));
        }
        return rows;
    }

    /// <summary>
    /// Ranks the parties by the gross total of their orders dated within the inclusive range from
    /// to to. The customers flag selects sales orders or purchase orders.
    /// </summary>
    public async Task<TopPartiesReport> GetTopPartiesAsync(DateOnly from, DateOnly to, bool customers, CancellationToken ct)
    {
        // Both branches group in SQL and then project to the same tuple shape in memory, so the
        // rest of the method does not depend on the branch.
        var totals = customers
            ? (await db.Set<SalesOrder>().AsNoTracking()
                .Where(o => o.OrderDate >= from && o.OrderDate <= to)
                .GroupBy(o => o.CustomerId)
                .Select(g => new { PartyId = g.Key, Count = g.Count(), Net = g.Sum(o => o.Subtotal), Tax = g.Sum(o => o.TaxTotal), Gross = g.Sum(o => o.Total) })
                .ToListAsync(ct))
                .Select(x => (x.PartyId, x.Count, x.Net, x.Tax, x.Gross)).ToList()
            : (await db.Set<PurchaseOrder>().AsNoTracking()
                .Where(o => o.OrderDate >= from && o.OrderDate <= to)
                .GroupBy(o => o.SupplierId)
                .Select(g => new { PartyId = g.Key, Count = g.Count(), Net = g.Sum(o => o.Subtotal), Tax = g.Sum(o => o.TaxTotal), Gross = g.Sum(o => o.Total) })
                .ToListAsync(ct))
                .Select(x => (x.PartyId, x.Count, x.Net, x.Tax, x.Gross)).ToList();

        var partyIds = totals.Select(t => t.PartyId).ToList();
        // Names and codes are fetched in one query for all the party ids that had orders.
        var names = customers
            ? await db.Set<Customer>().AsNoTracking()
                .Where(c => partyIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => (c.Name, c.Code), ct)
            : await db.Set<Supplier>().AsNoTracking()
                .Where(s => partyIds.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => (s.Name, s.Code), ct);

        // Sorted by gross total, highest first. A party whose record is not found is shown as
        // "Unknown" with an empty code, and its totals still count.
        var rows = totals
            .OrderByDescending(t => t.Gross)
            .Select(t => names.TryGetValue(t.PartyId, out var n)
                ? new TopPartiesRow(t.PartyId, n.Name, n.Code, t.Count, t.Net, t.Tax, t.Gross)
                : new TopPartiesRow(t.PartyId, "Unknown", "", t.Count, t.Net, t.Tax, t.Gross))
            .ToList();
        // The grand total is the sum of Gross over every party, and the row count matches the
        // number of parties.
        return new TopPartiesReport(rows, rows.Count, totals.Sum(t => t.Gross));
    }
}
