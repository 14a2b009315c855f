/*
 * Computes the numbers behind the dashboard widgets, charts and aging reports by reading the EF
 * Core context on each call, with no caching and no shared state beyond the injected AppDbContext.
 * Most public methods first settle a date window, either from DocumentClock.TodayPkt or from
 * Window for named ranges, then load rows and aggregate them in memory. The summary methods
 * combine ProductExpenseAgg, GeneralExpenseTotal, AdjNetAgg, ReturnsAgg and PartyReceivedTotal
 * into one net formula. The cash methods rebuild balances from Posted or Approved journal lines
 * through RunningTotals.Balances. The receivable aging methods call
 * PartyService.ReconcileReceivablesAsync before reading Party balances, and both aging paths
 * settle allocations against bills oldest first.
 */
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Application.Documents;
using BusinessPlatform.Application.Mapping;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

// KPIs/charts computed from the ledger on demand ("React UI on real data"). Today is PKT.
public sealed partial class DashboardService(AppDbContext db) : IDashboardService
{
    internal sealed record OpenBill(Guid PartyId, DateOnly Date, DateOnly? DueDate, decimal Open);

    internal sealed record PartyTerms(Guid Id, string Name, int? PaymentTermDays, decimal Balance);

    internal sealed record UserSum(Guid? UserId, int Count, decimal Amount);

    internal sealed record UserDrawer(Guid UserId, decimal Short, decimal Over);

    /// <summary>
    /// Builds the operations tiles: receivable dues and credit, stock value and quantity, expiry
    /// counts and reorder counts. Stock rows are loaded once and grouped in memory twice, once for
    /// value and once for reorder quantities.
    /// </summary>
    public async Task<OperationsWidgetsDto> GetOperationsWidgetsAsync(CancellationToken ct)
    {
        // "Customer dues (who owes you)" = live receivable AR balance (non-walk-in debtors).
        // Party.Balance is the AR memo convention: positive = they owe us. Credit stays 0.
        var customerDues = await db.Parties.AsNoTracking()
            .Where(p => !p.IsSystemWalkIn && p.Balance > 0m).SumAsync(p => (decimal?)p.Balance, ct) ?? 0m;
        // Credit balances are negated before summing, so a party at -250 adds 250. The nullable
        // sum turns an empty set into 0 rather than throwing.
        var creditOwned = await db.Parties.AsNoTracking()
            .Where(p => !p.IsSystemWalkIn && p.Balance < 0m).SumAsync(p => (decimal?)-p.Balance, ct) ?? 0m;

        // Only non-archived products and active variants are listed, and the loops below walk
        // these lists, so stock held by archived products or inactive variants never reaches the
        // value or quantity totals.
        var products = await db.Products.AsNoTracking().Where(x => !x.IsArchived).Select(x => new { x.Id, x.ExpirationDate, x.LowStockThreshold }).ToListAsync(ct);
        var variants = await db.ProductVariants.AsNoTracking().Where(x => x.IsActive).Select(x => new { x.Id, x.ExpirationDate, x.LowStockThreshold }).ToListAsync(ct);
        // Every stock row is loaded without a filter, because the same list feeds the value maps
        // here and the reorder maps further down.
        var stockRows = await db.StockBalances.AsNoTracking().Select(x => new { x.ProductId, x.ProductVariantId, x.QuantityOnHand, x.AverageCost }).ToListAsync(ct);
        // Rows with no variant belong to the product itself and are keyed by ProductId, which
        // these rows are taken to carry. Value is quantity times average cost per row: rows of 10
        // at 5 and 4 at 6 give Qty 14 and Value 74.
        var byProduct = stockRows.Where(s => s.ProductVariantId == null)
            .GroupBy(s => s.ProductId!.Value)
            .ToDictionary(g => g.Key, g => new { Qty = g.Sum(x => x.QuantityOnHand), Value = g.Sum(x => x.QuantityOnHand * x.AverageCost) });
        // Variant-level rows are keyed by the variant id, so variant stock is never added to its
        // parent product's entry in byProduct.
        var byVariant = stockRows.Where(s => s.ProductVariantId != null)
            .GroupBy(s => s.ProductVariantId!.Value)
            .ToDictionary(g => g.Key, g => new { Qty = g.Sum(x => x.QuantityOnHand), Value = g.Sum(x => x.QuantityOnHand * x.AverageCost) });

        // Expiry checks compare plain dates against today's PKT date, so the time of day has no
        // effect.
        var today = DocumentClock.TodayPkt();
        int expired = 0, near = 0;
        decimal inventoryValue = 0m, productQty = 0m, variantQty = 0m;
        // An expiry date before today counts as expired. A date from today up to today plus 30
        // days, both inclusive, counts as near. With today as the 1st, the 31st is near and the
        // day after it is counted in neither.
        foreach (var p in products)
        {
            if (p.ExpirationDate is { } pe) { if (pe < today) expired++; else if (pe <= today.AddDays(30)) near++; }
            // When no stock row exists, TryGetValue leaves the anonymous value null, so the
            // null-coalescing below adds zero.
            byProduct.TryGetValue(p.Id, out var a);
            inventoryValue += a?.Value ?? 0m;
            productQty += a?.Qty ?? 0m;
        }
        foreach (var v in variants)
        {
            if (v.ExpirationDate is { } ve) { if (ve < today) expired++; else if (ve <= today.AddDays(30)) near++; }
            byVariant.TryGetValue(v.Id, out var a);
            inventoryValue += a?.Value ?? 0m;
            variantQty += a?.Qty ?? 0m;
        }

        // Only items with a positive LowStockThreshold are considered for reorder, so a threshold
        // of zero turns low-stock reporting off for that item.
        var productReorder = await db.Products.AsNoTracking().Where(x => !x.IsArchived && x.LowStockThreshold > 0)
            .Select(x => new ProductReorder(x.Id, x.LowStockThreshold)).ToListAsync(ct);
        var variantReorder = await db.ProductVariants.AsNoTracking().Where(x => x.IsActive && x.LowStockThreshold > 0)
            .Select(x => new VariantReorder(x.Id, x.LowStockThreshold)).ToListAsync(ct);
        // These maps repeat the grouping of byProduct and byVariant but keep only the quantity,
        // keyed the same way.
        var productQtyMap = stockRows.Where(s => s.ProductVariantId == null)
            .GroupBy(s => s.ProductId!.Value).ToDictionary(g => g.Key, g => g.Sum(x => x.QuantityOnHand));
        var variantQtyMap = stockRows.Where(s => s.ProductVariantId != null)
            .GroupBy(s => s.ProductVariantId!.Value).ToDictionary(g => g.Key, g => g.Sum(x => x.QuantityOnHand));

        int low = 0, out_ = 0;
        foreach (var p in productReorder)
        {
            // GetValueOrDefault gives 0 for a product with no stock row, so such a product counts
            // as out of stock.
            var qty = productQtyMap.GetValueOrDefault(p.Id);
            // Zero or negative stock counts as out; otherwise stock below the threshold counts as
            // low. With threshold 5, quantity 0 is out, 3 is low, and 5 is neither.
            if (qty <= 0m) out_++; else if (qty < p.Threshold) low++;
        }
        foreach (var v in variantReorder)
        {
            // A variant with no stock row of its own falls back to the product-level quantity
            // before the same out and low tests.
            var qty = variantQtyMap.TryGetValue(v.Id, out var q) ? q : productQtyMap.GetValueOrDefault(v.ProductId);
            if (qty <= 0m) out_++; else if (qty < v.Threshold) low++;
        }

        // Money figures are rounded to 2 places and quantities to whole units. Math.Round with no
        // mode rounds midpoints to even, so 2.5 becomes 2.
        return new OperationsWidgetsDto(Math.Round(customerDues, 2), Math.Round(creditOwned, 2), Math.Round(inventoryValue, 2),
            Math.Round(productQty), Math.Round(variantQty), expired, near, low, out_);
    }

    /// <summary>
    /// Summary for today's PKT date only. The net figure is built from the shared aggregation
    /// helpers, and the pending count covers every document set listed below.
    /// </summary>
    public async Task<DashboardSummaryDto> GetSummaryAsync(CancellationToken ct)
    {
        var today = DocumentClock.TodayPkt();

        // Sales CANCEL in place (never posted Reversals), so Status != Cancelled == net sales.
        var salesT = await db.SalesInvoices.AsNoTracking()
            .Where(x => x.Status != DocumentStatus.Cancelled && x.Date == today)
            .Select(x => new { x.GrandTotal, x.TaxTotal }).ToListAsync(ct);

        // Each helper is called with from and to both set to today, so it sees a single day.
        var prodGross = await ProductExpenseAgg(today, today, ct);
        var svcGross = await GeneralExpenseTotal(today, today, ct);
        var adjT = await AdjNetAgg(today, today, ct);
        var (retSale, retPur) = await ReturnsAgg(today, today, ct);
        var receivedT = await PartyReceivedTotal(today, today, ct);

        // Sales less both expense kinds, plus net adjustment cost, less customer and supplier
        // returns. Sales 1000, product 200, general 50, adjustment +10, customer returns 30 and
        // supplier returns 20 give 710. Adding receipts of 100 makes totalCollection 810.
        var net = (salesT.Sum(x => x.GrandTotal) - prodGross - svcGross + adjT - retSale - retPur);
        var totalCollection = net + receivedT;

        // Needs attention: unposted drafts + anything Failed (across every document repo).
        var drafts = await CountPending<SalesInvoice>(db.SalesInvoices.AsNoTracking(), ct)
                   + await CountPending<PurchasePayment>(db.PurchasePayments.AsNoTracking(), ct)
                   + await CountPending<PartyPayment>(db.PartyPayments.AsNoTracking(), ct)
                   + await CountPending<ProductExpense>(db.ProductExpenses.AsNoTracking(), ct)
                   + await CountPending<GeneralExpense>(db.GeneralExpenses.AsNoTracking(), ct)
                   + await CountPending<InventoryAdjustment>(db.InventoryAdjustments.AsNoTracking(), ct)
                   + await CountPending<CustomerReturn>(db.CustomerReturns.AsNoTracking(), ct)
                   + await CountPending<SupplierReturn>(db.SupplierReturns.AsNoTracking(), ct);

        // Tax comes from the same non-cancelled invoices as the sales figure, and the expense
        // figure is the product and general expense totals added together.
        return new DashboardSummaryDto(totalCollection, salesT.Sum(x => x.TaxTotal), 1, prodGross + svcGross, drafts);
    }

    // PKT wall-clock bound (PKT is UTC+5, no DST) for range aggregations.
    private static DateTimeOffset StartUtc(DateOnly d) => new(d.ToDateTime(TimeOnly.MinValue), TimeSpan.FromHours(5));

    /// <summary>
    /// Rebuilds ledger balances for the cash and bank accounts and adds a seven-day series of
    /// receipts, payments and expenses. Balances cover the whole ledger; only the series is
    /// time-bounded.
    /// </summary>
    public async Task<CashPositionDto> GetCashPositionAsync(CancellationToken ct)
    {
        var accounts = await db.Accounts.AsNoTracking().ToListAsync(ct);
        // Journal headers and lines are loaded in full and joined in memory by entry id. Lines of
        // entries that are neither Posted nor Approved are left out.
        var journal = await db.JournalEntries.AsNoTracking().Select(j => new { j.Id, j.Status, j.Date }).ToListAsync(ct);
        var openOrApproved = new HashSet<Guid>(journal.Where(j => j.Status == JournalEntryStatus.Posted || j.Status == JournalEntryStatus.Approved).Select(j => j.Id));
        var validLines = (await db.JournalLines.AsNoTracking().Select(l => new { l.AccountId, l.Debit, l.Credit, l.JournalEntryId }).ToListAsync(ct))
            .Where(l => openOrApproved.Contains(l.JournalEntryId)).ToList();
        // Party.Balance memo (truth): Receivable = live AR (+1=owe).
        var parties = await db.Parties.AsNoTracking().Select(p => new { p.Type, p.Balance }).ToListAsync(ct);

        // The receivable party balances are summed as stored. Payable balances are negated first,
        // so a payable party at -300 contributes 300.
        var bals = RunningTotals.Balances(accounts, validLines,
            parties.Where(q => q.Type == PartyType.Receivable).Sum(q => q.Balance),
            parties.Where(q => q.Type == PartyType.Payable).Sum(q => -q.Balance));

        // Find gives the string form of the first account id with the given code, or null when no
        // account has that code.
        string? Find(int code) => accounts.FirstOrDefault(a => a.Code == code)?.Id.ToString();
        // Only posting asset accounts classed as Cash or BankBalance appear. Zero balances are
        // dropped, and the rest are ordered by absolute size, so -900 comes before 500.
        var breakdown = accounts.Where(a => a.IsPosting && a.Type == AccountType.Asset && a.TenantReportClassification is TenantFinancialReportLineItem.Cash or TenantFinancialReportLineItem.BankBalance)
            .Select(a => new AccountBalance(a.Id, a.Name, bals.TryGetValue(a.Id, out var b) ? b : 0m)).Where(x => x.Balance != 0m).OrderByDescending(x => Math.Abs(x.Balance)).ToList();

        var today = DocumentClock.TodayPkt();
        // A cutoff of today minus 6 gives seven days that include today.
        var cutoff = today.AddDays(-6);
        // Posted party receipts since the cutoff are grouped per date. Payments and expenses
        // follow the same pattern, and expenses merge general and product expense header Amounts
        // before grouping.
        var receipts = LedgerTotal(await db.PartyPayments.AsNoTracking().Where(x => x.Status == DocumentStatus.Posted && x.Direction == PartyPaymentDirection.Receipt && x.Date >= cutoff).Select(x => new { x.Date, x.Amount }).ToListAsync(ct), x => x.Date, x => x.Amount);
        var payments = LedgerTotal(await db.PartyPayments.AsNoTracking().Where(x => x.Status == DocumentStatus.Posted && x.Direction == PartyPaymentDirection.Payment && x.Date >= cutoff).Select(x => new { x.Date, x.Amount }).ToListAsync(ct), x => x.Date, x => x.Amount);
        var expenses = LedgerTotal((await db.GeneralExpenses.AsNoTracking().Where(x => x.Status == DocumentStatus.Posted && x.Date >= cutoff).Select(x => new { x.Date, x.Amount }).ToListAsync(ct)).Concat(await db.ProductExpenses.AsNoTracking().Where(x => x.Status == DocumentStatus.Posted && x.Date >= cutoff).Select(x => new { x.Date, x.Amount }).ToListAsync(ct)), x => x.Date, x => x.Amount);

        // One CashDay for each of the seven dates. A date with no rows reads 0 through
        // LedgerAmount, so the series always has seven entries.
        var series = Enumerable.Range(0, 7).Select(i => cutoff.AddDays(i)).Select(date => new CashDay(date.ToString(StatementFormat.DateFormat), LedgerAmount(receipts, date), LedgerAmount(payments, date), LedgerAmount(expenses, date))).ToList();
        // Drawer and EasyPaisa compare each breakdown id with the account found for codes 1999 and
        // 2004. Because zero balances were dropped from breakdown, such an account at zero gives
        // 0. Bank sums every breakdown entry whose name starts with the bank bucket prefix.
        return new CashPositionDto(
            Drawer: breakdown.Where(a => a.Id.ToString() == Find(1999)).Sum(x => x.Balance),
            Bank: breakdown.Where(a => a.Name.StartsWith(SystemAccountNames.BankBucketPrefix)).Sum(x => x.Balance),
            EasyPaisa: breakdown.Where(a => a.Id.ToString() == Find(2004)).Sum(x => x.Balance),
            Breakdown: breakdown, SevenDay: series);
    }

    /// <summary>
    /// Groups rows by the day selector and sums the amount selector, so two rows of 40 and 60 on
    /// one date become a single entry of 100.
    /// </summary>
    private static Dictionary<DateOnly, decimal> LedgerTotal<T>(IEnumerable<T> rows, Func<T, DateOnly> day, Func<T, decimal> amt)
        => rows.GroupBy(day).ToDictionary(g => g.Key, g => g.Sum(amt));
    /// <summary>
    /// Reads a day's total from a LedgerTotal map, giving 0 for a day with no rows.
    /// </summary>
    private static decimal LedgerAmount(Dictionary<DateOnly, decimal> d, DateOnly day) => d.TryGetValue(day, out var v) ? v : 0m;

    /// <summary>
    /// Lists products sold on posted invoices dated from 30 days before today through today, one
    /// entry per product, newest sale first.
    /// </summary>
    public async Task<IReadOnlyList<VarientSaleDto>> GetProductsLastSoldAsync(CancellationToken ct)
    {
        var cutoff = DocumentClock.TodayPkt().AddDays(-30);
        // Invoice date and CreatedAt are brought along so the last-sold timestamp can be rebuilt
        // below.
        var q = await db.SalesInvoiceLines.AsNoTracking().Where(l => l.SalesInvoice.Status == DocumentStatus.Posted && l.SalesInvoice.Date >= cutoff)
            .Select(l => new { l.ProductId, l.ProductVariantId, l.ProductName, l.UnitPrice, QuantitySold = l.Quantity, l.SalesInvoice.Date, l.SalesInvoice.CreatedAt }).ToListAsync(ct);

        // Variants are joined to their product to pick up the product name, and keyed by variant
        // id for lookup per line.
        var variants = await db.ProductVariants.AsNoTracking().Join(db.Products.AsNoTracking(), v => v.ProductId, p => p.Id, (v, p) => new { v.Id, v.ProductId, v.Barcode, p.Name, v.IsActive }).ToDictionaryAsync(v => v.Id, ct);
        var products = await db.Products.AsNoTracking().ToDictionaryAsync(p => p.Id, ct);

        // A line resolves to its variant when the variant id is known; otherwise to its product;
        // otherwise it is dropped. Grouping by ProductId merges all variants of one product, and
        // the first row of each group supplies the id, name, barcode and active flag.
        return q.Select(l => new { Line = l, Row = l.ProductVariantId is { } vid && variants.TryGetValue(vid, out var v) ? new { Id = (Guid?)v.Id, ProductId = v.ProductId, v.Name, v.Barcode, Active = v.IsActive, IsVariant = true }
            : l.ProductId is { } pid && products.TryGetValue(pid, out var p) ? new { Id = (Guid?)null, ProductId = pid, p.Name, Barcode = p.Barcode, Active = p.IsActive, IsVariant = false } : null })
            .Where(x => x.Row != null).GroupBy(k => k.Row!.ProductId).Select(g =>
            {
                var lines = g.Select(k => k.Line).ToList();
                // The last-sold moment is the invoice date plus the time of day read from
                // CreatedAt's own clock, taken with a +05:00 offset. An invoice dated some day
                // whose CreatedAt reads 14:30 gives that date at 14:30 +05:00.
                return new VarientSaleDto(g.Key, g.First().Row!.Id, g.First().Row!.Name, g.First().Row!.Barcode, lines.Sum(x => x.QuantitySold), lines.Sum(x => x.QuantitySold * x.UnitPrice),
                    (lines.Max(x => (long?)(x.Date.ToDateTime(TimeOnly.MinValue).Ticks + x.CreatedAt.Ticks % TimeSpan.TicksPerDay))) is { } ts ? new DateTimeOffset(new DateTime(ts, DateTimeKind.Unspecified), TimeSpan.FromHours(5)) : default, g.First().Row!.Active, g.First().Row!.IsVariant);
            }).OrderByDescending(x => x.LastSoldAt).ToList();
    }

    /// <summary>
    /// Like GetProductsLastSoldAsync, but it filters on each line's CreatedAt instead of the
    /// invoice date, and it uses the largest CreatedAt as the last-sold time.
    /// </summary>
    public async Task<IReadOnlyList<VarientSaleDto>> GetProductsSalesPeriodAsync(CancellationToken ct)
    {
        // The cutoff is PKT midnight two days before today, so the window spans the day before
        // yesterday, yesterday and today so far.
        var cutoff = StartUtc(DocumentClock.TodayPkt().AddDays(-2));
        var q = await db.SalesInvoiceLines.AsNoTracking().Where(l => l.SalesInvoice.Status == DocumentStatus.Posted && l.CreatedAt >= cutoff)
            .Select(l => new { l.ProductId, l.ProductVariantId, l.ProductName, l.UnitPrice, QuantitySold = l.Quantity, l.CreatedAt }).ToListAsync(ct);

        var variants = await db.ProductVariants.AsNoTracking().Join(db.Products.AsNoTracking(), v => v.ProductId, p => p.Id, (v, p) => new { v.Id, v.ProductId, v.Barcode, p.Name, v.IsActive }).ToDictionaryAsync(v => v.Id, ct);
        var products = await db.Products.AsNoTracking().ToDictionaryAsync(p => p.Id, ct);

        return q.Select(l => new { Line = l, Row = l.ProductVariantId is { } vid && variants.TryGetValue(vid, out var v) ? new { Id = (Guid?)v.Id, ProductId = v.ProductId, v.Name, v.Barcode, Active = v.IsActive, IsVariant = true }
            : l.ProductId is { } pid && products.TryGetValue(pid, out var p) ? new { Id = (Guid?)null, ProductId = pid, p.Name, Barcode = p.Barcode, Active = p.IsActive, IsVariant = false } : null })
            .Where(x => x.Row != null).GroupBy(k => k.Row!.ProductId).Select(g =>
            {
                var lines = g.Select(k => k.Line).ToList();
                return new VarientSaleDto(g.Key, g.First().Row!.Id, g.First().Row!.Name, g.First().Row!.Barcode, lines.Sum(x => x.QuantitySold), lines.Sum(x => x.QuantitySold * x.UnitPrice), lines.Max(x => x.CreatedAt), g.First().Row!.Active, g.First().Row!.IsVariant);
            }).OrderByDescending(x => x.LastSoldAt).ToList();
    }

    // --- Shared aggregations (mirror StatementService exactly) ---

    private async Task<decimal> ProductExpenseAgg(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // The expense lines come back with each row through the projection, so the sum below needs
        // no further query. Both date bounds are inclusive.
        var ds = await db.ProductExpenses.AsNoTracking()
            .Where(x => x.Status == DocumentStatus.Posted && x.Date >= from && x.Date <= to)
            .Select(x => new { x.Lines, x.Amount }).ToListAsync(ct);
        // A product expense with lines is valued as the sum of its lines. One with no lines is
        // valued at its Amount.
        return ds.Sum(x => x.Lines.Any() ? x.Lines.Sum(l => l.Amount) : x.Amount);
    }

    /// <summary>
    /// The nullable sum makes an empty range give 0 rather than throw.
    /// </summary>
    private async Task<decimal> GeneralExpenseTotal(DateOnly from, DateOnly to, CancellationToken ct) =>
        await db.GeneralExpenses.AsNoTracking()
            .Where(x => x.Status == DocumentStatus.Posted && x.Date >= from && x.Date <= to)
            .SumAsync(x => (decimal?)x.Amount, ct) ?? 0m;

    /// <summary>
    /// Net cost effect of posted adjustment lines, with a missing CostUp or CostDown read as zero.
    /// Lines of up 40 and down 15 net to 25.
    /// </summary>
    private async Task<decimal> AdjNetAgg(DateOnly from, DateOnly to, CancellationToken ct)
    {
        var adjs = await db.InventoryAdjustments.AsNoTracking()
            .Where(x => x.Status == DocumentStatus.Posted && x.Date >= from && x.Date <= to).Select(x => x.Lines).ToListAsync(ct);
        // SelectMany flattens each document's line collection before the sum.
        return adjs.SelectMany(l => l).Sum(l => (l.CostUp ?? 0m) - (l.CostDown ?? 0m));
    }

    private async Task<decimal> PartyReceivedTotal(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Only posted receipts count; outgoing payments are filtered out here.
        var ds = await db.PartyPayments.AsNoTracking()
            .Where(x => x.Status == DocumentStatus.Posted && x.Date >= from && x.Date <= to && x.Direction == PartyPaymentDirection.Receipt)
            .Select(x => new { x.NetPayableAdjustment, x.Allocations, x.Amount }).ToListAsync(ct);
        // Settlement total = the REAL cash/bank out+in owed to us (Amount) + the writeoff
        // NetPayableAdjustment + FX BookAmount on each Allocation (Sales counts only).
        // Allocations are the EXCLUSIVE owner of writeoffs (flat NetPayableAdjustment must be 0).
        return ds.Sum(x => x.Amount + x.NetPayableAdjustment
            + x.Allocations.Where(a => a.TargetKind == PaymentTargetKind.Sales).Sum(a => a.BookAmount + a.NetSettlementAdjustment));
    }

    /// <summary>
    /// Returns the posted customer-return and supplier-return net totals for the inclusive range as
    /// a pair, in that order.
    /// </summary>
    private async Task<(decimal saleReturns, decimal purchaseReturns)> ReturnsAgg(DateOnly from, DateOnly to, CancellationToken ct)
    {
        var sr = await db.CustomerReturns.AsNoTracking()
            .Where(x => x.Status == DocumentStatus.Posted && x.Date >= from && x.Date <= to).Select(x => x.NetTotal).ToListAsync(ct);
        var pr = await db.SupplierReturns.AsNoTracking()
            .Where(x => x.Status == DocumentStatus.Posted && x.Date >= from && x.Date <= to).Select(x => x.NetTotal).ToListAsync(ct);
        return (sr.Sum(), pr.Sum());
    }

    /// <summary>
    /// The range is trimmed and lower-cased before matching. "week" gives the same window as
    /// "last_week", and "year" covers 365 days ending today. Any other value, including "today" and
    /// "all", returns (default, default), which callers read as an open start and an end of today.
    /// </summary>
    private (DateOnly from, DateOnly to) Window(string range) => range.Trim().ToLowerInvariant() switch
    {
        // CALENDAR weeks: rolling 7-day windows bear no relation to the weekday-bucketed
        // chart and double-count the boundary day in consecutive weeks.
        "yesterday" => (DocumentClock.TodayPkt().AddDays(-1), DocumentClock.TodayPkt().AddDays(-1)),
        "this_week" => (DocumentClock.StartOfIsoWeekPkt(DocumentClock.TodayPkt()), DocumentClock.StartOfIsoWeekPkt(DocumentClock.TodayPkt()).AddDays(6)),
        "last_week" => (DocumentClock.StartOfIsoWeekPkt(DocumentClock.TodayPkt()).AddDays(-7), DocumentClock.StartOfIsoWeekPkt(DocumentClock.TodayPkt()).AddDays(-1)),
        "week" => (DocumentClock.StartOfIsoWeekPkt(DocumentClock.TodayPkt()).AddDays(-7), DocumentClock.StartOfIsoWeekPkt(DocumentClock.TodayPkt()).AddDays(-1)),
        "this_month" => (DocumentClock.StartOfMonthPkt(DocumentClock.TodayPkt()), DocumentClock.TodayPkt()),
        "last_month" => (DocumentClock.StartOfMonthPkt(DocumentClock.TodayPkt()).AddMonths(-1), DocumentClock.StartOfMonthPkt(DocumentClock.TodayPkt()).AddDays(-1)),
        "year" => (DocumentClock.TodayPkt().AddDays(-364), DocumentClock.TodayPkt()),
        _ => default,
    };

    /// <summary>
    /// Summary for a named range. "today" is resolved here because Window does not know it. "all"
    /// and any unknown name leave from at DateOnly.MinValue, and a default end becomes today.
    /// </summary>
    public async Task<DashboardSummaryDto> GetDashboardSummaryAsync(string range, CancellationToken ct = default)
    {
        var (from, to) = range.Trim().ToLowerInvariant() switch
        {
            "today" => (DocumentClock.TodayPkt(), DocumentClock.TodayPkt()),
            _ => Window(range)
        };
        // For "all", from is forced to default, so every date up to the end bound is included.
        if (range.Trim().ToLowerInvariant() == "all")
            from = default;
        var today = DocumentClock.TodayPkt();

        // A default end is replaced by today before each helper call, so the helpers always get a
        // real upper bound.
        var prodGross = await ProductExpenseAgg(from == default ? default : from, to == default ? today : to, ct);
        var svcGross = await GeneralExpenseTotal(from == default ? default : from, to == default ? today : to, ct);

        // Sales and tax come from two separate queries over the same non-cancelled invoices in the
        // window.
        var saleTotal = await db.SalesInvoices.AsNoTracking().Where(x => x.Status != DocumentStatus.Cancelled && x.Date >= from && x.Date <= (to == default ? today : to))
                .SumAsync(x => (decimal?)x.GrandTotal, ct) ?? 0m;
        var saleTax = await db.SalesInvoices.AsNoTracking().Where(x => x.Status != DocumentStatus.Cancelled && x.Date >= from && x.Date <= (to == default ? today : to))
                .SumAsync(x => (decimal?)x.TaxTotal, ct) ?? 0m;
        var adjT = await AdjNetAgg(from == default ? default : from, to == default ? today : to, ct);
        var (retSale, retPur) = await ReturnsAgg(from == default ? default : from, to == default ? today : to, ct);
        var receivedT = await PartyReceivedTotal(from == default ? default : from, to == default ? today : to, ct);

        // Same net formula as GetSummaryAsync, applied to the chosen window.
        var net = (saleTotal - prodGross - svcGross + adjT - retSale - retPur);
        var totalCollection = net + receivedT;

        // The pending count ignores the window and covers all dates.
        var drafts = await CountPending<SalesInvoice>(db.SalesInvoices.AsNoTracking(), ct) + await CountPending<PurchasePayment>(db.PurchasePayments.AsNoTracking(), ct) + await CountPending<PartyPayment>(db.PartyPayments.AsNoTracking(), ct) + await CountPending<ProductExpense>(db.ProductExpenses.AsNoTracking(), ct) + await CountPending<GeneralExpense>(db.GeneralExpenses.AsNoTracking(), ct) + await CountPending<InventoryAdjustment>(db.InventoryAdjustments.AsNoTracking(), ct) + await CountPending<CustomerReturn>(db.CustomerReturns.AsNoTracking(), ct) + await CountPending<SupplierReturn>(db.SupplierReturns.AsNoTracking(), ct);

        return new DashboardSummaryDto(totalCollection, saleTax, 1, prodGross + svcGross, drafts);
    }

    /// <summary>
    /// Same balances and breakdown as the parameterless overload. Only the exact string "year" adds
    /// a series, with no trimming or lower-casing, so any other value returns an empty one.
    /// </summary>
    public async Task<CashPositionDto> GetCashPositionAsync(string range, CancellationToken ct = default)
    {
        var (from, to) = Window(range);
        var today = DocumentClock.TodayPkt();

        var accounts = await db.Accounts.AsNoTracking().ToListAsync(ct);
        var journal = await db.JournalEntries.AsNoTracking().Select(j => new { j.Id, j.Status, j.Date }).ToListAsync(ct);
        var openOrApproved = new HashSet<Guid>(journal.Where(j => j.Status is JournalEntryStatus.Posted or JournalEntryStatus.Approved).Select(j => j.Id));
        var validLines = (await db.JournalLines.AsNoTracking().Select(l => new { l.AccountId, l.Debit, l.Credit, l.JournalEntryId }).ToListAsync(ct)).Where(l => openOrApproved.Contains(l.JournalEntryId)).ToList();
        var parties = await db.Parties.AsNoTracking().Select(p => new { p.Type, p.Balance }).ToListAsync(ct);

        var bals = RunningTotals.Balances(accounts, validLines, parties.Where(q => q.Type == PartyType.Receivable).Sum(q => q.Balance), parties.Where(q => q.Type == PartyType.Payable).Sum(q => -q.Balance));

        string? Find(int code) => accounts.FirstOrDefault(a => a.Code == code)?.Id.ToString();
        var breakdown = accounts.Where(a => a.IsPosting && a.Type == AccountType.Asset && a.TenantReportClassification is TenantFinancialReportLineItem.Cash or TenantFinancialReportLineItem.BankBalance)
            .Select(a => new AccountBalance(a.Id, a.Name, bals.TryGetValue(a.Id, out var b) ? b : 0m)).Where(x => x.Balance != 0m).OrderByDescending(x => Math.Abs(x.Balance)).ToList();

        var dto = new CashPositionDto(
            Drawer: breakdown.Where(a => a.Id.ToString() == Find(1999)).Sum(x => x.Balance),
            Bank: breakdown.Where(a => a.Name.StartsWith(SystemAccountNames.BankBucketPrefix)).Sum(x => x.Balance),
            EasyPaisa: breakdown.Where(a => a.Id.ToString() == Find(2004)).Sum(x => x.Balance),
            Breakdown: breakdown);

        // 365-day trend over specific range
        IReadOnlyList<CashDay> series = [];
        if (range == "year")
        {
            // Starting 364 days back gives 365 dates that include today.
            var trendCutoff = today.AddDays(-364);
            var receipts = LedgerTotal(await db.PartyPayments.AsNoTracking().Where(x => x.Status == DocumentStatus.Posted && x.Direction == PartyPaymentDirection.Receipt && x.Date >= trendCutoff).Select(x => new { x.Date, x.Amount }).ToListAsync(ct), x => x.Date, x => x.Amount);
            var payments = LedgerTotal(await db.PartyPayments.AsNoTracking().Where(x => x.Status == DocumentStatus.Posted && x.Direction == PartyPaymentDirection.Payment && x.Date >= trendCutoff).Select(x => new { x.Date, x.Amount }).ToListAsync(ct), x => x.Date, x => x.Amount);
            var expenses = LedgerTotal((await db.GeneralExpenses.AsNoTracking().Where(x => x.Status == DocumentStatus.Posted && x.Date >= trendCutoff).Select(x => new { x.Date, x.Amount }).ToListAsync(ct)).Concat(await db.ProductExpenses.AsNoTracking().Where(x => x.Status == DocumentStatus.Posted && x.Date >= trendCutoff).Select(x => new { x.Date, x.Amount }).ToListAsync(ct)), x => x.Date, x => x.Amount);
            // One CashDay per date, with 0 on days that have no rows, so the series always has 365
            // entries.
            series = Enumerable.Range(0, 365).Select(i => trendCutoff.AddDays(i)).Select(date => new CashDay(date.ToString(StatementFormat.DateFormat), LedgerAmount(receipts, date), LedgerAmount(payments, date), LedgerAmount(expenses, date))).ToList();
        }
        // The with-expression replaces SevenDay on a copy of dto, so for other ranges the series
        // is empty rather than missing.
        return dto with { SevenDay = series };
    }

    /// <summary>
    /// Products sold on posted invoices within a named range, built the same way as
    /// GetProductsLastSoldAsync. "all" and unknown names span from DateOnly.MinValue to today.
    /// </summary>
    public async Task<IReadOnlyList<VarientSaleDto>> GetSoldProductsAsync(string range, CancellationToken ct = default)
    {
        var (from, to) = range.Trim().ToLowerInvariant() switch
        {
            "today" => (DocumentClock.TodayPkt(), DocumentClock.TodayPkt()),
            _ => Window(range)
        };
        if (range.Trim().ToLowerInvariant() == "all")
        {
            from = default;
            to = default;
        }

        // A default end becomes today, so an open range still has an upper bound.
        var defTo = to == default ? DocumentClock.TodayPkt() : to;

        var q = await db.SalesInvoiceLines.AsNoTracking().Where(l => l.SalesInvoice.Status == DocumentStatus.Posted && l.SalesInvoice.Date >= from && l.SalesInvoice.Date <= defTo)
            .Select(l => new { l.ProductId, l.ProductVariantId, l.ProductName, l.UnitPrice, QuantitySold = l.Quantity, l.SalesInvoice.Date, l.SalesInvoice.CreatedAt }).ToListAsync(ct);

        var variants = await db.ProductVariants.AsNoTracking().Join(db.Products.AsNoTracking(), v => v.ProductId, p => p.Id, (v, p) => new { v.Id, v.ProductId, v.Barcode, p.Name, v.IsActive }).ToDictionaryAsync(v => v.Id, ct);
        var products = await db.Products.AsNoTracking().ToDictionaryAsync(p => p.Id, ct);

        return q.Select(l => new { Line = l, Row = l.ProductVariantId is { } vid && variants.TryGetValue(vid, out var v) ? new { Id = (Guid?)v.Id, ProductId = v.ProductId, v.Name, v.Barcode, Active = v.IsActive, IsVariant = true }
            : l.ProductId is { } pid && products.TryGetValue(pid, out var p) ? new { Id = (Guid?)null, ProductId = pid, p.Name, Barcode = p.Barcode, Active = p.IsActive, IsVariant = false } : null })
            .Where(x => x.Row != null).GroupBy(k => k.Row!.ProductId).Select(g =>
            {
                var lines = g.Select(k => k.Line).ToList();
                return new VarientSaleDto(g.Key, g.First().Row!.Id, g.First().Row!.Name, g.First().Row!.Barcode, lines.Sum(x => x.QuantitySold), lines.Sum(x => x.QuantitySold * x.UnitPrice),
                    (lines.Max(x => (long?)(x.Date.ToDateTime(TimeOnly.MinValue).Ticks + x.CreatedAt.Ticks % TimeSpan.TicksPerDay))) is { } ts ? new DateTimeOffset(new DateTime(ts, DateTimeKind.Unspecified), TimeSpan.FromHours(5)) : default, g.First().Row!.Active, g.First().Row!.IsVariant);
            }).OrderByDescending(x => x.LastSoldAt).ToList();
    }

    /// <summary>
    /// Sales, expense, adjustment, return and net series between two inclusive dates. Spans up to
    /// 14 days use daily points, up to 62 days weekly points, and longer spans 30-day points. For
    /// 10 days there are 10 labels; for 30 days, (30+6)/7 gives 5 labels 7 days apart; for 90 days,
    /// (90+29)/30 gives 3 labels. When to precedes from, days is zero or negative, and a negative
    /// count makes Enumerable.Range throw.
    /// </summary>
    public async Task<SalesTimeseriesDto> GetSalesTimeseriesAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var days = (to.DayNumber - from.DayNumber) + 1;
        List<DateOnly> labels = days <= 14
            ? [.. Enumerable.Range(0, days).Select(i => from.AddDays(i))]
            : days <= 62 ? [.. Enumerable.Range(0, (days + 6) / 7).Select(i => from.AddDays(i * 7))]
            : [.. Enumerable.Range(0, (days + 29) / 30).Select(i => from.AddDays(i * 30))];

        // Each document set is loaded once for the whole range. Every bucket then filters these
        // lists in memory.
        var sales = await db.SalesInvoices.AsNoTracking().Where(x => x.Status != DocumentStatus.Cancelled && x.Date >= from && x.Date <= to).Select(x => new { x.Date, x.GrandTotal }).ToListAsync(ct);
        var pex = await db.ProductExpenses.AsNoTracking().Where(x => x.Status == DocumentStatus.Posted && x.Date >= from && x.Date <= to).Select(x => new { x.Date, x.Amount, x.Lines }).ToListAsync(ct);
        var gex = await db.GeneralExpenses.AsNoTracking().Where(x => x.Status == DocumentStatus.Posted && x.Date >= from && x.Date <= to).Select(x => new { x.Date, x.Amount }).ToListAsync(ct);
        var adjs = await db.InventoryAdjustments.AsNoTracking().Where(x => x.Status == DocumentStatus.Posted && x.Date >= from && x.Date <= to).Select(x => new { x.Date, x.Lines }).ToListAsync(ct);
        var rets = await db.CustomerReturns.AsNoTracking().Where(x => x.Status == DocumentStatus.Posted && x.Date >= from && x.Date <= to).Select(x => new { x.Date, x.NetTotal }).ToListAsync(ct);

        var points = labels.Select(d =>
        {
            // A bucket runs from its label date to label plus 6 days, or plus 29 days. The last
            // bucket may pass to, but the rows were already cut at to: over 30 days, the last
            // label is from+28 and its end from+34.
            var stepEnd = days <= 14 ? d : d.AddDays((days <= 62 ? 7 : 30) - 1);
            var sl = sales.Where(x => RangeHelpers.Contains(x.Date, d, stepEnd)).Sum(x => x.GrandTotal);
            // Product expenses use the line sum when lines exist, otherwise the header Amount, as
            // in ProductExpenseAgg.
            var pe = pex.Where(x => RangeHelpers.Contains(x.Date, d, stepEnd)).Sum(x => x.Lines.Any() ? x.Lines.Sum(l => l.Amount) : x.Amount);
            var ge = gex.Where(x => RangeHelpers.Contains(x.Date, d, stepEnd)).Sum(x => x.Amount);
            var an = adjs.Where(x => RangeHelpers.Contains(x.Date, d, stepEnd)).SelectMany(x => x.Lines).Sum(l => (l.CostUp ?? 0m) - (l.CostDown ?? 0m));
            var re = rets.Where(x => RangeHelpers.Contains(x.Date, d, stepEnd)).Sum(x => x.NetTotal);
            // Expenses join product and general amounts. Net is sales less expenses, plus
            // adjustment cost, less customer returns. Each value is clamped at zero: sales 100,
            // expenses 150 and no other amounts give net 0.
            return new SalesTimeseriesPointDto(day_label(d, days), Math.Max(0m, sl), Math.Max(0m, pe + ge), Math.Max(0m, an), Math.Max(0m, re), Math.Max(0m, sl - pe - ge + an - re));
        }).ToList();
        return new SalesTimeseriesDto(points);
    }

    /// <summary>
    /// Per-expense-account amounts for a pie chart, with zero slices removed and the rest sorted
    /// largest first.
    /// </summary>
    public async Task<ExpenseBreakdownDto> GetExpenseBreakdownAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // Colours are handed out in slice order before empty slices are removed and the list is
        // sorted, so a slice's colour follows dictionary order rather than its final rank.
        var colors = new[] { "bg-indigo-500", "bg-emerald-500", "bg-amber-500", "bg-rose-500", "bg-sky-500", "bg-fuchsia-500", "bg-teal-500", "bg-orange-500" };
        var all = await db.Accounts.AsNoTracking().ToListAsync(ct);
        // Every expense account becomes a key. The adjustments account is shown under its own
        // label and keyed by the inventory-variance name. DistinctBy keeps only the first account
        // of a repeated name, so its code is the one used for matching.
        var accts = all.Where(a => a.Type == AccountType.Expense)
            .Select(a => (code: a.Code, isNet: a.Code == ChartOfAccounts.Adjustments, name: a.Code == ChartOfAccounts.Adjustments ? "Inventory Variance (Net)" : a.Name))
            .DistinctBy(t => t.name)
            .ToDictionary(t => t.isNet ? SystemAccountNames.InventoryVariance : t.name, t => t.code);

        var pexs = await db.ProductExpenses.AsNoTracking().Where(x => x.Status == DocumentStatus.Posted && x.Date >= from && x.Date <= to).ToListAsync(ct);
        var gexs = await db.GeneralExpenses.AsNoTracking().Where(x => x.Status == DocumentStatus.Posted && x.Date >= from && x.Date <= to).ToListAsync(ct);
        var adjs = await db.InventoryAdjustments.AsNoTracking().Where(x => x.Status == DocumentStatus.Posted && x.Date >= from && x.Date <= to).Select(x => x.Lines).ToListAsync(ct);

        var slices = new List<ExpenseSlice>();
        foreach (var kv in accts)
        {
            // The key equal to "Inventory Variance" sums net adjustment lines. Any other key sums
            // product and general expenses whose default or resolved account has that key's code;
            // a product expense with lines of 30 and 20 counts 50.
            decimal amt = kv.Key switch
            {
                "Inventory Variance" => adjs.SelectMany(l => l).Sum(l => (l.CostUp ?? 0m) - (l.CostDown ?? 0m)),
                _ => pexs.Sum(x => all.Any(a => a.Code == kv.Value && (a.Id == x.DefaultExpenseAccountId || a.Id == x.ResolvedExpenseAccountId)) ? (x.Lines.Any() ? x.Lines.Sum(l => l.Amount) : x.Amount) : 0m)
                    + gexs.Sum(x => all.Any(a => a.Code == kv.Value && (a.Id == x.AccountId || a.Id == x.ResolvedAccountId)) ? x.Amount : 0m),
            };
            // Negative amounts are clamped to zero and then removed with the other empty slices
            // below.
            slices.Add(new ExpenseSlice(kv.Key, Math.Max(0m, amt), colors[slices.Count % colors.Length]));
        }
        slices.RemoveAll(s => s.Amount <= 0m);
        slices.Sort((a, b) => b.Amount.CompareTo(a.Amount));
        return new ExpenseBreakdownDto(slices);
    }

    /// <summary>
    /// Monthly income and cost between two inclusive dates. Buckets start on from's day of month
    /// rather than the first. From the 15th of one month to the 10th two months later gives 3
    /// months; the third start passes to and is dropped, leaving 2 buckets.
    /// </summary>
    public async Task<ProfitTrendDto> GetProfitTrendAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var months = (to.Year - from.Year) * 12 + to.Month - from.Month + 1;
        List<DateOnly> btns = [.. Enumerable.Range(0, months).Select(i => from.AddMonths(i)).Where(d => d >= from && d <= to)];
        // If every bucket start was dropped, one bucket at from remains, so the chart is never
        // empty.
        if (btns.Count == 0) btns = [from];

        var sales = await db.SalesInvoices.AsNoTracking().Where(x => x.Status != DocumentStatus.Cancelled && x.Date >= from && x.Date <= to).Select(x => new { x.Date, x.GrandTotal }).ToListAsync(ct);
        var pex = await db.ProductExpenses.AsNoTracking().Where(x => x.Status == DocumentStatus.Posted && x.Date >= from && x.Date <= to).Select(x => new { x.Date, x.Amount, x.Lines }).ToListAsync(ct);
        var gex = await db.GeneralExpenses.AsNoTracking().Where(x => x.Status == DocumentStatus.Posted && x.Date >= from && x.Date <= to).Select(x => new { x.Date, x.Amount }).ToListAsync(ct);
        var adjs = await db.InventoryAdjustments.AsNoTracking().Where(x => x.Status == DocumentStatus.Posted && x.Date >= from && x.Date <= to).Select(x => new { x.Date, x.Lines }).ToListAsync(ct);
        var rets = await db.CustomerReturns.AsNoTracking().Where(x => x.Status == DocumentStatus.Posted && x.Date >= from && x.Date <= to).Select(x => new { x.Date, x.NetTotal }).ToListAsync(ct);
        // Receipts are loaded with their allocations, so the settlement sum per bucket matches
        // PartyReceivedTotal.
        var pays = await db.PartyPayments.AsNoTracking().Where(x => x.Status == DocumentStatus.Posted && x.Direction == PartyPaymentDirection.Receipt && x.Date >= from && x.Date <= to).Select(x => new { x.Date, x.NetPayableAdjustment, x.Allocations, x.Amount }).ToListAsync(ct);

        var trend = btns.Select(d =>
        {
            // A bucket ends a day before the next monthly step. AddMonths clamps to the month's
            // last day, so a start on the 31st steps to the last day of a shorter month.
            var stepEnd = d.AddMonths(1).AddDays(-1);
            var sl = sales.Where(x => RangeHelpers.Contains(x.Date, d, stepEnd)).Sum(x => x.GrandTotal);
            var pe = pex.Where(x => RangeHelpers.Contains(x.Date, d, stepEnd)).Sum(x => x.Lines.Any() ? x.Lines.Sum(l => l.Amount) : x.Amount);
            var ge = gex.Where(x => RangeHelpers.Contains(x.Date, d, stepEnd)).Sum(x => x.Amount);
            var an = adjs.Where(x => RangeHelpers.Contains(x.Date, d, stepEnd)).SelectMany(x => x.Lines).Sum(l => (l.CostUp ?? 0m) - (l.CostDown ?? 0m));
            var re = rets.Where(x => RangeHelpers.Contains(x.Date, d, stepEnd)).Sum(x => x.NetTotal);
            var rec = pays.Where(x => RangeHelpers.Contains(x.Date, d, stepEnd)).Sum(x => x.Amount + x.NetPayableAdjustment + x.Allocations.Where(a => a.TargetKind == PaymentTargetKind.Sales).Sum(a => a.BookAmount + a.NetSettlementAdjustment));
            // Income is sales plus the receipt settlement total. Cost adds expenses, customer
            // returns and net adjustment cost, and each is clamped at zero. The label uses the
            // current culture's short month name.
            var income = sl + rec;
            var cost = pe + ge + re + an;
            return new ProfitTrendPointDto(d.ToString("MMM yyyy"), Math.Max(0m, income), Math.Max(0m, cost));
        }).ToList();

        return new ProfitTrendDto(trend);
    }

    /// <summary>
    /// Totals non-cancelled sales per weekday over the range. DayOfWeek runs from Sunday as 0, so
    /// WeekdayNames must list days in that order for labels and values to line up.
    /// </summary>
    public async Task<HeatmapDto> GetSaleHeatmapAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var sales = await db.SalesInvoices.AsNoTracking().Where(x => x.Status != DocumentStatus.Cancelled && x.Date >= from && x.Date <= to).Select(x => new { x.Date, x.GrandTotal }).ToListAsync(ct);
        var labels = Enumerable.Range(0, 7).Select(i => StatementFormat.WeekdayNames[i]).ToList();
        var values = new List<decimal> { 0, 0, 0, 0, 0, 0, 0 };
        // A sale on a Monday adds to values[1]. Totals are not rounded.
        foreach (var s in sales) values[(int)s.Date.DayOfWeek] += s.GrandTotal;
        return new HeatmapDto(labels, values);
    }

    /// <summary>
    /// Top products by revenue for a named range, from non-cancelled invoices, which unlike
    /// GetSoldProductsAsync also includes unposted ones. Lines are grouped by product name text, so
    /// different products sharing a name are merged.
    /// </summary>
    public async Task<IReadOnlyList<TopProductDto>> TopSellersAsync(int limit, string range, CancellationToken ct = default)
    {
        var (from, to) = range.Trim().ToLowerInvariant() switch
        {
            "today" => (DocumentClock.TodayPkt(), DocumentClock.TodayPkt()),
            _ => Window(range)
        };
        if (range.Trim().ToLowerInvariant() == "all") { from = default; to = default; }
        var defTo = to == default ? DocumentClock.TodayPkt() : to;

        var q = await db.SalesInvoiceLines.AsNoTracking().Where(l => l.SalesInvoice.Status != DocumentStatus.Cancelled && l.SalesInvoice.Date >= from && l.SalesInvoice.Date <= defTo)
            .Select(l => new { l.ProductName, l.Quantity, l.UnitPrice }).ToListAsync(ct);

        // The summed quantity is cast to int, which drops fractions: 2.5 plus 1.25 gives 3. The
        // category is a fixed text, and Take keeps the first limit entries by revenue.
        return q.GroupBy(x => x.ProductName).Select(g => new TopProductDto(g.Key, "Finance", 0, (int)g.Sum(x => x.Quantity), 0m, g.Sum(x => x.Quantity * x.UnitPrice))).OrderByDescending(x => x.Revenue).Take(limit).ToList();
    }

    /// <summary>
    /// Every discounted invoice goes under one label, so the result is empty or has one entry with
    /// the invoice count and discount total.
    /// </summary>
    public async Task<IReadOnlyList<DiscountLeakDto>> DiscountLeakAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var sales = await db.SalesInvoices.AsNoTracking().Where(x => x.Status != DocumentStatus.Cancelled && x.Date >= from && x.Date <= to && x.DiscountAmount > 0).ToListAsync(ct);
        var dict = new Dictionary<string, DiscountLeakDto>();
        foreach (var s in sales)
        {
            var label = "Invoice Discount";
            if (dict.TryGetValue(label, out var cur)) dict[label] = cur with { InvoiceCount = cur.InvoiceCount + 1, DiscountAmount = cur.DiscountAmount + s.DiscountAmount };
            else dict[label] = new DiscountLeakDto(label, "Sales", 1, s.DiscountAmount, 0m, 0m, 0m);
        }
        return dict.Values.ToList();
    }

    /// <summary>
    /// Groups non-zero cash and bank balances by the owner their account name implies. The window
    /// only affects the walk-in usage check; balances cover the whole ledger, and parties pass as
    /// zero.
    /// </summary>
    public async Task<PaymentMixDto> GetPaymentMixAsync(string range, CancellationToken ct = default)
    {
        var (from, to) = Window(range);
        var today = DocumentClock.TodayPkt();
        var def = to == default ? today : to;
        // A default start means no lower bound; the walk-in query tests for it explicitly.
        var defFrom = from == default ? default : from;

        var accounts = await db.Accounts.AsNoTracking().ToListAsync(ct);
        var journal = await db.JournalEntries.AsNoTracking().Select(j => new { j.Id, j.Status, j.Date }).ToListAsync(ct);
        var openOrApproved = new HashSet<Guid>(journal.Where(j => j.Status is JournalEntryStatus.Posted or JournalEntryStatus.Approved).Select(j => j.Id));
        var validLines = (await db.JournalLines.AsNoTracking().Select(l => new { l.AccountId, l.Debit, l.Credit, l.JournalEntryId }).ToListAsync(ct)).Where(l => openOrApproved.Contains(l.JournalEntryId)).ToList();

        var bals = RunningTotals.Balances(accounts, validLines, 0, 0);

        var leaf = accounts.Where(a => a.IsPosting && a.Type == AccountType.Asset && a.TenantReportClassification is TenantFinancialReportLineItem.Cash or TenantFinancialReportLineItem.BankBalance)
            .Select(a => new { a, bal = bals.TryGetValue(a.Id, out var b) ? b : 0m }).Where(x => x.bal != 0m).ToList();

        // Names are matched exactly against system account names. A name with the agent-payout
        // prefix takes the rest of the name as the owner, so a prefixed name ending in an agent's
        // label is grouped under that label. Any other name has no owner and is skipped.
        string? Owner(string n) =>
            n == SystemAccountNames.CustomerAdvancesReceived ? "Tenant" :
            n == SystemAccountNames.WalkInCustomerCreditBalance ? "Walk-in" :
            n == SystemAccountNames.CustomerCreditBalance ? "Customer" :
            n.StartsWith(SystemAccountNames.AgentPayoutsBurnByPrefix) ? n[SystemAccountNames.AgentPayoutsBurnByPrefix.Length..] :
            null;

        // Walk-in drawer sales (any split) draw from the canonical drawer (1999) — one Owner group.
        var walkInDrawerUsage = (await db.SalesInvoices.AsNoTracking()
            .Where(x => x.Status != DocumentStatus.Cancelled && (defFrom == default || x.Date >= defFrom) && x.Date <= def && x.CounterPartyKind == CounterPartyKind.WalkIn)
            .Select(x => new { x.PaidAmount, x.BankAmount })
            .ToListAsync(ct))
            .Sum(x => x.PaidAmount + x.BankAmount);

        // Each slice is one account with its owner, name and balance; accounts with no owner never
        // enter the mix.
        var slices = new List<(string Owner, string Account, decimal Amount)>();
        foreach (var x in leaf)
        {
            var owner = Owner(x.a.Name);
            // The drawer account has no owner by name. It joins the "Walk-in" group only when
            // walk-in sales in the window paid some cash or bank amount.
            if (owner is null && x.a.Code == ChartOfAccounts.Drawer && walkInDrawerUsage > 0) owner = "Walk-in";
            if (owner != null) slices.Add((owner, x.a.Name, x.bal));
        }
        // Owners are ordered by total balance, largest first, and each keeps its account rows in
        // leaf order.
        var groups = slices.GroupBy(g => g.Owner).Select(g => new PaymentMixOwnerDto(g.Key, g.Sum(s => s.Amount), g.Select(s => new PaymentMixAccountDto(s.Account, s.Amount)).ToList())).OrderByDescending(o => o.Amount).ToList();
        return new PaymentMixDto(groups);
    }

    /// <summary>
    /// Four payable aging buckets as at tComp. Each reports bill count, supplier count, payments in
    /// the window clipped to the bucket, and payable closing as at the bucket's start date.
    /// </summary>
    public async Task<AgingSummaryDto> GetAgingSummaryAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // The aging summary measures exposure AS AT `to` (how stale the outstanding payables were then),
        // not at today — otherwise the KPI and the params category diverge.
        var tComp = to == default ? DocumentClock.TodayPkt() : to;
        // Only posted bills dated on or before tComp take part, so no bill has a negative age.
        var bills = await db.PurchaseBills.AsNoTracking()
            .Where(x => x.Status == DocumentStatus.Posted && x.Date <= tComp)
            .Select(x => new { x.PartyId, x.Date, x.GrandTotal })
            .ToListAsync(ct);

        // Match-immune allocated-TO-BOOKS = in-book PartyPayment Allocations + eliminated-owner rows (basis-invariant).
        var alloc = new Dictionary<Guid, decimal>();
        // Per-party allocations are the in-book rows plus the eliminated rows up to tComp, added
        // together per party id.
        foreach (var (pid, amt) in await AOPacPartyPayment.InBookRowsAsync(db, PartyType.Payable, ct))
            alloc[pid] = alloc.GetValueOrDefault(pid) + amt;
        foreach (var (pid, amt) in await AOPacPartyPayment.EliminatedRowsAsync(db, PartyType.Payable, tComp, ct))
            alloc[pid] = alloc.GetValueOrDefault(pid) + amt;

        // Bills are grouped per PartyId, not per supplier name, so two parties that share a name
        // stay separate. Each value lists one age per open bill, oldest bill first.
        var daysPer = bills.GroupBy(x => x.PartyId).ToDictionary(
            g => g.Key,
            g =>
            {
                var fed = alloc.GetValueOrDefault(g.Key);
                var total = g.Sum(x => x.GrandTotal);
                var remaining = fed;
                // Bills of 100 (older) and 80 with 130 allocated: the first takes 100 and is
                // settled; the second takes 30 and stays open for 50, so only its age is kept.
                return g.OrderBy(x => x.Date).Select(x =>
                {
                    // The party's allocations settle its bills oldest first, so each bill's open
                    // slice is what is left of it after the earlier bills have taken their share.
                    var applied = Math.Min(x.GrandTotal, Math.Max(0m, remaining));
                    // remaining never drops below zero, because applied is capped by what is left.
                    remaining -= applied;
                    var open = x.GrandTotal - applied;
                    // The result is the bill's age in days as at tComp. Settled bills give no
                    // age, so they fall in no bucket.
                    return open <= 0m ? (decimal?)null : (decimal)tComp.DayNumber - x.Date.DayNumber;
                }).Where(d => d.HasValue).Select(d => d!.Value).ToList();
            });

        var allDays = daysPer.Values.SelectMany(x => x).ToList(); // every outstanding bill's age, any duplicate supplier names

        // Buckets are inclusive integer day ranges. The last one's upper bound is int.MaxValue,
        // which marks it as open-ended below.
        var buckets = new[] {
            ("0-30", 0, 30), ("31-60", 31, 60), ("61-90", 61, 90), ("91+", 91, int.MaxValue)
        };
        var res = new List<AgingBucketDto>();
        for (int i=0; i<buckets.Length; i++)
        {
            var (label, min, max) = buckets[i];
            // A bill lands in at most one bucket, because the ranges do not overlap.
            var daysIn = allDays.Where(d => d >= min && d <= max).ToList();
            // A party is counted once in a bucket if any of its open bills falls there, so the
            // same party can count in several buckets.
            var suppCount = 0;
            foreach(var kv in daysPer)
                if (kv.Value.Any(d => d >= min && d <= max)) suppCount++;

            // The bucket's date span runs from tComp minus min back to tComp minus max, with
            // default as the far end of the open bucket. Clip's default outputs fall back to the
            // caller's from and to.
            var binClosed = RangeHelpers.Clip(from, to, tComp.AddDays(-min), max == int.MaxValue ? default : tComp.AddDays(-max));
            var fromS = binClosed.from == default ? from : binClosed.from;
            var toS = binClosed.to == default ? to : binClosed.to;
            // Both row sets are fetched again for every bucket and filtered to that bucket's
            // window.
            var pays = RangeHelpers.RowsInWindow(await AOPacPartyPayment.InBookRowsAsync(db, PartyType.Payable, ct),
                await AOPacPartyPayment.EliminatedRowsAsync(db, PartyType.Payable, tComp, ct), fromS, toS);
            // Closing is read as at tComp for the first bucket and as at tComp minus (min − 1)
            // days for the others: tComp−30, tComp−60 and tComp−90.
            var closing = await TotalPayableAsOf(tComp.AddDays(-(min == 0 ? 0 : min - 1)), ct);

            res.Add(new AgingBucketDto(label, daysIn.Count, suppCount, pays.count, Math.Round(pays.sum, 2), Math.Round(closing, 2)));
        }
        return new AgingSummaryDto(res);
    }

    /// <summary>
    /// Same as GetAgingSummaryAsync, but with seven buckets of 30 days up to an open 181+ bucket.
    /// </summary>
    public async Task<AgingSummaryDto> GetSpanSummaryAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var tComp = to == default ? DocumentClock.TodayPkt() : to;
        var bills = await db.PurchaseBills.AsNoTracking()
            .Where(x => x.Status == DocumentStatus.Posted && x.Date <= tComp)
            .Select(x => new { x.PartyId, x.Date, x.GrandTotal })
            .ToListAsync(ct);

        var alloc = new Dictionary<Guid, decimal>();
        foreach (var (pid, amt) in await AOPacPartyPayment.InBookRowsAsync(db, PartyType.Payable, ct))
            alloc[pid] = alloc.GetValueOrDefault(pid) + amt;
        foreach (var (pid, amt) in await AOPacPartyPayment.EliminatedRowsAsync(db, PartyType.Payable, tComp, ct))
            alloc[pid] = alloc.GetValueOrDefault(pid) + amt;

        var daysPer = bills.GroupBy(x => x.PartyId).ToDictionary(
            g => g.Key,
            g =>
            {
                // Allocations settle bills oldest first, exactly as in the four-bucket version.
                var remaining = alloc.GetValueOrDefault(g.Key);
                return g.OrderBy(x => x.Date).Select(x =>
                {
                    var applied = Math.Min(x.GrandTotal, Math.Max(0m, remaining));
                    remaining -= applied;
                    return x.GrandTotal - applied <= 0m ? (decimal?)null : (decimal)tComp.DayNumber - x.Date.DayNumber;
                }).Where(d => d.HasValue).Select(d => d!.Value).ToList();
            });

        var allDays = daysPer.Values.SelectMany(x => x).ToList();

        // Bounds are inclusive, and the last bucket is open-ended through int.MaxValue.
        var buckets = new[] {
            ("0-30", 0, 30), ("31-60", 31, 60), ("61-90", 61, 90), ("91-120", 91, 120), ("121-150", 121, 150), ("151-180", 151, 180), ("181+", 181, int.MaxValue)
        };
        var res = new List<AgingBucketDto>();
        for (int i=0; i<buckets.Length; i++)
        {
            var (label, min, max) = buckets[i];
            var daysIn = allDays.Where(d => d >= min && d <= max).ToList();
            var suppCount = 0;
            foreach(var kv in daysPer)
                if (kv.Value.Any(d => d >= min && d <= max)) suppCount++;

            var binClosed = RangeHelpers.Clip(from, to, tComp.AddDays(-min), max == int.MaxValue ? default : tComp.AddDays(-max));
            var fromS = binClosed.from == default ? from : binClosed.from;
            var toS = binClosed.to == default ? to : binClosed.to;
            var pays = RangeHelpers.RowsInWindow(await AOPacPartyPayment.InBookRowsAsync(db, PartyType.Payable, ct),
                await AOPacPartyPayment.EliminatedRowsAsync(db, PartyType.Payable, tComp, ct), fromS, toS);
            var closing = await TotalPayableAsOf(tComp.AddDays(-(min == 0 ? 0 : min - 1)), ct);

            res.Add(new AgingBucketDto(label, daysIn.Count, suppCount, pays.count, Math.Round(pays.sum, 2), Math.Round(closing, 2)));
        }
        return new AgingSummaryDto(res);
    }

    /// <summary>
    /// Returns a single bucket holding the days-sales-outstanding figure as at tComp.
    /// </summary>
    public async Task<AgingSummaryDto> GetReceivableDaysAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var tComp = to == default ? DocumentClock.TodayPkt() : to;

        // On-demand reconcile so a read can never lag a missed PartyReceiptPosted event (mirrors the AP
        // path's OpenPayableBillsAsync). Walk-ins (IsSystemWalkIn) are already excluded below. The reconcile
        // accumulates ALL invoices and writeoffs lifetime, so the filter is applied at read time.
        await PartyService.ReconcileReceivablesAsync(db, ct);

        // Only customers who are not archived, not walk-in and have a positive balance are read,
        // after the reconcile has run.
        var custs = await db.Parties.AsNoTracking()
            .Where(p => p.Type == PartyType.Receivable && !p.IsArchived && !p.IsSystemWalkIn)
            .Where(p => p.Balance > 0)
            .ToListAsync(ct);

        // Denominator: AR balance (Party.Balance = the AR memo convention: positive = customer owes us; non-walk-in debtors).
        var closingInRange = custs.Where(c => c.CreditDate.HasValue && c.CreditDate.Value > from && c.CreditDate.Value <= tComp).Sum(c => c.Balance);

        // DSO = (closing / total period revenue) * 365.
        var rev = (await db.SalesInvoices.AsNoTracking()
            .Where(x => x.Status == DocumentStatus.Posted && x.Date >= from && x.Date <= tComp)
            .Select(x => (decimal?)x.GrandTotal).ToListAsync(ct)).Sum() ?? 0m;
        int avg = 0;
        // With no revenue or no closing AR in range, the average stays 0 rather than dividing by
        // zero.
        if (rev > 0m && closingInRange > 0m)
        {
            // Closing 50000 against revenue 600000 gives 365 × 50000 / 600000 = 30.4, which rounds
            // to 30.
            avg = (int)Math.Round(365.0m * closingInRange / rev);
        }

        // The year is added to the label only when tComp falls in a different year from from.
        var label = tComp.Year == from.Year ? SummaryFormat.FormatDate(tComp) : $"{SummaryFormat.FormatDate(tComp)}, {tComp.Year}";
        // The bucket carries the DSO where the aging methods put bill count, then the customer
        // count, zero payments, and the closing AR in both amount positions.
        return new AgingSummaryDto([new AgingBucketDto(label, avg, custs.Count, 0, Math.Round(closingInRange, 2), Math.Round(closingInRange, 2))]);
    }

    /// <summary>
    /// Builds a two-section receivable report: per-customer age buckets with totals, and a row of
    /// average open amounts per bucket across all customers.
    /// </summary>
    public async Task<ReceivableAgingReportDto> GetReceivableAgingReportAsync(DateOnly from, DateOnly to, CancellationToken ct = default, bool withDetails = true)
    {
        var tComp = to == default ? DocumentClock.TodayPkt() : to;

        // On-demand reconcile (same as GetReceivableDaysAsync): the UI aging report must not lag
        // unposted (Draft) receipts. Walk-ins (IsSystemWalkIn) are excluded below.
        await PartyService.ReconcileReceivablesAsync(db, ct);

        // The CreditDate test runs in memory after the query. Customers with no CreditDate are
        // kept, and the list is ordered by name.
        var custs = (await db.Parties.AsNoTracking()
            .Where(p => p.Type == PartyType.Receivable && !p.IsArchived && !p.IsSystemWalkIn)
            .Where(p => p.Balance > 0)
            .OrderBy(p => p.Name)
            .ToListAsync(ct)).Where(c => !c.CreditDate.HasValue || c.CreditDate.Value <= tComp).ToList();

        // Per-customer allocations are the in-book rows plus the eliminated rows up to tComp.
        var alloc = new Dictionary<Guid, decimal>();
        foreach (var (pid, amt) in await AOPacPartyPayment.InBookRowsAsync(db, PartyType.Receivable, ct))
            alloc[pid] = alloc.GetValueOrDefault(pid) + amt;
        foreach (var (pid, amt) in await AOPacPartyPayment.EliminatedRowsAsync(db, PartyType.Receivable, tComp, ct))
            alloc[pid] = alloc.GetValueOrDefault(pid) + amt;

        var metricsPer = new Dictionary<Guid, (List<(decimal open, int days)> bills, int creditDays)>();
        var allKept = new List<(decimal open, int days)>();
        foreach (var c in custs)
        {
            var fed = alloc.GetValueOrDefault(c.Id);
            // Credit sales are fetched one customer at a time, so this loop makes one query per
            // customer.
            var rawInvoices = await PartySectionMapping.CreditSalesAsync(db, c.Id, CounterPartyKind.Customer, ct);
            var kept = new List<(decimal open, int days)>();
            var remaining = fed;
            foreach (var x in rawInvoices.OrderBy(i => i.Date))
            {
                // A customer's allocations settle its invoices oldest first. The open amount per
                // invoice is capped both by the invoice net of tax and by the invoice's
                // TotalAmount less the share of the allocation still left for it.
                var applied = Math.Min(x.TotalAmount, Math.Max(0m, remaining));
                remaining -= applied;
                // GrandTotal 1180, TaxTotal 180, TotalAmount 1000, with 300 left: applied is 300
                // and open is the smaller of 1000 and 700, so 700.
                var open = Math.Min(x.GrandTotal - x.TaxTotal, x.TotalAmount - applied);
                if (open <= 0m) continue;
                // An invoice dated after tComp would give a negative age, so it is clamped to 0
                // and lands in the first bucket.
                var days = (int)(tComp.DayNumber - x.Date.DayNumber);
                if (days < 0) days = 0;
                kept.Add((open, days));
            }
            // The credit-term days default to 0 when the customer has none set.
            metricsPer[c.Id] = (kept, c.CreditDays ?? 0);
            allKept.AddRange(kept);
        }

        // Counts and open totals per age band across all customers, with bands 0–30, 31–60, 61–90,
        // 91–120 and over 120.
        var mc0 = allKept.Count(k => k.days <= 30); var t0 = allKept.Where(k => k.days <= 30).Sum(k => k.open);
        var mc1 = allKept.Count(k => k.days > 30 && k.days <= 60); var t1 = allKept.Where(k => k.days > 30 && k.days <= 60).Sum(k => k.open);
        var mc2 = allKept.Count(k => k.days > 60 && k.days <= 90); var t2 = allKept.Where(k => k.days > 60 && k.days <= 90).Sum(k => k.open);
        var mc3 = allKept.Count(k => k.days > 90 && k.days <= 120); var t3 = allKept.Where(k => k.days > 90 && k.days <= 120).Sum(k => k.open);
        var mc4 = allKept.Count(k => k.days > 120); var t4 = allKept.Where(k => k.days > 120).Sum(k => k.open);
        var totalOpen = t0 + t1 + t2 + t3 + t4;

        var orderedForPct = custs;

        decimal totalDueCum = 0m, totalUnduePct = 0m, totalOver = 0m;
        var mainRows = new List<ReceivableAgingCustomerRowDto>();
        int sn = 1;
        foreach (var c in orderedForPct)
        {
            var met = metricsPer[c.Id];
            // Ages are whole numbers, so the decimal bounds match the integer bands above; 120.01
            // makes the last band start at 121.
            var bucketConcentration = new (decimal lo, decimal hi)[] { (0m,30m), (31m,60m), (61m,90m), (91m,120m), (120.01m, 9999999m) };
            var dayMap = new decimal[] { 0, 0, 0, 0, 0 };
            decimal billTotal = 0m, weightedSum = 0m;
            foreach (var (open, days) in met.bills)
            {
                billTotal += open;
                weightedSum += open * days;
                for (int bi = 0; bi < 5; bi++)
                    if (days >= bucketConcentration[bi].lo && days <= bucketConcentration[bi].hi)
                        dayMap[bi] += open;
            }
            // Open amounts weight the average: 100 at 10 days and 300 at 50 days give (1000 +
            // 15000) / 400 = 40.
            var avgDays = billTotal == 0m ? 0m : weightedSum / billTotal;

            var row = new ReceivableAgingCustomerRowDto(sn++.ToString(), c.Name, dayMap[0], dayMap[1], dayMap[2], dayMap[3], dayMap[4], billTotal, avgDays, met.bills.Count, SummaryFormat.FormatCreditTermDays(met.creditDays));

            // Amounts older than 30 days add to the due total and the 0–30 band adds to the undue
            // total. The whole bill total goes to the footer's third figure.
            decimal dueCum = 0;
            for (int bi = 1; bi < 5; bi++) dueCum += dayMap[bi];
            totalDueCum += dueCum;
            totalUnduePct += dayMap[0];
            totalOver += billTotal;
            mainRows.Add(row);
        }

        // The year is added only when tComp falls in a different year from from, as in
        // GetReceivableDaysAsync.
        var tillDays = tComp.Year == from.Year ? SummaryFormat.FormatDate(tComp) : $"{SummaryFormat.FormatDate(tComp)}, {tComp.Year}";

        var lblItem = new[] { new ReceivableAgingLabelItemDto("1", "Customer Name"), new ReceivableAgingLabelItemDto("2", $"Outstanding Bills \u2014 till {tillDays}") };

        var colsD = new[]
        {
            new ReceivableAgingTableColumnDto(2, "Type", true, true, 300.0, false),
            new ReceivableAgingTableColumnDto(5, "NO DUES", false, false, 100.0, true),
            new ReceivableAgingTableColumnDto(5, "Due till 30 days", false, false, 100.0, false),
            new ReceivableAgingTableColumnDto(7, "31 \u2013 60", false, false, 100.0, false),
            new ReceivableAgingTableColumnDto(7, "61 \u2013 90", false, false, 100.0, false),
            new ReceivableAgingTableColumnDto(7, "91 \u2013 120", false, false, 100.0, false),
            new ReceivableAgingTableColumnDto(7, "120+", false, false, 100.0, false),
            new ReceivableAgingTableColumnDto(7, "Total Outstanding", false, false, 130.0, false),
            new ReceivableAgingTableColumnDto(7, "Avg Days Overdue", false, false, 120.0, false),
            new ReceivableAgingTableColumnDto(9, "Bills", false, false, 50.0, false),
            new ReceivableAgingTableColumnDto(9, "Terms", false, false, 80.0, false),
        };

        // Each band cell shows the average open amount per bill, or "0" when the band is empty: a
        // band totalling 900 over 3 bills shows 300. The division runs in double.
        var rowsD = new[]
        {
            new ReceivableAgingParamsTableRowDto(
                0,
                "Supplier Concentration (Issue 2)",
                false,
                false,
                null,
                null,
                null,
                [
                    new ReceivableAgingColumnValueItemDto("2", tComp.Year == from.Year ? $"AR concentration by customer as of {SummaryFormat.FormatDate(tComp)}" : $"AR concentration by customer as of {SummaryFormat.FormatDate(tComp)}, {tComp.Year}"),
                    new ReceivableAgingColumnValueItemDto("5", mc0 > 0 ? $"{((double)t0 / (double)mc0):0.##}" : "0"),
                    new ReceivableAgingColumnValueItemDto("5", mc1 > 0 ? $"{((double)t1 / (double)mc1):0.##}" : "0"),
                    new ReceivableAgingColumnValueItemDto("7", mc2 > 0 ? $"{((double)t2 / (double)mc2):0.##}" : "0"),
                    new ReceivableAgingColumnValueItemDto("7", mc3 > 0 ? $"{((double)t3 / (double)mc3):0.##}" : "0"),
                    new ReceivableAgingColumnValueItemDto("7", mc4 > 0 ? $"{((double)t4 / (double)mc4):0.##}" : "0"),
                    new ReceivableAgingColumnValueItemDto("7", totalOpen.ToString("N2")),
                    new ReceivableAgingColumnValueItemDto("7", "Payable Days"),
                    new ReceivableAgingColumnValueItemDto("9", ""),
                    new ReceivableAgingColumnValueItemDto("9", "")
                ])
        };

        var paramsD = new ReceivableAgingTableDataDto(colsD, rowsD, null, null);
        var claim = SummaryFormat.FormatDate(tComp);

        // The first section carries the customer rows and footer; the second carries the parameter
        // table built above.
        return new ReceivableAgingReportDto([
            new ReceivableAgingSectionDataDto(
                "Outstanding Bills",
                lblItem,
                "Age buckets per customer",
                claim,
                new ReceivableAgingTableDataDto(null, null, mainRows, new ReceivableAgingMainTableFooterDto("Total", totalDueCum, totalUnduePct, totalOver))
                ),
            new ReceivableAgingSectionDataDto(
                "Bill concentration (days age)",
                new[] { new ReceivableAgingLabelItemDto("1", "Param"), new ReceivableAgingLabelItemDto("2", $"AR analysis — as of {SummaryFormat.FormatDate(tComp)}") },
                "AR concentration by customer",
                claim,
                paramsD
                ),
        ]);
    }

    /// <summary>
    /// Total posted bills up to asOf, less total posted outgoing payments up to asOf, over all
    /// parties together. The result can be negative when payments exceed bills.
    /// </summary>
    private async Task<decimal> TotalPayableAsOf(DateOnly asOf, CancellationToken ct)
    {
        var bills = (await db.PurchaseBills.AsNoTracking()
            .Where(x => x.Status == DocumentStatus.Posted && x.Date <= asOf)
            .Select(x => x.GrandTotal)
            .ToListAsync(ct)).Sum();
        var payments = (await db.PartyPayments.AsNoTracking()
            .Where(x => x.Status == DocumentStatus.Posted && x.Direction == PartyPaymentDirection.Payment && x.Date <= asOf)
            .Select(x => x.Amount)
            .ToListAsync(ct)).Sum();
        return bills - payments;
    }

    private static string day_label(DateOnly d, int days)
        => days <= 14 ? d.ToString(StatementFormat.DateFormat)
         : days <= 62 ? $"{d.ToString(StatementFormat.DateFormat)} – {d.AddDays((days <= 62 ? 7 : 30) - 1).ToString(StatementFormat.DateFormat)}"
         : d.ToString("MMM yyyy");

    /// <summary>
    /// EF.Property reads the "Status" column by name, so any entity can be passed as long as it
    /// maps a DocumentStatus property called Status. Rows whose status is not Active, Posted or
    /// Cancelled are counted.
    /// </summary>
    private static async Task<int> CountPending<T>(IQueryable<T> q, CancellationToken ct) where T : class =>
        await q.Where(x => EF.Property<DocumentStatus>(x, "Status") != DocumentStatus.Active
            && EF.Property<DocumentStatus>(x, "Status") != DocumentStatus.Posted
            && EF.Property<DocumentStatus>(x, "Status") != DocumentStatus.Cancelled).CountAsync(ct);

    public async Task<BusinessTotalsDto> GetBusinessTotalsAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var tComp = to == default ? DocumentClock.TodayPkt() : to;
        // A default start means no lower bound; the queries test for it explicitly, while the
        // helpers receive DateOnly.MinValue.
        var defFrom = from == default ? default : from;

        // 1. INCOME (Gross Revenue from Sales)
        var sales = await db.SalesInvoices.AsNoTracking()
            .Where(x => x.Status != DocumentStatus.Cancelled && (defFrom == default || x.Date >= defFrom) && x.Date <= tComp)
            .SumAsync(x => (decimal?)x.GrandTotal, ct) ?? 0m;

        // 2. COST (All expense costs: Landed / product expenses / service expenses)
        var proExps = await ProductExpenseAgg(defFrom, tComp, ct);
        var genExps = await GeneralExpenseTotal(defFrom, tComp, ct);
        // This is expense cost before the rental and partner parts. Each part is clamped at zero
        // when cost is summed below.
        var totalCost = proExps + genExps;

        // 3. RENTAL BURN (Rental/service portion of all expenses)
        var rentalBurn = (decimal?)(await db.ProductExpenses.AsNoTracking()
            .Where(x => x.Status == DocumentStatus.Posted && (defFrom == default || x.Date >= defFrom) && x.Date <= tComp)
            .SelectMany(x => x.Lines)
            .Where(l => l.SourceRentalSlotNo != null || l.SourceRentalPeriodFrom != null || l.SourceRentalPeriodTo != null)
            .SumAsync(l => (decimal?)l.Amount, ct) ?? 0m)
            + (decimal?)(await db.GeneralExpenses.AsNoTracking()
            .Where(x => x.Status == DocumentStatus.Posted && (defFrom == default || x.Date >= defFrom) && x.Date <= tComp &&
                (x.SourceRentalSlotNo != null || x.SourceRentalPeriodFrom != null || x.SourceRentalPeriodTo != null))
            .SumAsync(x => (decimal?)x.Lines.Sum(l => (decimal?)l.Amount) ?? x.Amount, ct) ?? 0m);

        // 4. PROFIT ALLOCATION (Amanat / Zaat Partner)
        var partnerShare = await db.StockBalances.AsNoTracking()
            .Where(sb => sb.PartyOwnerId != null)
            .Join(db.Parties, sb => sb.PartyOwnerId, p => p.Id, (sb, p) => new { sb.QuantityOnHand, p.AmanatShare })
            .ToListAsync(ct)
            .ContinueWith(t => t.Result.Sum(x => x.QuantityOnHand * (x.AmanatShare ?? 0m)), ct);

        // 5. Total Income & Profit
        var income = sales;
        // Partner share is stock quantity times the owning party's AmanatShare, with a missing
        // share read as 0. Cost 500, rental 100 and partner 50 make 650; sales of 1000 then give
        // profit 350.
        var cost = Math.Max(0m, totalCost) + Math.Max(0m, rentalBurn ?? 0m) + Math.Max(0m, partnerShare);
        var profit = income - cost;

        // Income, cost, rental and partner figures are clamped at zero and rounded to 2 places.
        // Profit is rounded but not clamped, so it can be negative.
        return new BusinessTotalsDto(
            Income: Math.Round(Math.Max(0m, income), 2),
            Cost: Math.Round(Math.Max(0m, cost), 2),
            Profit: Math.Round(profit, 2),
            RentalBurn: Math.Round(Math.Max(0m, rentalBurn ?? 0m), 2),
            PartnerShare: Math.Round(Math.Max(0m, partnerShare), 2));
    }
}
