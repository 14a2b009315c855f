/*
 * Builds the operational dashboard read models from the EF Core context: current stock value and
 * its daily history, low-stock counts, outstanding agent dues, monthly cash flow, profit and
 * expense series, a daily sales sparkline, recent documents and a work queue. Most methods pull
 * rows with read-only queries, finish grouping or adjusting them in memory, then pass them to
 * shaping helpers such as QueueShaper, ProfitService and ReportMath. Every query runs on the one
 * injected context, and each is awaited before the next starts, because a DbContext allows only
 * one operation at a time. Dates come from the current UTC clock, and monthly windows start on the
 * first of a month.
 */
using System.Linq.Expressions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Agent;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The operational dashboard: stock, reorder, credit, cash-flow, profit and
/// expense read models.
/// </summary>
public sealed partial class DashboardService(AppDbContext db) : IDashboardService
{
    /// <summary>
    /// Each part is awaited in turn rather than started together, because all of them share the
    /// same context and EF Core rejects concurrent operations on one DbContext.
    /// </summary>
    public async Task<DashboardResponse> GetAsync(CancellationToken ct)
    {
        var stockValue = await StockValueAsync(ct);
        // Counts active products with a positive reorder level whose quantity summed over all
        // their stock balances is at or below that level; a product with no balance rows sums to 0
        // and so counts as low.
        var lowStockCount = await db.Products.AsNoTracking()
            .Where(p => p.ReorderLevel > 0 && p.IsActive)
            .CountAsync(p => (db.StockBalances.Where(b => b.ProductId == p.Id).Sum(b => (decimal?)b.QtyBase) ?? 0m) <= p.ReorderLevel, ct);
        // Same count for active variants that carry their own reorder override, summing balances
        // by variant instead of product.
        var lowStockVariantCount = await db.ProductVariants.AsNoTracking()
            .Where(v => v.ReorderLevelOverride != null && v.IsActive)
            .CountAsync(v => (db.StockBalances.Where(b => b.VariantId == v.Id).Sum(b => (decimal?)b.QtyBase) ?? 0m) <= v.ReorderLevelOverride, ct);
        var topCredit = await TopCreditAsync(ct);
        // The arguments are window sizes: 12 months for cash flow, profit and expenses, 5 named
        // expense slices plus an "Other" slice, 30 days of sparkline and 10 recent documents.
        var cashFlow = await CashFlowAsync(12, ct);
        var profit = await ProfitAsync(12, ct);
        var expenses = await ExpenseBreakdownAsync(12, 5, ct);
        var sparkRevenue = await SalesSparklineAsync(30, ct);
        var recentDocuments = await RecentDocumentsAsync(10, ct);

        return new DashboardResponse(stockValue, lowStockCount, lowStockVariantCount, topCredit,
            cashFlow, profit, expenses, sparkRevenue, recentDocuments);
    }

    /// <summary>
    /// Produces one point per day for the last `days` days, oldest first, ending today. Each point
    /// prices today's quantity of every stock key at the running average cost built from all moves
    /// up to the end of that day.
    /// </summary>
    public async Task<StockValueWithHistory> StockValueWithHistoryAsync(int days, CancellationToken ct)
    {
        // Today's quantity per warehouse, product and variant; anonymous-type keys compare by
        // value, so the lookup below matches when it uses the same property names in the same
        // order.
        var todayBik = (await db.StockBalances.GroupBy(x => new { x.WarehouseId, x.ProductId, x.VariantId })
            .Select(g => new { g.Key.WarehouseId, g.Key.ProductId, g.Key.VariantId, Qty = g.Sum(x => x.QtyBase) })
            .ToListAsync(ct))
            .ToDictionary(x => new { x.WarehouseId, x.ProductId, x.VariantId }, x => x.Qty);

        // Every stock move is loaded and sorted by time in memory so a single cursor can walk them
        // forward day by day.
        var costFacts = await db.StockMoves
            .Select(m => new { m.WarehouseId, m.ProductId, m.VariantId, m.OccurredAtUtc, m.QtyBase, m.TotalCost })
            .ToListAsync(ct);
        costFacts.Sort((a, b) => DateTimeOffset.Compare(a.OccurredAtUtc, b.OccurredAtUtc));

        var rows = new List<DashboardHistoryPoint>(days);
        var lastValue = 0m;
        var dateCursor = 0;
        // Running cumulative quantity and cost per stock key, advanced as the cursor passes each
        // day's moves.
        var balances = new Dictionary<(Guid W, Guid P, Guid? V), (decimal Qty, decimal Cost)>();

        for (var d = days; d >= 1; d--)
        {
            // With d counting down, the first date is today minus (days - 1) and the last is
            // today; for days = 3 that gives two days ago, yesterday, today.
            var date = DateOnly.FromDateTime(DateTime.UtcNow.Date.AddDays(-(d - 1)));
            var dateEndUtc = new DateTimeOffset(date.ToDateTime(new TimeOnly(23, 59, 59)), TimeSpan.Zero);
            var count = 0;
            // Consumes every move up to 23:59:59 UTC of this date; on the first day this also
            // takes in all moves older than the window.
            while (dateCursor < costFacts.Count && costFacts[dateCursor].OccurredAtUtc <= dateEndUtc)
            {
                var f = costFacts[dateCursor++];
                var k = (f.WarehouseId, f.ProductId, f.VariantId);
                // On a missing key TryGetValue leaves pair at its default (0, 0), so a key's first
                // move starts from zero.
                balances.TryGetValue(k, out var pair);
                pair.Qty += f.QtyBase;
                pair.Cost += f.TotalCost;
                balances[k] = pair;
                count++;
            }
            // A day with no moves keeps the previous day's value; before the first day with moves
            // the value stays 0.
            if (count > 0)
            {
                var sum = 0m;
                foreach (var (k, bal) in balances)
                {
                    // Keys with no positive quantity today, or a non-positive running quantity,
                    // are skipped, which also keeps the division below from dividing by zero.
                    if (!todayBik.TryGetValue(new { WarehouseId = k.W, ProductId = k.P, VariantId = k.V }, out var qty) || qty <= 0 || bal.Qty <= 0) continue;
                    // Example: moves of 10 units costing 100 and 10 costing 140 give an average of
                    // 240 / 20 = 12; with 5 units on hand today the key adds 60.
                    sum += qty * (bal.Cost / bal.Qty);
                }
                lastValue = Math.Round(sum, 2);
            }
            rows.Add(new DashboardHistoryPoint(date, lastValue));
        }

        // The headline value is the last day's point; when days is 0 or less no rows are produced
        // and the value is 0.
        return new StockValueWithHistory(new StockValue(lastValue), rows);
    }

    /// <summary>
    /// Values only stock in warehouses with no BranchId, as quantity times moving average cost;
    /// when no balances match, the nullable sum is null and becomes 0.
    /// </summary>
    private async Task<StockValue> StockValueAsync(CancellationToken ct)
    {
        var value = await db.StockBalances
            .Where(x => db.Warehouses.Any(w => w.Id == x.WarehouseId && w.BranchId == null))
            .SumAsync(x => (decimal?)(x.QtyBase * x.MovingAvgCost), ct);
        return new StockValue(value ?? 0m);
    }

    /// <summary>
    /// Lists every active product with a positive reorder level together with that level; current
    /// stock is not checked here, so comparing it against stock is left to QueueShaper.
    /// </summary>
    private Task<ProductReorder[]> LowStockProductsAsync(CancellationToken ct) =>
        db.Products.AsNoTracking()
            .Where(p => p.ReorderLevel > 0 && p.IsActive)
            .Select(p => new ProductReorder(p.Id, p.ReorderLevel))
            .ToListAsync(ct).ContinueWith(t => t.Result.ToArray(), ct);

    private Task<VariantReorder[]> LowStockVariantsAsync(CancellationToken ct) =>
        db.ProductVariants.AsNoTracking()
            .Where(v => v.ReorderLevelOverride != null && v.IsActive)
            .Select(v => new VariantReorder(v.Id, v.ReorderLevelOverride!.Value))
            .ToListAsync(ct).ContinueWith(t => t.Result.ToArray(), ct);

    /// <summary>
    /// One row per uncancelled agent transaction with a positive due, keyed by party; rows are
    /// neither grouped nor ordered here.
    /// </summary>
    private Task<ProductAmount[]> TopCreditAsync(CancellationToken ct) =>
        db.AgentTransactions.AsNoTracking()
            .Where(t => t.CancelledAtUtc == null && t.Due > 0)
            .Select(t => new ProductAmount(t.PartyId, t.Due))
            .ToListAsync(ct).ContinueWith(t => t.Result.ToArray(), ct);

    /// <summary>
    /// Gathers reorder candidates, open back orders, unpaid agent dues and party payment terms,
    /// lets QueueShaper choose and cut the queue rows to `take`, then swaps party names into the
    /// credit and back-order labels.
    /// </summary>
    public async Task<Queue> QueueAsync(int take, CancellationToken ct)
    {
        var lowStockProducts = await LowStockProductsAsync(ct);
        var lowStockVariants = await LowStockVariantsAsync(ct);

        // Outstanding variant quantity per variant, from lines not yet fully outed on orders whose
        // status lies between Submitted and Confirmed inclusive, compared by the enum's integer
        // value.
        var backOrderedVariantRows = await db.SalesOrderLines.AsNoTracking()
            .Where(l => l.VariantId != null && l.OutedQty < l.Qty
                        && (int)l.SalesOrder.Status >= (int)DocumentStatus.Submitted
                        && (int)l.SalesOrder.Status <= (int)DocumentStatus.Confirmed)
            .GroupBy(l => l.VariantId!.Value)
            .Select(g => new { VariantId = g.Key, Qty = g.Sum(x => x.Qty - x.OutedQty) })
            .ToListAsync(ct);
        // Groups whose remaining quantity is not positive are dropped.
        var backOrderedVariants = backOrderedVariantRows
            .Where(x => x.Qty > decimal.Zero)
            .Select(x => new VariantQty(x.VariantId, x.Qty))
            .ToArray();

        // Lines without a variant are grouped by product; this query does not require OutedQty <
        // Qty, so a line outed beyond its quantity lowers its product's total, and only positive
        // totals are kept below.
        var backOrderedRows = await db.SalesOrderLines.AsNoTracking()
            .Where(l => l.VariantId == null
                        && (int)l.SalesOrder.Status >= (int)DocumentStatus.Submitted
                        && (int)l.SalesOrder.Status <= (int)DocumentStatus.Confirmed)
            .GroupBy(l => l.ProductId)
            .Select(g => new
            {
                ProductId = g.Key,
                BackOrderedQty = g.Sum(x => x.VariantId == null ? x.Qty - x.OutedQty : decimal.Zero)
            })
            .ToListAsync(ct);
        var backOrdered = backOrderedRows
            .Where(x => x.BackOrderedQty > 0)
            .Select(x => new ProductQty(x.ProductId, x.BackOrderedQty))
            .ToArray();

        var unpaid = await db.AgentTransactions.AsNoTracking()
            .Where(t => t.CancelledAtUtc == null && t.Due > 0)
            .Select(t => new PartyDueRow(t.PartyId, t.Due, t.Date))
            .ToListAsync(ct);

        // Parties whose Control is not None and that have payment terms in days; QueueShaper
        // receives these with today's UTC date.
        var legacyTerms = await db.Parties.AsNoTracking()
            .Where(p => p.Control != PartyControl.None && p.PaymentTermsDays != null)
            .Select(p => new PartyTerms(p.Id, p.PaymentTermsDays!.Value))
            .ToListAsync(ct);

        var shape = new QueueShapeInput(lowStockProducts, lowStockVariants, backOrdered, backOrderedVariants, unpaid, DateOnly.FromDateTime(DateTime.UtcNow), legacyTerms);
        var shaped = QueueShaper.Shape(shape, take);
        // Treats each credit and back-order row's RefId as a party id; .Value throws if a shaped
        // row has no RefId.
        var partyIds = shaped.Credit.Select(r => r.RefId!.Value)
            .Concat(shaped.BackOrders.Select(r => r.RefId!.Value))
            .ToList();
        // Contains on the in-memory list becomes a single IN query fetching just the needed party
        // names.
        var names = await db.Parties.AsNoTracking()
            .Where(p => partyIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name })
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var partyName = (Guid partyId) => names.TryGetValue(partyId, out var name) ? name : null;
        // Records are copied with `with`; when no party name is found the label QueueShaper
        // produced is kept.
        var credit = shaped.Credit.Select(r => r with { Label = partyName(r.RefId!.Value) ?? r.Label }).ToArray();
        var backOrders = shaped.BackOrders.Select(r => r with { Label = partyName(r.RefId!.Value) ?? r.Label }).ToArray();
        return new Queue(shaped.OutOfStock, shaped.BackOrdersByStock, [.. backOrders], shaped.Payments, [.. credit]);
    }

    private async Task<ProfitTrend> ProfitAsync(int months, CancellationToken ct)
    {
        // The window starts on the first day of the month (months - 1) before the current one, so
        // 12 covers the current month and the 11 before it.
        var firstMonth = FirstOfMonth(DateOnly.FromDateTime(DateTime.UtcNow).AddMonths(-(months - 1)));

        // Submitted-or-later invoice, return note and direct sale lines are unioned into one
        // query, each amount net of its note discount share, with return amounts negated; only
        // dates inside the window are kept.
        var salesRaw = await db.Invoices.AsNoTracking().Where(i => (int)i.Status >= (int)DocumentStatus.Submitted).SelectMany(i => i.Lines.Select(l => new { i.Date, l.ProductId, l.Qty, Amount = l.Amount - l.NoteDiscountShare }))
            .Concat(db.ReturnNotes.AsNoTracking().Where(x => (int)x.Status >= (int)DocumentStatus.Submitted).SelectMany(x => x.Lines.Select(l => new { x.Date, l.ProductId, l.Qty, Amount = -(l.Amount - l.NoteDiscountShare) })))
            .Concat(db.DirectSales.AsNoTracking().Where(x => (int)x.Status >= (int)DocumentStatus.Submitted).SelectMany(x => x.Lines.Select(l => new { x.Date, l.ProductId, l.Qty, Amount = l.Amount - l.NoteDiscountShare })))
            .Select(r => new { r.Date, r.ProductId, r.Qty, r.Amount })
            .Where(x => x.Date >= firstMonth).ToListAsync(ct).ContinueWith(t => t.Result.ToArray(), ct);

        // Average unit price per product over negative-amount rows, with rows whose quantity is
        // not positive contributing 0.
        var returnPrices = salesRaw.Where(x => x.Amount < 0)
            .Select(x => new { x.ProductId, UnitPrice = x.Qty > 0 ? -x.Amount / x.Qty : 0m })
            .GroupBy(x => x.ProductId)
            .Select(g => new { ProductId = g.Key, Price = g.Average(x => x.UnitPrice) })
            .ToDictionary(x => x.ProductId, x => x.Price);
        // A return row (negative amount and quantity) is repriced at that average when the gap
        // exceeds its own amount. Example: amount -10, qty -2, average 20 gives 40, and |40 - 10|
        // = 30 > 10, so the amount becomes -40; with average 8, |16 - 10| = 6 keeps -10.
        var sales = salesRaw.Select(r => new ArchivedSaleRow(r.Date, r.ProductId, r.Qty,
            Amount: r.Amount < 0 && r.Qty < 0 && returnPrices.ContainsKey(r.ProductId) && returnPrices[r.ProductId] * Math.Abs(r.Qty) is var mapped && Math.Abs(mapped - Math.Abs(r.Amount)) > Math.Abs(r.Amount)
                ? -(returnPrices[r.ProductId] * Math.Abs(r.Qty))
                : r.Amount))
            .ToArray();

        // Submitted sales order lines and lines of quotations linked to a sales order are grouped
        // in memory per product and month. The POS part is concatenated to that in-memory
        // sequence, so it runs as its own synchronous query, grouped in the database, when ToArray
        // enumerates it.
        var grossProfitRows = (await db.SalesOrderLines.AsNoTracking().Where(l => l.Order.Date >= firstMonth && (int)l.Order.Status >= (int)DocumentStatus.Submitted).Select(l => new { l.Order.Date, l.ProductId, l.Qty, l.LineTotal })
            .Concat(db.QuotationLines.AsNoTracking().Where(l => l.Quotation.Date >= firstMonth && l.Quotation.SalesOrderId != null).Select(l => new { l.Quotation.Date, l.ProductId, l.Qty, l.LineTotal })).ToListAsync(ct))
            .GroupBy(x => new { x.ProductId, Month = new DateOnly(x.Date.Year, x.Date.Month, 1) })
            .Select(g => new ProfitRow(g.Key.ProductId, g.Key.Month, g.Sum(x => x.Qty), g.Sum(x => x.LineTotal)))
            .Concat(db.PosSales.AsNoTracking().Where(s => s.Date >= firstMonth && (int)s.Status >= (int)DocumentStatus.Submitted).SelectMany(s => s.Lines)
                .GroupBy(l => new { l.ProductId, Month = new DateOnly(l.Sale.Date.Year, l.Sale.Date.Month, 1) })
                .Select(g => new ProfitRow(g.Key.ProductId, g.Key.Month, g.Sum(x => x.Qty), g.Sum(x => x.LineNet))))
            .ToArray();

        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var batches = await db.StockBatches.AsNoTracking().Select(b => new { WarehouseId = b.WarehouseId, ProductId = b.ProductId, VariantId = b.VariantId, BalanceQty = b.BalanceQty, TotalCost = b.TotalCost }).ToListAsync(ct);
        // Batches with a positive balance are merged per warehouse, product and variant; the
        // weighted average works out to total cost over quantity, e.g. 10 units costing 100 and 5
        // costing 60 give 15 units at 160 / 15 ≈ 10.67.
        var balances = batches.Where(b => b.BalanceQty > 0)
            .GroupBy(b => new { b.WarehouseId, b.ProductId, b.VariantId })
            .Select(g => new StockLevelInput(g.Key.WarehouseId, g.Key.ProductId, g.Key.VariantId, g.Sum(b => b.BalanceQty),
                g.Sum(b => b.BalanceQty) > 0 ? g.Sum(b => b.BalanceQty * (b.TotalCost / b.BalanceQty)) / g.Sum(b => b.BalanceQty) : 0m,
                today)).ToArray();

        // Only prices from price lists in the Retail role are passed on, for products and for
        // variants.
        var prices = await db.ProductPrices.AsNoTracking().Where(p => (int)p.PriceList.Role == (int)PriceListRole.Retail)
            .Select(p => new CatalogPriceInput(p.ProductId, p.Price)).ToArrayAsync(ct);
        var variantPrices = await db.VariantPrices.AsNoTracking().Where(p => (int)p.PriceList.Role == (int)PriceListRole.Retail)
            .Select(p => new VariantPriceInput(p.VariantId, p.Price)).ToArrayAsync(ct);
        var taxes = await db.Taxes.AsNoTracking().Select(x => new TaxCatalogInput(x.Id, x.Rate)).ToArrayAsync(ct);
        var productTaxes = await db.ProductTaxes.AsNoTracking().Select(x => new ProductTaxInput(x.ProductId, x.TaxId)).ToArrayAsync(ct);
        var catalog = new CatalogValueInput(balances, [], prices, variantPrices, taxes, productTaxes, false);

        var shape = new ProfitSeriesInput(sales, grossProfitRows, balances, catalog);
        return ProfitService.Shape(shape, months);
    }

    /// <summary>
    /// Sums debit minus credit per expense control account since the window start, keeps accounts
    /// above 0.005, and orders them largest first.
    /// </summary>
    private async Task<ExpenseBreakdown> ExpenseBreakdownAsync(int months, int take, CancellationToken ct)
    {
        var from = FirstOfMonth(DateOnly.FromDateTime(DateTime.UtcNow).AddMonths(-(months - 1)));
        var rows = await db.JournalLines.AsNoTracking()
            .Where(l => l.Entry.Date >= from && (int)l.Entry.ControlAccountType == (int)ControlAccountType.Expense)
            .GroupBy(l => new { l.Entry.ControlAccountId })
            .Select(g => new { Id = g.Key.ControlAccountId, Name = g.Min(l => l.Entry.ControlAccountName), Amount = g.Sum(l => l.Debit) - g.Sum(l => l.Credit) })
            .Where(r => r.Amount > 0.005m)
            .OrderByDescending(r => r.Amount)
            .ToArrayAsync(ct);

        // The total covers every kept account; with 7 accounts and take = 5, the five largest
        // become slices and the last two are summed into one "Other" slice.
        var total = rows.Sum(r => r.Amount);
        var top = rows.Take(take).Select(r => new ExpenseSlice(r.Id, r.Name, r.Amount)).ToList();
        var other = rows.Skip(take).Sum(r => r.Amount);
        if (other > 0) top.Add(new ExpenseSlice(null, "Other", other));
        return new ExpenseBreakdown(total, top);
    }

    private async Task<SalesSparkline> SalesSparklineAsync(int days, CancellationToken ct)
    {
        // For days = 30 the range starts 29 days before today, so today is included.
        var from = DateOnly.FromDateTime(DateTime.UtcNow.Date.AddDays(-(days - 1)));
        // The line union is loaded without a date filter; ReportMath.DailyRevenue receives the
        // from-to-today range.
        var lineRaw = await db.Invoices.AsNoTracking().Where(i => (int)i.Status >= (int)DocumentStatus.Submitted)
            .SelectMany(i => i.Lines.Select(l => new { i.Date, l.ProductId, l.Qty, Amount = l.Amount - l.NoteDiscountShare }))
            .Concat(db.ReturnNotes.AsNoTracking().Where(x => (int)x.Status >= (int)DocumentStatus.Submitted)
                .SelectMany(x => x.Lines.Select(l => new { x.Date, l.ProductId, l.Qty, Amount = -(l.Amount - l.NoteDiscountShare) })))
            .Concat(db.DirectSales.AsNoTracking().Where(x => (int)x.Status >= (int)DocumentStatus.Submitted)
                .SelectMany(x => x.Lines.Select(l => new { x.Date, l.ProductId, l.Qty, Amount = l.Amount - l.NoteDiscountShare })))
            .Select(r => new { r.Date, r.ProductId, r.Qty, r.Amount })
            .ToArrayAsync(ct);

        // Same return repricing as in ProfitAsync, applied before daily revenue is built.
        var returns = lineRaw.Where(x => x.Amount < 0)
            .Select(x => new { x.ProductId, UnitPrice = x.Qty > 0 ? -x.Amount / x.Qty : 0m })
            .GroupBy(x => x.ProductId)
            .Select(g => new { ProductId = g.Key, Price = g.Average(x => x.UnitPrice) })
            .ToDictionary(x => x.ProductId, x => x.Price);
        var sales = lineRaw.Select(r => new ArchivedSaleRow(r.Date, r.ProductId, r.Qty,
            Amount: r.Amount < 0 && r.Qty < 0 && returns.ContainsKey(r.ProductId) && returns[r.ProductId] * Math.Abs(r.Qty) is var mapped && Math.Abs(mapped - Math.Abs(r.Amount)) > Math.Abs(r.Amount)
                ? -(returns[r.ProductId] * Math.Abs(r.Qty)) : r.Amount)).ToArray();
        var invoiced = ReportMath.DailyRevenue(from, DateOnly.FromDateTime(DateTime.UtcNow), sales);
        // POS grand totals are summed per date and added onto the invoiced point for that date, or
        // create a new point when none exists.
        var posNow = await db.PosSales.AsNoTracking().Where(s => s.Date >= from && (int)s.Status >= (int)DocumentStatus.Submitted).Select(s => new { s.Date, s.GrandTotal }).ToArrayAsync(ct);
        var daily = posNow.GroupBy(s => s.Date).Select(g => new { Date = g.Key, Amount = g.Sum(x => x.GrandTotal) }).ToDictionary(x => x.Date, x => x.Amount);

        // Points are keyed by their RefId date, so merging overwrites rather than duplicates a
        // day; the result is ordered by date.
        var byDate = invoiced.ToDictionary(p => p.RefId!.Value);
        foreach (var (date, amount) in daily) byDate[date] = new TimePoint(date, (byDate.TryGetValue(date, out var prev) ? prev.Amount ?? 0m : 0m) + amount);
        return new SalesSparkline([.. byDate.Values.OrderBy(x => x.RefId!.Value)]);
    }

    /// <summary>
    /// Each source takes its own newest `take` uncancelled documents by date and then creation
    /// time; the merged candidates, at most five times `take`, are cut back to `take` by HappenedAt
    /// and Id.
    /// </summary>
    private async Task<RecentDocuments> RecentDocumentsAsync(int take, CancellationToken ct)
    {
        var quotations = db.Quotations.AsNoTracking().Where(q => q.Status != DocumentStatus.Cancelled).OrderByDescending(q => q.Date).ThenByDescending(q => q.CreatedAtUtc).Take(take)
            .Select(q => new SrcDoc(q.Id, "quotation", q.Date, q.PartyId, q.Number, q.GrandTotal, q.Status, q.CreatedAtUtc, null, null, false, false, false, null, null, null))
            .ToListAsync(ct).ContinueWith(t => t.Result.Select(x => x with { CategoryName = MaskMsisdn(x.CategoryName) }).ToList(), ct);
        // Each query is awaited before the next starts, since all of them use the same context;
        // reading Result later therefore does not block.
        await quotations;
        // Orders carry an amount of 0.
        var orders = db.SalesOrders.AsNoTracking().Where(o => o.Status != DocumentStatus.Cancelled).OrderByDescending(o => o.Date).ThenByDescending(o => o.CreatedAtUtc).Take(take)
            .Select(o => new SrcDoc(o.Id, "order", o.Date, o.PartyId, o.Number, 0m, o.Status, o.CreatedAtUtc, null, null, false, false, false, null, null, null))
            .ToListAsync(ct);
        await orders;
        var invoices = db.Invoices.AsNoTracking().Where(i => i.Status != DocumentStatus.Cancelled).OrderByDescending(i => i.Date).ThenByDescending(i => i.CreatedAtUtc).Take(take)
            .Select(i => new SrcDoc(i.Id, "invoice", i.Date, i.PartyId, i.Number, i.GrandTotal, i.Status, i.CreatedAtUtc, null, null, false, false, false, null, null, null))
            .ToListAsync(ct);
        await invoices;
        var pos = db.PosSales.AsNoTracking().Where(s => s.Status != DocumentStatus.Cancelled).OrderByDescending(s => s.Date).ThenByDescending(s => s.CreatedAtUtc).Take(take)
            .Select(s => new SrcDoc(s.Id, "pos-sale", s.Date, s.PartyId, s.Number, s.GrandTotal, s.Status, s.CreatedAtUtc, null, null, false, false, false, null, null, null))
            .ToListAsync(ct);
        await pos;
        // Agent transactions are shown as Submitted, carry their due only when positive, and put
        // the customer number (masked) and the kind's name into the later fields.
        var agents = db.AgentTransactions.AsNoTracking().Where(a => a.CancelledAtUtc == null).OrderByDescending(a => a.Date).ThenByDescending(a => a.CreatedAtUtc).Take(take)
            .Select(a => new SrcDoc(a.Id, "agent", a.Date, a.PartyId, a.Number, a.Amount, DocumentStatus.Submitted, a.CreatedAtUtc,
                a.Due > 0 ? a.Due : (decimal?)null, a.CustomerMsisdn, false, false, false, null, a.Kind.ToString(), null))
            .ToListAsync(ct).ContinueWith(t => t.Result.Select(x => x with { CategoryName = MaskMsisdn(x.CategoryName) }).ToList(), ct);
        await agents;

        var all = new[] { quotations, orders, invoices, pos, agents }.Where(t => t != null).SelectMany(t => t.Result).ToArray();
        return new RecentDocuments(all.OrderByDescending(x => x.HappenedAt).ThenByDescending(x => x.Id).Take(take).ToList());
    }

    /// <summary>
    /// Masks only values of at least seven ASCII digits, keeping the first three and last four:
    /// "0712345678" becomes "071••••5678"; anything else, including null, is returned unchanged.
    /// </summary>
    private static string? MaskMsisdn(string? m) => m is { Length: >= 7 } v && v.All(char.IsAsciiDigit) ? $"{v[..3]}••••{v[^4..]}" : m;

    /// <summary>
    /// Net cash per month: debits into cash-type control account lines count as in and credits as
    /// out, grouped by month in memory and ordered by month; months with no lines produce no point.
    /// </summary>
    private async Task<CashFlow> CashFlowAsync(int months, CancellationToken ct)
    {
        var firstMonth = FirstOfMonth(DateOnly.FromDateTime(DateTime.UtcNow).AddMonths(-(months - 1)));
        var flow = (await db.JournalLines.AsNoTracking()
            .Where(l => l.Entry.Date >= firstMonth && (int)l.Entry.ControlAccountType == (int)ControlAccountType.Cash)
            .Select(l => new { l.Entry.Date, In = l.Debit, Out = l.Credit })
            .ToListAsync(ct))
            .GroupBy(l => new DateOnly(l.Date.Year, l.Date.Month, 1))
            .Select(g => new { Month = g.Key, In = g.Sum(x => x.In), Out = g.Sum(x => x.Out) })
            .OrderBy(x => x.Month)
            .ToList();

        // Labels the series with the first cash control account name found, or "Cash" when there
        // is none.
        var name = await db.ControlAccounts.Where(a => a.Type == ControlAccountType.Cash)
            .Select(a => a.Name).FirstOrDefaultAsync(ct) ?? "Cash";

        var points = new List<MonthAmount>();
        foreach (var row in flow)
        {
            var net = row.In - row.Out;
            points.Add(new MonthAmount(row.Month.Year, row.Month.Month, net));
        }

        return new CashFlow(new CashAccountFlow(name, points.ToArray()));
    }

    /// <summary>
    /// Used to align the monthly windows to the first day of a month.
    /// </summary>
    private static DateOnly FirstOfMonth(DateOnly anyDayInMonth) =>
        new(anyDayInMonth.Year, anyDayInMonth.Month, 1);
}
