/*
 * Builds the read-only listing reports: a transaction feed, a warranty register, an item price
 * list, income and expense, loyalty points, stock movements and history, stock summary, slow and
 * expiring stock, branch performance and party statements. Most methods follow one shape: an
 * AsNoTracking query projects narrow rows and is materialised, then product, variant, store and
 * party names are resolved with one dictionary query per kind keyed by the distinct ids, and
 * totals are summed in memory. Several methods await ScopeBranchAsync before querying, and the
 * purchase and cashbook filters read _branch and _homeNull. Private helpers turn stock movements
 * into display rows and payment allocations into per-document payment legs.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>The listing reports: each reads the source documents as they stand, in the
/// caller's branch scope.</summary>
public sealed partial class ReportService
{
    /// <summary>
    /// Merges sales invoices, purchases and payments into one dated list with per-kind totals;
    /// passing an account id leaves only payments through that account, since invoices and
    /// purchases are skipped.
    /// </summary>
    public async Task<TxnFeedReport> TransactionsFeedAsync(DateOnly from, DateOnly to, Guid? accountId, DashboardScope scope, CancellationToken ct)
    {
        // Awaited first, ahead of every query below.
        await ScopeBranchAsync(ct);
        // Each source is projected to an anonymous row in SQL and only turned into TxnFeedRow
        // after ToListAsync, so the record construction runs in memory.
        var rows = new List<TxnFeedRow>();
        // One account narrows the feed to the money that moved through it.
        if (scope.Sales && accountId is null)
            rows.AddRange((await Invoices().Where(i => i.Date >= from && i.Date <= to && i.Status != DocumentStatus.Draft)
                .Select(i => new { i.Id, i.Date, i.Number, i.PartyId, i.GrandTotal, i.CreatedAtUtc, i.Status, i.EmiMonths, i.DeliveryStage })
                .ToListAsync(ct))
                .Select(i => new TxnFeedRow(i.Id, "SalesInvoice", i.Date, i.Number, "", i.GrandTotal, i.CreatedAtUtc,
                    Status: i.Status.ToString(), Emi: i.EmiMonths != null, PartyId: i.PartyId,
                    DeliveryStage: i.DeliveryStage is { } d ? (int)d : null)));
        // The branch filter keeps every purchase when _branch is null; otherwise it keeps that
        // branch's purchases, plus unbranched ones when _homeNull is set.
        if (scope.Purchases && accountId is null)
            rows.AddRange((await _db.Purchases.AsNoTracking()
                .Where(x => _branch == null || x.BranchId == _branch || _homeNull && x.BranchId == null)
                .Where(p => p.Date >= from && p.Date <= to && p.Status != DocumentStatus.Draft)
                .Select(p => new { p.Id, p.Date, p.Number, p.PartyId, p.GrandTotal, p.CreatedAtUtc, p.Status })
                .ToListAsync(ct))
                .Select(p => new TxnFeedRow(p.Id, "Purchase", p.Date, p.Number, "", p.GrandTotal, p.CreatedAtUtc,
                    Status: p.Status.ToString(), PartyId: p.PartyId)));
        // Either payment or cash scope pulls in payments; Direction In becomes a "Receipt" row and
        // anything else a "Payment" row.
        if (scope.Payments || scope.Cash)
            rows.AddRange((await LivePayments(from, to)
                .Where(p => accountId == null || p.FinancialAccountId == accountId)
                .Select(p => new { p.Id, p.Date, p.Number, p.PartyId, p.Amount, p.CreatedAtUtc, p.Direction, p.Method, p.ReplacesPaymentId })
                .ToListAsync(ct))
                .Select(p => new TxnFeedRow(p.Id, p.Direction == PaymentDirection.In ? "Receipt" : "Payment", p.Date, p.Number, "",
                    p.Amount, p.CreatedAtUtc, p.Method.ToString(), PartyId: p.PartyId, Replaces: Pending(p.ReplacesPaymentId))));
        // Party names are fetched in one query for all sources together; with no party ids the
        // database call is skipped.
        var partyIds = rows.Where(r => r.PartyId != null).Select(r => r.PartyId!.Value).Distinct().ToList();
        // A party id not found in the lookup gets an empty name rather than failing.
        var names = partyIds.Count == 0 ? new Dictionary<Guid, string>()
            : await _db.PartiesForDocuments.AsNoTracking().Where(p => partyIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        // Sorted by date, with Time breaking ties within a day; the `with` copy fills in Party
        // without changing the other fields.
        var ordered = rows.Select(r => r with { Party = r.PartyId is { } id ? names.GetValueOrDefault(id, "") : "" })
            .OrderBy(r => r.Date).ThenBy(r => r.Time).ToList();
        // A switched-off section totals to null, not zero, so the report can tell "not shown" from
        // "nothing". Cancelled documents stay in the list but are left out of the sum: invoices of
        // 100 and 40 with the 40 cancelled total 100.
        decimal? Sum(bool on, string kind) => on ? ordered.Where(r => r.DocKind == kind && r.Status != nameof(DocumentStatus.Cancelled)).Sum(r => r.Amount) : null;
        return new TxnFeedReport(from, to, ordered,
            Sum(scope.Sales && accountId is null, "SalesInvoice"), Sum(scope.Purchases && accountId is null, "Purchase"),
            Sum(scope.Payments || scope.Cash, "Receipt"), Sum(scope.Payments || scope.Cash, "Payment"));
    }

    /// <summary>
    /// Lists warranties whose start date falls in the range, optionally narrowed by computed status
    /// and a free-text search, newest start first.
    /// </summary>
    public async Task<WarrantyRegisterReport> WarrantyRegisterAsync(string? search, WarrantyStatusFilter status, DateOnly from, DateOnly to, CancellationToken ct)
    {
        await ScopeBranchAsync(ct);
        // The business day from BusinessClock is the reference for both the status and the
        // days-left count.
        var today = (await BusinessClock.TodayAsync(_db, ct)).Date;
        // The inner join drops warranties whose invoice is cancelled or falls outside what
        // Invoices() returns.
        var raw = await _db.WarrantyRecords.AsNoTracking()
            .Where(w => w.StartDate >= from && w.StartDate <= to)
            .Join(Invoices().Where(i => i.Status != DocumentStatus.Cancelled), w => w.SalesInvoiceId, i => i.Id,
                (w, i) => new { w, i.Number, i.PartyId })
            .ToListAsync(ct);
        // IgnoreQueryFilters on the product and variant lookups keeps names for records the
        // context's default filters would hide.
        var productIds = raw.Select(x => x.w.ProductId).Distinct().ToList();
        var products = await _db.Products.IgnoreQueryFilters().AsNoTracking().Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var variantIds = raw.Where(x => x.w.VariantId != null).Select(x => x.w.VariantId!.Value).Distinct().ToList();
        var variants = await _db.ProductVariants.IgnoreQueryFilters().AsNoTracking().Where(v => variantIds.Contains(v.Id))
            .ToDictionaryAsync(v => v.Id, v => v.VariantName ?? "", ct);
        var partyIds = raw.Select(x => x.PartyId).Distinct().ToList();
        var parties = await _db.PartiesForDocuments.AsNoTracking().Where(p => partyIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        // The status is worked out from the end date on every read, never stored.
        var rows = raw.Select(x =>
            {
                var w = x.w;
                // Lifetime wins whenever the unit is Lifetime or there is no end date. An end date
                // before today is Expired; one on or after today is Active.
                var st = w.Unit == WarrantyUnit.Lifetime || w.EndDate is null ? WarrantyComputedStatus.Lifetime
                    : w.EndDate < today ? WarrantyComputedStatus.Expired : WarrantyComputedStatus.Active;
                // Days left is filled only for Active rows: an end date 5 days after today gives
                // 5, one on today gives 0; Expired and Lifetime rows get null.
                return new WarrantyRow(w.Id, w.SalesInvoiceId, x.Number, parties.GetValueOrDefault(x.PartyId, ""),
                    products.GetValueOrDefault(w.ProductId, ""), w.VariantId is { } v ? variants.GetValueOrDefault(v, "") : "",
                    w.Serial, w.Qty, w.Unit, w.Duration, w.StartDate, w.EndDate, st,
                    w.EndDate is { } end && st == WarrantyComputedStatus.Active ? end.DayNumber - today.DayNumber : null,
                    ProductId: w.ProductId);
            })
            .Where(r => status == WarrantyStatusFilter.All
                || (status == WarrantyStatusFilter.Active && r.Status == WarrantyComputedStatus.Active)
                || (status == WarrantyStatusFilter.Expired && r.Status == WarrantyComputedStatus.Expired)
                || (status == WarrantyStatusFilter.Lifetime && r.Status == WarrantyComputedStatus.Lifetime))
            .Where(r => string.IsNullOrWhiteSpace(search)
                || r.InvoiceNumber.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)
                || r.Product.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)
                || r.Party.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)
                || (r.Serial?.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) ?? false))
            .OrderByDescending(r => r.StartDate).ToList();
        // The three counts are taken from the filtered rows, so they follow the status and search
        // filters.
        return new WarrantyRegisterReport(from, to, rows,
            rows.Count(r => r.Status == WarrantyComputedStatus.Active),
            rows.Count(r => r.Status == WarrantyComputedStatus.Expired),
            rows.Count(r => r.Status == WarrantyComputedStatus.Lifetime));
    }

    /// <summary>
    /// Price list of active products in name order, one row per active variant where a product has
    /// them.
    /// </summary>
    public async Task<ItemListReport> ItemListAsync(CancellationToken ct)
    {
        // Unlike the lookups elsewhere in this class, these two queries keep the context's query
        // filters and add an IsActive check.
        var products = await _db.Products.AsNoTracking().Where(p => p.IsActive)
            .OrderBy(p => p.Name)
            .Select(p => new { p.Id, p.Name, p.Sku, p.SalePrice, p.WholesalePrice, p.MrpPrice, p.CostPrice, p.HasVariants })
            .ToListAsync(ct);
        // Loaded once and grouped in memory by product; indexing a lookup with a missing key gives
        // an empty sequence, not an error.
        var variants = (await _db.ProductVariants.AsNoTracking().Where(v => v.IsActive).ToListAsync(ct))
            .ToLookup(v => v.ProductId);
        var rows = new List<ItemListRow>();
        foreach (var p in products)
        {
            // A product with variants lists one row per variant, each at its own overrides.
            if (p.HasVariants && variants[p.Id].Any())
                rows.AddRange(variants[p.Id].Select(v => new ItemListRow(p.Id, p.Name, v.Sku ?? p.Sku,
                    v.PriceOverride ?? p.SalePrice, v.WholesalePriceOverride ?? p.WholesalePrice, v.MrpOverride ?? p.MrpPrice,
                    v.CostPriceOverride ?? p.CostPrice, v.Id, v.VariantName)));
            else
                rows.Add(new ItemListRow(p.Id, p.Name, p.Sku, p.SalePrice, p.WholesalePrice, p.MrpPrice, p.CostPrice));
        }
        return new ItemListReport(rows);
    }

    /// <summary>
    /// Lists non-cancelled cashbook entries in the range, in date and creation order, with income
    /// and expense totals.
    /// </summary>
    public async Task<CashbookReport> IncomeExpenseAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        await ScopeBranchAsync(ct);
        // Same branch rule as the purchases in the feed: every branch when _branch is null, else
        // that branch plus unbranched entries when _homeNull is set.
        var entries = await _db.CashbookEntries.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch || _homeNull && x.BranchId == null)
            .Where(e => e.Date >= from && e.Date <= to && e.Status != DocumentStatus.Cancelled)
            .OrderBy(e => e.Date).ThenBy(e => e.CreatedAtUtc)
            .Select(e => new { e.Id, e.Date, e.Number, e.Kind, e.CategoryId, e.PartyId, Amount = e.Amount + e.TaxAmount })
            .ToListAsync(ct);
        // All categories are loaded, including filtered ones, so names still resolve for archived
        // categories.
        var categories = await _db.CashbookCategories.IgnoreQueryFilters().AsNoTracking()
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        var partyIds = entries.Where(e => e.PartyId != null).Select(e => e.PartyId!.Value).Distinct().ToList();
        var parties = await _db.PartiesForDocuments.AsNoTracking().Where(p => partyIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        // A category not found shows "—", and an entry without a found party gets a null party
        // name.
        var rows = entries.Select(e => new CashbookRow(e.Id, e.Date, e.Number ?? "", e.Kind.ToString(),
            categories.GetValueOrDefault(e.CategoryId, "—"), e.PartyId is { } pid ? parties.GetValueOrDefault(pid) : null, e.Amount)).ToList();
        // Only Income and Expense entries feed the two totals, and both are taken over the
        // tax-inclusive amounts.
        return new CashbookReport(from, to, rows,
            entries.Where(e => e.Kind == CashbookKind.Income).Sum(e => e.Amount),
            entries.Where(e => e.Kind == CashbookKind.Expense).Sum(e => e.Amount));
    }

    /// <summary>
    /// Lists reward-point ledger entries in the range by date, with earn and redeem totals and the
    /// current member count and point balance.
    /// </summary>
    public async Task<LoyaltyReport> LoyaltyReportAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        var entries = await _db.RewardPointsLedger.AsNoTracking()
            .Where(e => e.Date >= from && e.Date <= to)
            .OrderBy(e => e.Date)
            .ToListAsync(ct);
        // Only entries that point at an invoice need a bill lookup.
        var invoiceIds = entries.Where(e => e.SalesInvoiceId != null).Select(e => e.SalesInvoiceId!.Value).Distinct().ToList();
        // A redemption is worth what the bill took off for it.
        var bills = await _db.SalesInvoices.AsNoTracking().Where(i => invoiceIds.Contains(i.Id))
            .Select(i => new { i.Id, i.Number, i.RewardRedeemed }).ToDictionaryAsync(i => i.Id, ct);
        var partyIds = entries.Select(e => e.PartyId).Distinct().ToList();
        var parties = await _db.PartiesForDocuments.AsNoTracking().Where(p => partyIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var rows = entries.Select(e =>
        {
            // The invoice is used only when it was linked and found; otherwise bill stays null.
            var bill = e.SalesInvoiceId is { } b && bills.TryGetValue(b, out var x) ? x : null;
            // Value is filled only on Redeem rows, from the invoice's RewardRedeemed, and is 0
            // when the bill is missing. The reference shows the invoice number, or the entry's
            // note when there is no bill.
            return new LoyaltyRow(e.Date, parties.GetValueOrDefault(e.PartyId, ""), e.Type.ToString(), e.Points,
                e.Type == RewardPointsEntryType.Redeem ? bill?.RewardRedeemed ?? 0m : 0m, bill?.Number ?? e.Note);
        }).ToList();
        // Grouping on a constant folds the count and the sum into one query; no party with points
        // gives null, which becomes 0 below.
        var members = await _db.Parties.AsNoTracking().Where(p => p.RewardPoints > 0)
            .GroupBy(_ => 1).Select(g => new { Count = g.Count(), Points = g.Sum(p => p.RewardPoints) })
            .SingleOrDefaultAsync(ct);
        // Redeemed points go through Math.Abs, so redemptions stored as -50 or as 50 both add 50.
        return new LoyaltyReport(from, to, rows,
            rows.Where(r => r.Kind == nameof(RewardPointsEntryType.Earn)).Sum(r => r.Points),
            rows.Where(r => r.Kind == nameof(RewardPointsEntryType.Redeem)).Sum(r => Math.Abs(r.Points)),
            rows.Sum(r => r.Value), members?.Points ?? 0, 0m, members?.Count ?? 0);
    }

    /// <summary>Movement rows with their product, variant and store names.</summary>
    private async Task<List<StockMovementRow>> MovementRowsAsync(List<StockMovement> moves, CancellationToken ct)
    {
        // Ids are deduplicated before each lookup, so a batch of movements costs three name
        // queries whatever its size.
        var productIds = moves.Select(m => m.ProductId).Distinct().ToList();
        var products = await _db.Products.IgnoreQueryFilters().AsNoTracking().Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => new { p.Name, p.Sku }, ct);
        var variantIds = moves.Where(m => m.VariantId != null).Select(m => m.VariantId!.Value).Distinct().ToList();
        var variants = await _db.ProductVariants.IgnoreQueryFilters().AsNoTracking().Where(v => variantIds.Contains(v.Id))
            .ToDictionaryAsync(v => v.Id, v => v.VariantName ?? "", ct);
        var storeIds = moves.Select(m => m.WarehouseId).Distinct().ToList();
        var stores = await _db.Warehouses.IgnoreQueryFilters().AsNoTracking().Where(w => storeIds.Contains(w.Id))
            .ToDictionaryAsync(w => w.Id, w => w.Name, ct);
        return moves.Select(m =>
        {
            // A product not found yields empty name and Sku rather than a failure.
            var p = products.GetValueOrDefault(m.ProductId);
            // Average cost is running value divided by running quantity, forced to 0 when the
            // quantity is 0 to avoid division by zero. Quantity before is worked back from the
            // running figure: running 12 after a +5 movement gives 7 before.
            return new StockMovementRow(m.Id, m.OccurredAtUtc, m.ProductId, p?.Name ?? "", p?.Sku ?? "",
                m.VariantId is { } v ? variants.GetValueOrDefault(v, "") : "", m.WarehouseId, stores.GetValueOrDefault(m.WarehouseId, ""),
                m.MovementType, m.QtyBaseDelta, m.UnitCost, m.RunningQty, m.RunningQty == 0 ? 0m : m.RunningValue / m.RunningQty,
                m.BatchNo, m.SourceDocumentType, m.SourceDocumentId, m.Note,
                QtyBefore: m.RunningQty - m.QtyBaseDelta, RecordedAtUtc: m.CreatedAtUtc, ReceivedOn: m.ReceivedOn);
        }).ToList();
    }

    /// <summary>
    /// Offset-paged movement list, newest occurrence first.
    /// </summary>
    public async Task<PagedResult<StockMovementRow>> StockMovementsAsync(Guid? productId, Guid? warehouseId, StockMovementType? type,
        DateOnly? from, DateOnly? to, PageRequest page, CancellationToken ct)
    {
        // The shared filter query is counted before Skip and Take, so total covers every matching
        // row, not just the page.
        var q = await FilteredMovementsAsync(productId, warehouseId, type, from, to, ct);
        var total = await q.CountAsync(ct);
        // Id breaks ties between movements with the same timestamp, which keeps page boundaries
        // stable between requests.
        var moves = await q.OrderByDescending(m => m.OccurredAtUtc).ThenByDescending(m => m.Id)
            .Skip(page.Skip).Take(page.NormalizedSize).ToListAsync(ct);
        return new PagedResult<StockMovementRow>(await MovementRowsAsync(moves, ct), total, page.NormalizedPage, page.NormalizedSize);
    }

    /// <summary>
    /// Cursor-paged movement history ordered by recorded time, with totals over the whole filter.
    /// </summary>
    public async Task<StockHistoryFeed> StockHistoryAsync(Guid? productId, Guid? warehouseId, StockMovementType? type,
        DateOnly from, DateOnly to, string? cursor, int pageSize, CancellationToken ct, Guid? byUserId = null)
    {
        var q = await FilteredMovementsAsync(productId, warehouseId, type, from, to, ct);
        // The user filter is added before the totals, so the totals follow it too.
        if (byUserId is { } user) q = q.Where(m => m.CreatedByUserId == user);
        // The headline totals cover the whole filter, the same on every page.
        var totals = await q.GroupBy(_ => 1).Select(g => new StockHistoryTotals(g.Count(),
                g.Sum(m => m.QtyBaseDelta > 0 ? m.QtyBaseDelta : 0m), g.Sum(m => m.QtyBaseDelta < 0 ? -m.QtyBaseDelta : 0m),
                g.Sum(m => m.QtyBaseDelta > 0 ? m.QtyBaseDelta * m.UnitCost : 0m), g.Sum(m => m.QtyBaseDelta < 0 ? -m.QtyBaseDelta * m.UnitCost : 0m)))
            .SingleOrDefaultAsync(ct) ?? new StockHistoryTotals(0, 0m, 0m, 0m, 0m);
        // Keyset paging on (recorded, id) descending: a malformed cursor serves the first page.
        if (StockHistoryCursor.TryParse(cursor, out var at, out var id))
            q = q.Where(m => m.CreatedAtUtc < at || (m.CreatedAtUtc == at && m.Id.CompareTo(id) < 0));
        // Page size is held between 1 and 500: 0 becomes 1 and 1000 becomes 500.
        var size = Math.Clamp(pageSize, 1, 500);
        // One row past the page is fetched only to learn whether another page exists.
        var moves = await q.OrderByDescending(m => m.CreatedAtUtc).ThenByDescending(m => m.Id).Take(size + 1).ToListAsync(ct);
        // With size 50 and 51 rows back, the cursor is built from the 50th row, the last one
        // shown, and the next page begins strictly after it.
        var next = moves.Count > size ? StockHistoryCursor.Write(moves[size - 1].CreatedAtUtc, moves[size - 1].Id) : null;
        return new StockHistoryFeed(await MovementRowsAsync(moves.Take(size).ToList(), ct), next, from, to, totals);
    }

    /// <summary>
    /// Current stock by product and variant, summed across lots in scope, optionally with every
    /// active stockable product at zero.
    /// </summary>
    public async Task<IReadOnlyList<StockSummaryRow>> StockSummaryAsync(Guid? warehouseId, CancellationToken ct, bool includeNeverStocked = false)
    {
        await ScopeBranchAsync(ct);
        // Value is the sum of quantity times moving-average cost per lot. Expiry is the earliest
        // date among lots still holding stock, and Batches counts those lots.
        var cells = await BalancesInScope(warehouseId)
            .GroupBy(b => new { b.ProductId, b.VariantId })
            .Select(g => new
            {
                g.Key.ProductId, g.Key.VariantId, Qty = g.Sum(b => b.QtyBase), Value = g.Sum(b => b.QtyBase * b.MovingAvgCost),
                Expiry = g.Where(b => b.QtyBase > 0).Min(b => b.ExpiryDate), Batches = g.Count(b => b.QtyBase > 0),
            })
            .Where(x => x.Qty != 0m)
            .ToListAsync(ct);
        var productIds = cells.Select(c => c.ProductId).Distinct().ToList();
        // In view-all mode the same query also loads active, non-service, non-deleted products, so
        // the dictionary doubles as the never-stocked list.
        var products = await _db.Products.IgnoreQueryFilters().AsNoTracking()
            .Where(p => productIds.Contains(p.Id) || (includeNeverStocked && p.IsActive && !p.IsService && !p.IsDeleted))
            .Select(p => new { p.Id, p.Name, p.Sku, p.ImageUrl, p.ReorderLevel })
            .ToDictionaryAsync(p => p.Id, ct);
        var variantIds = cells.Where(c => c.VariantId != null).Select(c => c.VariantId!.Value).Distinct().ToList();
        var variants = await _db.ProductVariants.IgnoreQueryFilters().AsNoTracking().Where(v => variantIds.Contains(v.Id))
            .ToDictionaryAsync(v => v.Id, v => new { v.VariantName, v.Sku, v.ReorderLevelOverride }, ct);
        // Cells whose product could not be loaded are skipped instead of throwing on the indexer.
        var rows = cells.Where(c => products.ContainsKey(c.ProductId)).Select(c =>
        {
            var p = products[c.ProductId];
            var v = c.VariantId is { } vid ? variants.GetValueOrDefault(vid) : null;
            // Variant Sku and reorder-level override win over the product's own. Average cost is
            // value over quantity, 0 when quantity is 0.
            return new StockSummaryRow(c.ProductId, p.Name, v?.Sku ?? p.Sku, c.VariantId, v?.VariantName, p.ImageUrl,
                c.Qty, c.Qty == 0 ? 0m : c.Value / c.Qty, c.Value, v?.ReorderLevelOverride ?? p.ReorderLevel, c.Expiry, c.Batches);
        }).ToList();
        // View-all mode lists the items never counted here at zero.
        if (includeNeverStocked)
        {
            // A product counts as stocked if any of its variants has a non-zero total.
            var stocked = cells.Select(c => c.ProductId).ToHashSet();
            rows.AddRange(products.Values.Where(p => !stocked.Contains(p.Id))
                .Select(p => new StockSummaryRow(p.Id, p.Name, p.Sku, null, null, p.ImageUrl, 0m, 0m, 0m, p.ReorderLevel)));
        }
        // Variant name breaks ties within a product name.
        return rows.OrderBy(r => r.Product).ThenBy(r => r.VariantName).ToList();
    }

    /// <summary>
    /// Per-branch sales, returns, cost, profit and cashbook figures for the range, busiest branch
    /// first.
    /// </summary>
    public async Task<BranchPerformanceReport> BranchPerformanceAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Revenue leaves out reimbursable and consignment amounts: a 1000 bill with 100
        // reimbursable and 50 consignment counts 850.
        var sales = await _db.SalesInvoices.AsNoTracking().Where(SalesEarned.Between(from, to))
            .GroupBy(i => i.BranchId)
            .Select(g => new { Branch = g.Key, Bills = g.Count(), Revenue = g.Sum(i => i.GrandTotal - i.ReimbursableTotal - i.ConsignmentTotal), Cogs = g.Sum(i => i.CogsTotal) })
            .ToListAsync(ct);
        // Returns exclude cancelled documents only.
        var returns = await _db.SalesReturns.AsNoTracking()
            .Where(r => r.Date >= from && r.Date <= to && r.Status != DocumentStatus.Cancelled)
            .GroupBy(r => r.BranchId)
            .Select(g => new { Branch = g.Key, Amount = g.Sum(r => r.GrandTotal), Cogs = g.Sum(r => r.CogsTotal) })
            .ToListAsync(ct);
        // Grouped by branch and kind together so income and expense can be split per branch later.
        var expenses = await _db.CashbookEntries.AsNoTracking()
            .Where(e => e.Date >= from && e.Date <= to && e.Status != DocumentStatus.Cancelled)
            .GroupBy(e => new { e.BranchId, e.Kind })
            .Select(g => new { g.Key.BranchId, g.Key.Kind, Amount = g.Sum(e => e.Amount) })
            .ToListAsync(ct);
        var branches = await _db.Branches.AsNoTracking().ToListAsync(ct);
        // If no branch is marked default, home is null and documents with no branch match no row.
        var home = branches.FirstOrDefault(b => b.IsDefault)?.Id;
        // Documents with no branch belong to the default branch.
        Guid? Of(Guid? b) => b ?? home;
        // The share-of-revenue column below is measured against this total over all sales and
        // returns.
        var totalRevenue = sales.Sum(s => s.Revenue) - returns.Sum(r => r.Amount);
        var rows = branches.Select(b =>
        {
            var s = sales.Where(x => Of(x.Branch) == b.Id).ToList();
            var r = returns.Where(x => Of(x.Branch) == b.Id).ToList();
            var bills = s.Sum(x => x.Bills);
            var revenue = s.Sum(x => x.Revenue);
            var ret = r.Sum(x => x.Amount);
            // Cost of goods is net of cost brought back by returns.
            var cogs = s.Sum(x => x.Cogs) - r.Sum(x => x.Cogs);
            var profit = revenue - ret - cogs;
            var exp = expenses.Where(x => Of(x.BranchId) == b.Id && x.Kind == CashbookKind.Expense).Sum(x => x.Amount);
            var other = expenses.Where(x => Of(x.BranchId) == b.Id && x.Kind == CashbookKind.Income).Sum(x => x.Amount);
            // Worked case: revenue 1000, returns 100 and net cost 600 give profit 300 and net 900,
            // so margin is 33.33; expenses of 50 and other income of 20 make net profit 270.
            var net = revenue - ret;
            return new BranchPerformanceRow(b.Id, b.Name, b.Code, b.IsDefault, bills, revenue, ret, cogs, profit,
                net > 0 ? Math.Round(profit / net * 100m, 2) : 0m, exp, profit - exp + other,
                bills == 0 ? 0m : Math.Round(revenue / bills, 2), totalRevenue > 0 ? Math.Round(net / totalRevenue * 100m, 2) : 0m, other);
        }).Where(r => r.Bills > 0 || r.Returns != 0 || r.Expenses != 0 || r.OtherIncome != 0)
          .OrderByDescending(r => r.Revenue).ToList();
        return new BranchPerformanceReport(from, to, rows, rows.Sum(r => r.Bills), rows.Sum(r => r.Revenue), rows.Sum(r => r.Returns),
            rows.Sum(r => r.Cogs), rows.Sum(r => r.Profit), rows.Sum(r => r.Expenses), rows.Sum(r => r.NetProfit), rows.Sum(r => r.OtherIncome));
    }

    /// <summary>
    /// A party's running statement over the range: documents dated before from fold into the
    /// opening, and each later one moves the running balance.
    /// </summary>
    public async Task<PartyStatement> PartyStatementAsync(Guid partyId, DateOnly from, DateOnly to, CancellationToken ct, int? maxRows = null)
    {
        var party = await _db.PartiesForDocuments.AsNoTracking().Where(p => p.Id == partyId)
            .Select(p => new { p.Name, p.OpeningBalance, p.IsSystemWalkIn }).FirstOrDefaultAsync(ct);
        // An unknown party gets an empty statement rather than an error.
        if (party is null) return new PartyStatement(partyId, "", 0m, 0m, []);
        // Every live document with the party, as debit (they owe more) or credit (they owe less).
        var docs = new List<(DateOnly Date, DateTimeOffset At, string Type, string Number, decimal Debit, decimal Credit, Guid Id)>();
        // Only documents up to to are read. Draft and cancelled ones are skipped in each source.
        docs.AddRange((await _db.SalesInvoices.AsNoTracking()
                .Where(i => i.PartyId == partyId && i.Date <= to && i.Status != DocumentStatus.Draft && i.Status != DocumentStatus.Cancelled)
                .Select(i => new { i.Date, i.CreatedAtUtc, i.Number, i.GrandTotal, i.Id }).ToListAsync(ct))
            .Select(i => (i.Date, i.CreatedAtUtc, "Sales Invoice", i.Number, i.GrandTotal, 0m, i.Id)));
        docs.AddRange((await _db.SalesReturns.AsNoTracking()
                .Where(r => r.PartyId == partyId && r.Date <= to && r.Status != DocumentStatus.Draft && r.Status != DocumentStatus.Cancelled)
                .Select(r => new { r.Date, r.CreatedAtUtc, r.Number, r.GrandTotal, r.Id }).ToListAsync(ct))
            .Select(r => (r.Date, r.CreatedAtUtc, "Sales Return", r.Number, 0m, r.GrandTotal, r.Id)));
        docs.AddRange((await _db.Purchases.AsNoTracking()
                .Where(p => p.PartyId == partyId && p.Date <= to && p.Status != DocumentStatus.Draft && p.Status != DocumentStatus.Cancelled)
                .Select(p => new { p.Date, p.CreatedAtUtc, p.Number, p.GrandTotal, p.Id }).ToListAsync(ct))
            .Select(p => (p.Date, p.CreatedAtUtc, "Purchase", p.Number, 0m, p.GrandTotal, p.Id)));
        docs.AddRange((await _db.PurchaseReturns.AsNoTracking()
                .Where(r => r.PartyId == partyId && r.Date <= to && r.Status != DocumentStatus.Draft && r.Status != DocumentStatus.Cancelled)
                .Select(r => new { r.Date, r.CreatedAtUtc, r.Number, r.GrandTotal, r.Id }).ToListAsync(ct))
            .Select(r => (r.Date, r.CreatedAtUtc, "Purchase Return", r.Number, r.GrandTotal, 0m, r.Id)));
        // Money paid out to the party debits it and money received credits it.
        docs.AddRange((await _db.Payments.AsNoTracking()
                .Where(p => p.PartyId == partyId && p.Date <= to && p.Status != DocumentStatus.Draft && p.Status != DocumentStatus.Cancelled)
                .Select(p => new { p.Date, p.CreatedAtUtc, p.Number, p.Amount, p.Direction, p.Id }).ToListAsync(ct))
            .Select(p => (p.Date, p.CreatedAtUtc, p.Direction == PaymentDirection.In ? "Receipt" : "Payment", p.Number,
                p.Direction == PaymentDirection.Out ? p.Amount : 0m, p.Direction == PaymentDirection.In ? p.Amount : 0m, p.Id)));
        // A waiver lowers what the party owes, or what is owed to them.
        docs.AddRange((await _db.PartyWaivers.AsNoTracking()
                .Where(w => w.PartyId == partyId && w.Date <= to && !w.IsCancelled)
                .Select(w => new { w.Date, w.CreatedAtUtc, w.Number, w.Amount, w.Receivable, w.Id }).ToListAsync(ct))
            .Select(w => (w.Date, w.CreatedAtUtc, "Waiver", w.Number, w.Receivable ? 0m : w.Amount, w.Receivable ? w.Amount : 0m, w.Id)));
        // A balance adjustment is the party's line of its journal entry.
        docs.AddRange((await _db.JournalLines.AsNoTracking()
                .Where(l => l.PartyId == partyId && l.JournalEntry.Source == JournalSource.Opening && l.JournalEntry.Date <= to
                    && (l.Memo == "Balance increased" || l.Memo == "Balance decreased"))
                .Select(l => new { l.JournalEntry.Date, l.JournalEntry.CreatedAtUtc, l.JournalEntry.Number, l.Debit, l.Credit, l.JournalEntryId }).ToListAsync(ct))
            .Select(l => (l.Date, l.CreatedAtUtc, "Balance Adjustment", l.Number, l.Debit, l.Credit, l.JournalEntryId)));
        // Opening is the stored opening balance plus every earlier movement: 500 stored and a 200
        // invoice before from give 700.
        var opening = party.OpeningBalance + docs.Where(d => d.Date < from).Sum(d => d.Debit - d.Credit);
        var running = opening;
        var rows = new List<StatementRow>();
        // From 700, a 300 receipt in range moves the running balance to 400.
        foreach (var d in docs.Where(d => d.Date >= from).OrderBy(d => d.Date).ThenBy(d => d.At))
        {
            running += d.Debit - d.Credit;
            rows.Add(new StatementRow(d.Date, d.Type, d.Number, d.Debit, d.Credit, running, d.Id, d.At));
        }
        var count = rows.Count;
        // A cap keeps the most recent rows; their running balances stay those of the full walk.
        var shown = maxRows is { } cap && count > cap ? rows.Skip(count - cap).ToList() : rows;
        // The closing balance, totals and row count come from the full walk, so a cap changes only
        // which rows are sent.
        return new PartyStatement(partyId, party.Name, opening, running, shown, party.IsSystemWalkIn,
            Totals: StatementTotals(rows), RowCount: count, TooLong: shown.Count < count);
    }

    /// <summary>
    /// Products in stock with no sale since the cutoff, or never sold, ordered by tied-up value.
    /// </summary>
    public async Task<SlowStockReport> SlowStockAsync(int idleDays, CancellationToken ct)
    {
        await ScopeBranchAsync(ct);
        var today = (await BusinessClock.TodayAsync(_db, ct)).Date;
        // idleDays 90 puts the cutoff 90 days before today.
        var cutoff = today.AddDays(-idleDays);
        var onHand = await BalancesInScope(null)
            .GroupBy(b => b.ProductId)
            .Select(g => new { ProductId = g.Key, Qty = g.Sum(b => b.QtyBase), Value = g.Sum(b => b.QtyBase * b.MovingAvgCost), Received = g.Max(b => (DateOnly?)b.ReceivedOn) })
            .Where(x => x.Qty > 0)
            .ToListAsync(ct);
        var ids = onHand.Select(x => x.ProductId).ToList();
        // Last sale date per product, counting only non-draft, non-cancelled invoices.
        var lastSold = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => ids.Contains(l.ProductId))
            .Join(Invoices().Where(i => i.Status != DocumentStatus.Draft && i.Status != DocumentStatus.Cancelled), l => l.SalesInvoiceId, i => i.Id, (l, i) => new { l.ProductId, i.Date })
            .GroupBy(x => x.ProductId).Select(g => new { ProductId = g.Key, Last = g.Max(x => x.Date) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Last, ct);
        var products = await _db.Products.IgnoreQueryFilters().AsNoTracking().Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.Sku, p.CategoryId, p.BaseUnitId }).ToDictionaryAsync(p => p.Id, ct);
        var categories = await _db.Categories.IgnoreQueryFilters().AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        var units = await _db.Units.IgnoreQueryFilters().AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Symbol, ct);
        // In stock and not sold since the cutoff (or never sold): cash locked in goods that sit.
        var rows = onHand.Where(x => products.ContainsKey(x.ProductId)
                && (!lastSold.TryGetValue(x.ProductId, out var last) || last < cutoff))
            .Select(x =>
            {
                var p = products[x.ProductId];
                DateOnly? last = lastSold.TryGetValue(x.ProductId, out var l) ? l : null;
                // Days idle counts from the last sale to today and is null for a product never
                // sold.
                return new SlowStockRow(p.Id, p.Name, p.Sku ?? "", categories.GetValueOrDefault(p.CategoryId),
                    units.GetValueOrDefault(p.BaseUnitId, ""), x.Qty, x.Value, last, x.Received,
                    last is { } d ? today.DayNumber - d.DayNumber : null);
            })
            .OrderByDescending(r => r.StockValue).ToList();
        // The last figure sums every in-stock product, not just the slow ones, so slow value can
        // be read as a share of all stock value.
        return new SlowStockReport(today, idleDays, rows, rows.Sum(r => r.StockValue), rows.Count(r => r.LastSold is null), onHand.Sum(x => x.Value));
    }

    /// <summary>
    /// Lots in stock with an expiry date, optionally limited to those expiring within a number of
    /// days.
    /// </summary>
    public async Task<ExpiryReport> ExpiryAsync(int? days, Guid? warehouseId, CancellationToken ct)
    {
        await ScopeBranchAsync(ct);
        var today = (await BusinessClock.TodayAsync(_db, ct)).Date;
        // Only lots holding positive stock are read; empty lots are never reported.
        var lots = await BalancesInScope(warehouseId)
            .Where(b => b.QtyBase > 0)
            .ToListAsync(ct);
        // Lots with no expiry recorded are only counted: with no date there is no window.
        var missing = lots.Count(b => b.ExpiryDate is null);
        // With days null every dated lot is kept. With days 30, a lot 30 days out is kept, 31 is
        // not, and lots already past expiry are always kept because their gap is negative.
        var dated = lots.Where(b => b.ExpiryDate is { } e && (days is not { } d || e.DayNumber - today.DayNumber <= d)).ToList();
        var productIds = dated.Select(b => b.ProductId).Distinct().ToList();
        var products = await _db.Products.IgnoreQueryFilters().AsNoTracking().Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => new { p.Name, p.Sku }, ct);
        var variantIds = dated.Where(b => b.VariantId != null).Select(b => b.VariantId!.Value).Distinct().ToList();
        var variants = await _db.ProductVariants.IgnoreQueryFilters().AsNoTracking().Where(v => variantIds.Contains(v.Id))
            .ToDictionaryAsync(v => v.Id, v => v.VariantName, ct);
        // Every store name is loaded, not only those on the listed lots.
        var storeNames = await _db.Warehouses.IgnoreQueryFilters().AsNoTracking().ToDictionaryAsync(w => w.Id, w => w.Name, ct);
        var rows = dated.Select(b =>
            {
                var p = products.GetValueOrDefault(b.ProductId);
                // Expiring today gives 0 days left and is not expired; yesterday gives -1 and is.
                var left = b.ExpiryDate!.Value.DayNumber - today.DayNumber;
                return new ExpiryRow(b.ProductId, p?.Name ?? "", p?.Sku, b.VariantId, b.VariantId is { } v ? variants.GetValueOrDefault(v) : null,
                    b.WarehouseId, storeNames.GetValueOrDefault(b.WarehouseId, ""), b.BatchNo, b.ExpiryDate.Value,
                    b.QtyBase, b.MovingAvgCost, b.QtyBase * b.MovingAvgCost, left, left < 0, b.Id, b.ReceivedOn);
            })
            .OrderByDescending(r => r.IsExpired).ThenBy(r => r.DaysToExpiry).ToList();
        // A null window is reported as 0.
        return new ExpiryReport(today, days ?? 0, rows, rows.Sum(r => r.StockValue),
            rows.Count(r => r.IsExpired), rows.Count(r => !r.IsExpired), missing);
    }

    /// <summary>How each document was paid: its live payments' methods, e.g. "Cash, Bank".</summary>
    private async Task<Dictionary<Guid, string>> PaidViaByDocAsync(AllocationTargetType type, List<Guid> ids, CancellationToken ct) =>
        (await PaymentLegsByDocAsync(type, ids, ct))
            .ToDictionary(kv => kv.Key, kv => string.Join(", ", kv.Value.Select(l => l.Method.ToString()).Distinct()));

    /// <summary>Each document's payment legs: account, method and amount of every live payment
    /// allocated to it.</summary>
    private async Task<Dictionary<Guid, IReadOnlyList<DocPaymentLeg>>> PaymentLegsByDocAsync(AllocationTargetType type, List<Guid> ids, CancellationToken ct)
    {
        if (ids.Count == 0) return new Dictionary<Guid, IReadOnlyList<DocPaymentLeg>>();
        var legs = await _db.PaymentAllocations.AsNoTracking()
            .Where(a => a.TargetType == type && ids.Contains(a.TargetDocumentId))
            .Join(_db.Payments.AsNoTracking().Where(p => p.Status != DocumentStatus.Cancelled), a => a.PaymentId, p => p.Id,
                (a, p) => new { a.TargetDocumentId, p.FinancialAccountId, p.Method, a.AllocatedAmount })
            .Join(_db.FinancialAccounts.IgnoreQueryFilters().AsNoTracking(), x => x.FinancialAccountId, f => f.Id,
                (x, f) => new { x.TargetDocumentId, Account = f.Name, x.Method, x.AllocatedAmount })
            .ToListAsync(ct);
        // Allocations from the same account and method are summed: 100 and 50 from one cash
        // account become a single 150 leg. A document with no live allocations is left out of the
        // dictionary.
        return legs.GroupBy(l => l.TargetDocumentId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<DocPaymentLeg>)g
                .GroupBy(l => (l.Account, l.Method))
                .Select(x => new DocPaymentLeg(x.Key.Account, x.Key.Method, x.Sum(l => l.AllocatedAmount)))
                .ToList());
    }
}
