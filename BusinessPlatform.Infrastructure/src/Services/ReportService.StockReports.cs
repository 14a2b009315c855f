/*
 * Builds stock and document reports as read-only queries over the database context, with no change
 * tracking. Each public method runs its own queries, loads product, warehouse, bin and
 * localized-name lookups into dictionaries, then joins and filters them in memory. Every method
 * sorts its rows before wrapping them in a report record. AllocationPendingAsync builds its rows
 * through BuildAllocRow, and GrossTotalsAsync maps document ids to their grand totals, grouped by
 * document type. The methods share only the injected context, so callers may call them in any
 * order.
 */
using System.Linq;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService(AppDbContext db, ICurrentUser currentUser)
    : IReportService
{
    // ── 1. Slow-moving stock ──────────────────────────────────────────────────
    public async Task<SlowStockReport> SlowMovingStockAsync(int idleDays, CancellationToken ct)
    {
        // The report date comes from NpTime and is only used to set the cutoff in the report
        // header. The idle age of each row is measured against the UTC clock read on the next
        // lines instead.
        var (today, _) = await NpTime.GetNowAsync(db, ct);
        var cutoff = today.AddDays(-idleDays);
        var now = DateTimeOffset.UtcNow;

        // Quantity and value are summed per product over positive balances only, so negative bins
        // do not reduce the total. Value is quantity times weighted average cost for each balance
        // row.
        var onHand = await db.StockBalances.AsNoTracking()
            .Where(b => b.Quantity > 0)
            .GroupBy(b => b.ProductId)
            .Select(g => new
            {
                ProductId = g.Key,
                OnHand = g.Sum(x => x.Quantity),
                Value = g.Sum(x => x.Quantity * x.WeightedAverageCost),
            })
            .ToListAsync(ct);

        // Only outbound movements count, meaning a negative delta. Casting to a nullable type lets
        // Max produce a nullable latest exit time per product.
        var lastOut = await db.StockMovements.AsNoTracking()
            .Where(m => m.QuantityDelta < 0)
            .GroupBy(m => m.ProductId)
            .Select(g => new { ProductId = g.Key, LastExit = g.Max(x => (DateTimeOffset?)x.CreatedAt) })
            .ToDictionaryAsync(x => x.ProductId, ct);

        // The product lookup is keyed by id, so a product missing from the catalogue leaves p null
        // and its row shows null SKU, barcode, unit and levels.
        var products = await db.Products.AsNoTracking()
            .Select(p => new
            {
                p.Id, p.Sku, p.Barcode,
                ReorderPoint = p.PurchaseReorderLevel,
                StockMinimum = p.StockMinimum,
                Unit = p.BaseUnit != null ? p.BaseUnit.Code : null,
            })
            .ToDictionaryAsync(x => x.Id, ct);

        // Localized names are fetched in one call for every catalogued product rather than once
        // per row.
        var nameLookup = await Localization.LocalizedNameMapAsync(
            db, "Product", products.Keys, ct);

        var rows = new List<SlowStockRow>();
        foreach (var o in onHand)
        {
            // A product with no outbound movement has no entry here, so lo stays null.
            lastOut.TryGetValue(o.ProductId, out var lo);
            // Idle days are truncated to whole days. For example, with idleDays 30, a last exit
            // 45.7 days ago gives 45 and the row is kept, while 29.9 days ago gives 29 and it is
            // skipped. A product that never left stock is set to exactly idleDays, so it always
            // passes the filter.
            var lastExit = lo?.LastExit;
            var idle = lastExit is null
                ? idleDays
                : (int)(now - lastExit.Value).TotalDays;
            if (idle < idleDays) continue;       // actively moving — exclude
            products.TryGetValue(o.ProductId, out var p);
            // When no localized name exists, a placeholder with English "?" keeps the row and
            // still gives the sorts a non-null name.
            if (!nameLookup.TryGetValue(o.ProductId, out var nameMap))
                nameMap = new Loc {
                    En = "?",
                    EnOpt = null,
                    Dr = null,
                    Kd = null
                };

            rows.Add(new SlowStockRow(
                o.ProductId,
                p?.Sku,
                p?.Barcode,
                nameMap.En,
                nameMap,
                p?.Unit,
                o.OnHand,
                p?.ReorderPoint,
                p?.StockMinimum,
                o.Value,
                lastExit,
                idle));
        }

        // Products that never moved out come first, and then the rest follow from the oldest last
        // exit to the newest, so the stalest stock leads the list.
        rows.Sort((a, b) =>
        {
            if (a.LastExitAt is null && b.LastExitAt is null) return 0;
            if (a.LastExitAt is null) return -1;
            if (b.LastExitAt is null) return 1;
            return a.LastExitAt.Value.CompareTo(b.LastExitAt.Value);
        });
        return new SlowStockReport(today, cutoff, idleDays, rows);
    }

    // ── 2. Reorder level and overstock ────────────────────────────────────────
    public async Task<ReorderReport> ReorderAsync(CancellationToken ct)
    {
        // Only the flags and levels needed for the two checks below are projected, along with the
        // base unit code.
        var products = await db.Products.AsNoTracking()
            .Select(p => new
            {
                p.Id, p.Sku, p.Barcode,
                p.PurchaseReorderLevel,
                p.NeedMinimumOrderLevel, p.NeedMaximumOrderLevel,
                StockMinimum = p.StockMinimum,
                Unit = p.BaseUnit != null ? p.BaseUnit.Code : null,
            })
            .ToListAsync(ct);
        // An empty catalogue returns two empty lists without running the balance, order or name
        // queries.
        if (products.Count == 0) return new ReorderReport([], []);

        var pIds = products.Select(p => p.Id).ToHashSet();
        // On-hand stock is summed across all locations for the listed products. A product with no
        // balance rows is absent here and reads as zero further down.
        var balances = await db.StockBalances.AsNoTracking()
            .Where(b => pIds.Contains(b.ProductId))
            .GroupBy(b => b.ProductId)
            .Select(g => new { ProductId = g.Key, OnHand = g.Sum(x => x.Quantity) })
            .ToDictionaryAsync(x => x.ProductId, x => x.OnHand, ct);

        // Pending PO and SO quantity per product (line - received)
        var poPendQuery = await db.PurchaseOrders.AsNoTracking()
            .Where(o => o.Status != DocumentStatus.Cancelled
                     && o.Status != DocumentStatus.Closed)
            .SelectMany(o => o.Lines)
            .Where(l => pIds.Contains(l.ProductId))
            .GroupBy(l => l.ProductId)
            .Select(g => new { ProductId = g.Key, Q = g.Sum(l => l.OrderedQty - l.ReceivedQuantity) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Q, ct);

        // Pending sales quantity uses the same ordered minus received formula as purchases, and
        // only sales orders that are not cancelled or closed count toward it.
        var soPendQuery = await db.SalesOrders.AsNoTracking()
            .Where(o => o.Status != DocumentStatus.Cancelled
                     && o.Status != DocumentStatus.Closed)
            .SelectMany(o => o.Lines)
            .Where(l => pIds.Contains(l.ProductId))
            .GroupBy(l => l.ProductId)
            .Select(g => new { ProductId = g.Key, Q = g.Sum(l => l.OrderedQty - l.ReceivedQuantity) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Q, ct);

        var nameLookup2 = await Localization.LocalizedNameMapAsync(
            db, "Product", products.Select(p => p.Id), ct);
        var below = new List<ReorderRow>(); var over = new List<OverstockRow>();
        foreach (var p in products)
        {
            // GetValueOrDefault turns a missing balance into 0, so a product with no stock can
            // still fall below its reorder level.
            var onHand = balances.GetValueOrDefault(p.Id);
            if (!nameLookup2.TryGetValue(p.Id, out var nameMap)) nameMap = new Loc {
                En = "?",
                EnOpt = null,
                Dr = null,
                Kd = null
            };
            var name = nameMap.En;
            // The reorder check needs the minimum flag, a set reorder level, and stock at or below
            // that level. Pending purchase quantity is subtracted from the shortfall. For example,
            // a level of 50, stock of 20 and 10 on order suggest 20, and the result is clamped at
            // 0.
            if (p.NeedMinimumOrderLevel && p.PurchaseReorderLevel is { } rp && onHand <= rp)
            {
                var pending = poPendQuery.GetValueOrDefault(p.Id);
                below.Add(new ReorderRow(p.Id, p.Sku, p.Barcode, name, nameMap, p.Unit,
                    onHand, rp, pending,
                    Math.Max(rp - onHand - pending, 0m)));
            }
            // The overstock check needs the maximum flag, a positive StockMinimum, and stock at or
            // above it. Pending sales quantity is subtracted from the excess. For example, stock
            // of 120, a StockMinimum of 100 and 15 pending give 5, and the result is clamped at 0.
            if (p.NeedMaximumOrderLevel && p.StockMinimum > 0 && onHand >= p.StockMinimum)
            {
                var pending = soPendQuery.GetValueOrDefault(p.Id);
                over.Add(new OverstockRow(p.Id, p.Sku, p.Barcode, name, nameMap, p.Unit,
                    onHand, p.StockMinimum, pending,
                    Math.Max(onHand - p.StockMinimum - pending, 0m)));
            }
        }
        // Both lists are sorted by English name using an ordinal comparison, so the order is
        // case-sensitive and does not depend on culture.
        below.Sort((a, b) => string.Compare(a.ProductName, b.ProductName, StringComparison.Ordinal));
        over.Sort((a, b) => string.Compare(a.ProductName, b.ProductName, StringComparison.Ordinal));
        return new ReorderReport(below, over);
    }

    // ── 3. Open SO with stock cover ───────────────────────────────────────────
    public async Task<PipelineCoverageReport> PipelineCoverageAsync(
        bool showFullyCovered, CancellationToken ct)
    {
        // Open orders are loaded with their lines in a single query. The invoice quantities and
        // stock are then looked up for all of them at once.
        var orders = await db.SalesOrders.AsNoTracking()
            .Where(o => o.Status != DocumentStatus.Cancelled
                     && o.Status != DocumentStatus.Closed)
            .Select(o => new
            {
                o.Id, o.DocNumber, o.DocDate, o.CustomerName,
                Lines = o.Lines.Select(l => new
                {
                    l.ProductId, l.Description, l.Sku, l.Barcode,
                    l.UomId, l.OrderedQty, l.ReceivedQuantity, l.AllocatedQuantity,
                    UnitCode = l.Uom != null ? l.Uom.Code : null,
                }).ToList(),
            })
            .ToListAsync(ct);
        // The set of product ids drives the name, stock and invoice lookups, so each product is
        // fetched only once even when it appears on many lines.
        var productIds = orders.SelectMany(o => o.Lines).Select(l => l.ProductId).ToHashSet();
        var nmap = await Localization.LocalizedNameMapAsync(db, "Product", productIds, ct);
        var onHand = await StockQuery.OnHandByProductAsync(db, productIds, null, ct);
        var soIds = orders.Select(o => o.Id).ToList();
        // Invoice lines from sales invoices that are not cancelled are summed per sales order and
        // product. The key uses the order id on each invoice line.
        var invoiced = await db.SalesInvoices.AsNoTracking()
            .Where(i => i.SalesOrderId != null && soIds.Contains(i.SalesOrderId.Value)
                     && i.Status != DocumentStatus.Cancelled)
            .SelectMany(i => i.Lines)
            .GroupBy(l => new { l.SalesOrderId, l.ProductId })
            .Select(g => new { g.Key.SalesOrderId, g.Key.ProductId, Q = g.Sum(l => l.Quantity) })
            .ToListAsync(ct);
        var invMap = invoiced.ToDictionary(
            x => (x.SalesOrderId!.Value, x.ProductId), x => x.Q);

        // The currency symbol is read once and copied onto every order group.
        var currency = await SettingsService.GetCurrencySymbolAsync(db, ct);

        var @out = new List<PipelineOrderGroup>();
        foreach (var o in orders)
        {
            var rows = new List<PipelineCoverageRow>();
            // This dictionary tracks how much stock earlier lines of the same order have already
            // claimed for each product. It is created fresh for each order, so stock is shared
            // only among lines of one order and never across orders.
            var transOn = new Dictionary<Guid, decimal>();
            foreach (var l in o.Lines)
            {
                // The ordered quantity is converted to base units to match on-hand stock. The
                // conversion is awaited once per line.
                var orderedBase = await QtyScale.ToBaseAsync(
                    db, l.ProductId, l.UomId, l.OrderedQty, ct);
                transOn.TryGetValue(l.ProductId, out var doneBefore);
                // Example: stock 10, and a first line of 6 for product X takes cover 6. A second
                // line of 8 for X then sees stock 10 - 6 = 4, remain 8 and cover 4.
                var remain = Math.Max(orderedBase, 0m);
                // Remaining stock is on-hand minus what earlier lines took, clamped at 0. Cover is
                // the smaller of stock and the remaining need, and it is added back to the tracker
                // for later lines.
                var stock = Math.Max(onHand.GetValueOrDefault(l.ProductId) - doneBefore, 0m);
                var cover = Math.Min(stock, remain);
                transOn[l.ProductId] = doneBefore + cover;
                nmap.TryGetValue(l.ProductId, out var lineName);
                // When no localized name exists, the line's own description is used as the English
                // name.
                lineName ??= new Loc {
                    En = l.Description,
                    EnOpt = null,
                    Dr = null,
                    Kd = null
                };
                invMap.TryGetValue((o.Id, l.ProductId), out var inv);
                // The row reports OrderedQty in the line's own unit, while cover is in base units.
                // FullyCovered needs remain above zero, so a zero-quantity line is never fully
                // covered.
                rows.Add(new PipelineCoverageRow(
                    l.ProductId, l.Sku, l.Barcode, lineName.En, lineName, l.UnitCode,
                    l.OrderedQty, l.ReceivedQuantity, inv, l.AllocatedQuantity,
                    cover >= remain && remain > 0m, cover));
            }
            // When fully covered orders are hidden, an order is skipped only if every row is
            // covered. An order with no lines also counts as fully covered, because All is true on
            // an empty list.
            if (!showFullyCovered && rows.All(r => r.FullyCovered)) continue;
            @out.Add(new PipelineOrderGroup(
                o.Id, o.DocNumber, o.DocDate, o.CustomerName, currency, rows));
        }
        // Order groups run from the oldest document date to the newest.
        @out.Sort((a, b) => a.DocDate.CompareTo(b.DocDate));
        return new PipelineCoverageReport(@out);
    }

    // ── 8. Created but not allocated ──────────────────────────────────────────
    public async Task<AllocationPendingReport> AllocationPendingAsync(CancellationToken ct)
    {
        // The clock is read once so that every row's DaysOpen is measured from the same moment.
        var now = DateTimeOffset.UtcNow;
        // Only open invoices that are not fully allocated qualify. The allocated amount is summed
        // in the query from each invoice's allocation entries.
        var inv = await db.SalesInvoices.AsNoTracking()
            .Where(i => i.AllocationStatus != AllocationStatus.FullyAllocated
                     && i.Status == DocumentStatus.Open)
            .Select(i => new
            {
                i.Id, i.DocNumber, i.DocDate, i.PartyName, i.GrandTotal, i.CreatedAt,
                Allocated = i.Allocations.Sum(a => a.Amount),
            })
            .ToListAsync(ct);
        var po = await db.PurchaseInvoices.AsNoTracking()
            .Where(i => i.AllocationStatus != AllocationStatus.FullyAllocated
                     && i.Status == DocumentStatus.Open)
            .Select(i => new
            {
                i.Id, i.DocNumber, i.DocDate, i.PartyName, i.GrandTotal, i.CreatedAt,
                Allocated = i.Allocations.Sum(a => a.Amount),
            })
            .ToListAsync(ct);

        // Sales and purchase invoices are merged into one list, with the longest-open documents
        // first.
        var rows = inv.Select(i => BuildAllocRow(
                AllocationTargetType.SalesInvoice, i.Id, i.DocNumber, i.DocDate, i.PartyName,
                i.GrandTotal, i.Allocated, i.CreatedAt, now))
            .Concat(po.Select(i => BuildAllocRow(
                AllocationTargetType.PurchaseInvoice, i.Id, i.DocNumber, i.DocDate, i.PartyName,
                i.GrandTotal, i.Allocated, i.CreatedAt, now)))
            .OrderByDescending(r => r.DaysOpen)
            .ToList();
        return new AllocationPendingReport(rows);
    }

    // ── 12. Released and dispatched stock ─────────────────────────────────────
    public async Task<StockByLocationReport> StockByLocationAsync(
        Guid? warehouseId, CancellationToken ct)
    {
        // Positive balances are kept per warehouse, bin and product. A null warehouseId disables
        // the warehouse filter and returns every location.
        var positive = await db.StockBalances.AsNoTracking()
            .Where(b => b.Quantity > 0
                     && (warehouseId == null || b.WarehouseId == warehouseId))
            .Select(g => new
            {
                g.WarehouseId,
                g.BinId,
                g.ProductId,
                OnHand = g.Quantity,
                Value = g.Quantity * g.WeightedAverageCost,
            })
            .ToListAsync(ct);

        var warehouses = await db.Warehouses.AsNoTracking()
            .Select(w => new { w.Id, w.Name })
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);
        var bins = await db.Bins.AsNoTracking()
            .Select(b => new { b.Id, b.Code, b.Name })
            .ToDictionaryAsync(x => x.Id, ct);
        var products = await db.Products.AsNoTracking()
            .Select(p => new
            {
                p.Id, p.Sku, p.Barcode,
                Unit = p.BaseUnit != null ? p.BaseUnit.Code : null,
            })
            .ToDictionaryAsync(x => x.Id, ct);

        var nameLookup3 = await Localization.LocalizedNameMapAsync(
            db, "Product", products.Keys, ct);
        // Only lines with quantity released above zero, on allocations that are either released or
        // dispatched, are included. Status is read from the parent allocation.
        var allocations = await db.StockAllocations.AsNoTracking()
            .Where(a => a.Status == AllocationStatus.Released
                     || a.Status == AllocationStatus.Dispatched)
            .SelectMany(a => a.Lines)
            .Where(l => l.QtyReleased > 0)
            .Select(l => new
            {
                l.ProductId,
                l.QtyReleased,
                Status = l.Allocation.Status,
                Party = l.Allocation.PartyName,
                OrderId = l.Allocation.SalesOrderId,
            })
            .ToListAsync(ct);

        // Released quantities are totalled per product and split into the released and dispatched
        // statuses. A status with no lines gives 0.
        var allocMap = allocations
            .GroupBy(x => x.ProductId)
            .ToDictionary(
                g => g.Key,
                g =>
                {
                    var byStatus = g.GroupBy(r => r.Status)
                        .ToDictionary(x => x.Key, x => x.Sum(r => r.QtyReleased));
                    var released = byStatus.GetValueOrDefault(AllocationStatus.Released);
                    var dispatched = byStatus.GetValueOrDefault(AllocationStatus.Dispatched);
                    return (Released: released, Dispatched: dispatched);
                });

        var rows = new List<StockByLocationRow>();
        foreach (var r in positive)
        {
            var productId = r.ProductId;
            warehouses.TryGetValue(r.WarehouseId, out var warehouse);
            // A bin is resolved only when the balance has a BinId present in the bin lookup.
            // Otherwise the bin code and name stay null.
            var bin = r.BinId is { } b && bins.TryGetValue(b, out var bn) ? bn : null;
            products.TryGetValue(productId, out var p);
            if (!nameLookup3.TryGetValue(productId, out var nameMap)) nameMap = new Loc {
                En = "?",
                EnOpt = null,
                Dr = null,
                Kd = null
            };

            // A product with no allocations gets the default tuple, so both its released and
            // dispatched values are 0.
            allocMap.TryGetValue(productId, out var tp);
            // The allocation totals are per product, not per location, so every location row for a
            // product subtracts the same totals. For example, 40 on hand with 15 released and 10
            // dispatched gives 15 free, and a negative result is shown as 0.
            var released = r.OnHand - tp.Released - tp.Dispatched;  // pull out allocated portion

            rows.Add(new StockByLocationRow(
                r.WarehouseId, warehouse ?? "?",
                r.BinId, bin?.Code, bin?.Name,
                productId,
                p?.Sku,
                p?.Barcode,
                nameMap.En,
                nameMap,
                p?.Unit,
                r.OnHand, Math.Max(0, released), tp.Released, tp.Dispatched,
                r.Value));
        }

        // Rows are grouped by warehouse name, then by bin code ignoring case, then by product
        // name. A null bin code sorts before any other code, so stock held outside any bin comes
        // first within each warehouse.
        rows.Sort((a, b) =>
        {
            var w = string.Compare(a.WarehouseName, b.WarehouseName, StringComparison.Ordinal);
            if (w != 0) return w;
            var c = string.Compare(a.BinCode, b.BinCode, StringComparison.OrdinalIgnoreCase);
            if (c != 0) return c;
            return string.Compare(a.ProductName, b.ProductName, StringComparison.Ordinal);
        });
        return new StockByLocationReport(rows);
    }

    // ── 18. Document register by year ─────────────────────────────────────────
    public async Task<DocumentRegisterReport> DocumentRegisterAsync(
        DocumentRegisterQuery q, CancellationToken ct)
    {
        var rows = new List<DocumentRegisterRow>();
        // Without a type filter all six document kinds are queried. Otherwise only the requested
        // kind is queried, and a kind with no matching case below adds no rows.
        var kinds = q.Type is null
            ? new[] { AllocationTargetType.SalesInvoice,
                      AllocationTargetType.PurchaseInvoice,
                      AllocationTargetType.SalesOrder,
                      AllocationTargetType.PurchaseOrder,
                      AllocationTargetType.SalesReturnFull,
                      AllocationTargetType.PurchaseReturnFull }
            : new[] { q.Type.Value };

        foreach (var kind in kinds)
        {
            switch (kind)
            {
                case AllocationTargetType.SalesInvoice:
                {
                    // Each kind is filtered by the requested year, and also by status when one is
                    // given. The allocation count comes from the document's allocation collection.
                    var d = await db.SalesInvoices.AsNoTracking()
                        .Where(x => x.Year == q.Year)
                        .Where(x => q.Status == null || x.Status == q.Status)
                        .Select(x => new { x.Id, x.DocNumber, x.Year, x.DocDate, x.PartyName,
                            x.GrandTotal, x.Status, x.AllocationStatus, x.Allocations.Count })
                        .ToListAsync(ct);
                    rows.AddRange(d.Select(x => new DocumentRegisterRow(
                        kind, x.Id, x.DocNumber, x.Year, x.DocDate, x.PartyName,
                        x.GrandTotal, x.Status, x.AllocationStatus, x.Count)));
                    break;
                }
                case AllocationTargetType.PurchaseInvoice:
                {
                    var d = await db.PurchaseInvoices.AsNoTracking()
                        .Where(x => x.Year == q.Year)
                        .Where(x => q.Status == null || x.Status == q.Status)
                        .Select(x => new { x.Id, x.DocNumber, x.Year, x.DocDate, x.PartyName,
                            x.GrandTotal, x.Status, x.AllocationStatus, x.Allocations.Count })
                        .ToListAsync(ct);
                    rows.AddRange(d.Select(x => new DocumentRegisterRow(
                        kind, x.Id, x.DocNumber, x.Year, x.DocDate, x.PartyName,
                        x.GrandTotal, x.Status, x.AllocationStatus, x.Count)));
                    break;
                }
                case AllocationTargetType.SalesOrder:
                {
                    // Sales orders use the customer name as the party.
                    var d = await db.SalesOrders.AsNoTracking()
                        .Where(x => x.Year == q.Year)
                        .Where(x => q.Status == null || x.Status == q.Status)
                        .Select(x => new { x.Id, x.DocNumber, x.Year, x.DocDate, x.CustomerName,
                            x.GrandTotal, x.Status, x.AllocationStatus, x.Allocations.Count })
                        .ToListAsync(ct);
                    rows.AddRange(d.Select(x => new DocumentRegisterRow(
                        kind, x.Id, x.DocNumber, x.Year, x.DocDate, x.CustomerName,
                        x.GrandTotal, x.Status, x.AllocationStatus, x.Count)));
                    break;
                }
                case AllocationTargetType.PurchaseOrder:
                {
                    // Purchase orders use the supplier name as the party.
                    var d = await db.PurchaseOrders.AsNoTracking()
                        .Where(x => x.Year == q.Year)
                        .Where(x => q.Status == null || x.Status == q.Status)
                        .Select(x => new { x.Id, x.DocNumber, x.Year, x.DocDate, x.SupplierName,
                            x.GrandTotal, x.Status, x.AllocationStatus, x.Allocations.Count })
                        .ToListAsync(ct);
                    rows.AddRange(d.Select(x => new DocumentRegisterRow(
                        kind, x.Id, x.DocNumber, x.Year, x.DocDate, x.SupplierName,
                        x.GrandTotal, x.Status, x.AllocationStatus, x.Count)));
                    break;
                }
                case AllocationTargetType.SalesReturnFull:
                {
                    var d = await db.SalesReturns.AsNoTracking()
                        .Where(x => x.Year == q.Year)
                        .Where(x => q.Status == null || x.Status == q.Status)
                        .Select(x => new { x.Id, x.DocNumber, x.Year, x.DocDate, x.PartyName,
                            x.GrandTotal, x.Status })
                        .ToListAsync(ct);
                    // Returns have no AllocationStatus — count allocations instead.
                    var qbIds = d.Select(x => x.Id).ToList();
                    // Allocations are counted by target document id with one grouped query for all
                    // the returns listed. A return that has no allocations falls back to 0.
                    var counts = await db.Allocations.AsNoTracking()
                        .Where(a => qbIds.Contains(a.TargetDocumentId))
                        .GroupBy(a => a.TargetDocumentId)
                        .Select(g => new { g.Key, Count = g.Count() })
                        .ToDictionaryAsync(x => x.Key, x => x.Count, ct);
                    // Return rows carry a null allocation status.
                    rows.AddRange(d.Select(x => new DocumentRegisterRow(
                        kind, x.Id, x.DocNumber, x.Year, x.DocDate, x.PartyName,
                        x.GrandTotal, x.Status, null,
                        counts.GetValueOrDefault(x.Id, 0))));
                    break;
                }
                case AllocationTargetType.PurchaseReturnFull:
                {
                    var d = await db.PurchaseReturns.AsNoTracking()
                        .Where(x => x.Year == q.Year)
                        .Where(x => q.Status == null || x.Status == q.Status)
                        .Select(x => new { x.Id, x.DocNumber, x.Year, x.DocDate, x.SupplierName,
                            x.GrandTotal, x.Status })
                        .ToListAsync(ct);
                    var qbIds = d.Select(x => x.Id).ToList();
                    // Purchase returns use the same per-document count as sales returns, and a
                    // return with no allocations counts 0.
                    var counts = await db.Allocations.AsNoTracking()
                        .Where(a => qbIds.Contains(a.TargetDocumentId))
                        .GroupBy(a => a.TargetDocumentId)
                        .Select(g => new { g.Key, Count = g.Count() })
                        .ToDictionaryAsync(x => x.Key, x => x.Count, ct);
                    rows.AddRange(d.Select(x => new DocumentRegisterRow(
                        kind, x.Id, x.DocNumber, x.Year, x.DocDate, x.SupplierName,
                        x.GrandTotal, x.Status, null,
                        counts.GetValueOrDefault(x.Id, 0))));
                    break;
                }
            }
        }

        // Rows are sorted by document date with the newest first. Rows with the same date are then
        // ordered by document number ascending.
        rows.Sort((a, b) =>
        {
            var d = b.DocDate.CompareTo(a.DocDate);
            if (d != 0) return d;
            return a.DocNumber.CompareTo(b.DocNumber);
        });
        return new DocumentRegisterReport(rows);
    }

    // ── Row helpers ───────────────────────────────────────────────────────────
    private static AllocationPendingRow BuildAllocRow(
        AllocationTargetType type, Guid id, string doc, DateOnly date, string party,
        decimal gross, decimal allocated, DateTimeOffset created, DateTimeOffset now)
    {
        // Outstanding is clamped at 0, so over-allocation shows nothing due. For example, a gross
        // of 1000 with 400 allocated gives 600.
        var outstanding = Math.Max(0m, gross - allocated);
        // Days open are truncated to whole days. A creation time later than now gives 0, and 3.9
        // days gives 3.
        var daysOpen = (int)Math.Max(0, (now - created).TotalDays);
        return new AllocationPendingRow(type, id, doc, date, party, gross, allocated, outstanding, daysOpen);
    }

    private async Task<Dictionary<Guid, decimal>> GrossTotalsAsync(
        IEnumerable<(AllocationTargetType Type, Guid Id)> refs, CancellationToken ct)
    {
        // The ids are grouped by document type and de-duplicated, so each type runs a single
        // query.
        var byType = refs
            .GroupBy(r => r.Type)
            .ToDictionary(g => g.Key, g => g.Select(r => r.Id).Distinct().ToList());
        var result = new Dictionary<Guid, decimal>();
        foreach (var (type, ids) in byType)
        {
            // Each supported type reads its own table. Any other type yields an empty list and
            // adds no entries to the result.
            var totals = type switch
            {
                AllocationTargetType.SalesInvoice => await db.SalesInvoices.AsNoTracking()
                    .Where(x => ids.Contains(x.Id))
                    .Select(x => new { x.Id, x.GrandTotal })
                    .ToListAsync(ct),
                AllocationTargetType.PurchaseInvoice => await db.Purchases.AsNoTracking()
                    .Where(x => ids.Contains(x.Id))
                    .Select(x => new { x.Id, x.GrandTotal })
                    .ToListAsync(ct),
                AllocationTargetType.SalesReturnFull => await db.SalesReturns.AsNoTracking()
                    .Where(x => ids.Contains(x.Id))
                    .Select(x => new { x.Id, x.GrandTotal })
                    .ToListAsync(ct),
                AllocationTargetType.PurchaseReturnFull => await db.PurchaseReturns.AsNoTracking()
                    .Where(x => ids.Contains(x.Id))
                    .Select(x => new { x.Id, x.GrandTotal })
                    .ToListAsync(ct),
                _ => [],
            };
            // Ids are assumed to be unique across types. A later type overwrites the total of an
            // equal id already stored.
            foreach (var t in totals)
                result[t.Id] = t.GrandTotal;
        }
        return result;
    }
}
