using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Sync;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

// Offline sync — pull the business data a shop's device mirrors locally. One round trip
// returns every mirrored table whose UpdatedAtUtc is past the device's cursor, and a
// change token the device probes before syncing.
//
// Tenant scope: query filters are lifted (so soft-deleted rows reach the device) and every
// table carries an explicit BusinessId clause instead.
public sealed class SyncService : ISyncService
{
    /// <summary>
    /// Dependencies are per-request; tenant and branch scope are read from the current caller.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly ITenantContext _tenant;
    private readonly ICacheService _cache;
    private readonly IBranchAccess _branch;

    public SyncService(AppDbContext db, ITenantContext tenant, ICacheService cache, IBranchAccess branch)
    {
        _branch = branch;
        _db = db;
        _tenant = tenant;
        _cache = cache;
    }

    // How long a cached change token lives.
    private static readonly TimeSpan VersionTtl = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Tokens for partial pulls start with this prefix followed by a full 32-character GUID, so
    /// they never equal the 8-character cached change token.
    /// </summary>
    public const string PartialToken = "partial-";

    // The change token is a random value cached under the tenant's version key, so it stays
    // the same until that entry is cleared or expires.
    public Task<string> ChangeTokenAsync(CancellationToken ct) =>
        _cache.GetOrSetAsync(TenantCacheKeys.Version(_tenant.BusinessId), VersionTtl,
            _ => Task.FromResult(Guid.NewGuid().ToString("N")[..8]), ct);

    /// <summary>
    /// Every table below is read in its own query, in sequence, with one shared "now" taken before
    /// the first query. The returned token and floor therefore describe this single pull.
    /// </summary>
    public async Task<SyncDelta> PullAsync(SyncPullRequest request, CancellationToken ct)
    {
        var businessId = _tenant.BusinessId;
        var since = request.EffectiveSince;
        var limit = request.NormalizedLimit;
        var now = DateTimeOffset.UtcNow;
        // The window start is a UTC calendar date. Example: a 30-day window pulled on 15 March
        // gives 14 February, and documents dated that day or later are included.
        var windowFrom = DateOnly.FromDateTime(now.UtcDateTime).AddDays(-request.NormalizedWindow);

        // Branch scope: a van seller sees only its own warehouse and cash account.
        var reach = await _branch.GetAsync(ct);
        var van = reach.Van;
        // Guid.Empty stands in only when there is no van; every van clause is guarded by isVan, so
        // the empty id is never compared against real rows in that case.
        var vanWh = van?.WarehouseId ?? Guid.Empty;
        var vanBag = van?.CashAccountId ?? Guid.Empty;
        var isVan = van is not null;

        // IgnoreQueryFilters lifts the soft-delete filter (tombstones must reach the
        // device) while keeping the explicit same-tenant clause as the lock. Reference
        // tables are stamped from UpdatedAtUtc (not CreatedAtUtc) so a record touched
        // after a device's cursor still updates its local copy.
        IQueryable<T> From<T>(DbSet<T> set) where T : class, ITenantEntity, IAuditable =>
            set.IgnoreQueryFilters().Where(e => e.BusinessId == businessId).AsNoTracking();

        // With no cursor, the whole table within scope is sent, still subject to the page limit.
        IQueryable<T> Delta<T>(IQueryable<T> q) where T : IAuditable =>
            since is { } s ? q.Where(e => e.UpdatedAtUtc > s) : q;

        // Every page is ordered by updated-at ascending — newest last — and capped at the
        // row limit.
        IQueryable<T> Page<T>(IQueryable<T> q) where T : IAuditable =>
            q.OrderBy(e => e.UpdatedAtUtc).Take(limit);

        // Reference data.
        var categories = await Page(Delta(From(_db.Categories)))
            .Select(c => new SyncCategory(
                c.Id, c.Name, c.ParentId, c.SortOrder, c.IsActive, c.IsDeleted))
            .ToListAsync(ct);

        // Units, tax codes and the other reference tables below all pass through From, so each is
        // limited to the tenant and includes soft-deleted rows.
        var units = await Page(Delta(From(_db.Units)))
            .Select(u => new SyncUnit(u.Id, u.Name, u.Symbol, u.IsActive, u.IsDeleted))
            .ToListAsync(ct);

        var taxCodes = await Page(Delta(From(_db.TaxCodes)))
            .Select(t => new SyncTaxCode(
                t.Id, t.Name, t.Rate, t.Computation, t.IsActive, t.IsDeleted))
            .ToListAsync(ct);

        // Warehouses scope by the van: a van sees only its own stock location.
        var warehouses = await Page(Delta(From(_db.Warehouses).Where(w => !isVan || w.Id == vanWh)))
            .Select(w => new SyncWarehouse(
                w.Id, w.Name, w.Code, w.IsDefault, w.IsActive, w.IsDeleted, w.BranchId))
            .ToListAsync(ct);

        // Product catalog. The container's name and the secondary unit's symbol come from
        // scalar subselects.
        var products = await Page(Delta(From(_db.Products)))
            .Select(p => new SyncProduct(
                p.Id, p.Name, p.Sku, p.CategoryId, p.BaseUnitId, p.TaxCodeId, p.SalePrice,
                p.WholesalePrice, p.MrpPrice, p.CostPrice, p.ReorderLevel, p.IsBatchTracked,
                p.TracksExpiry, p.HasVariants, p.IsService, p.IsActive, p.ImageUrl, p.IsDeleted,
                p.ContainerProductId, p.ContainerValue,
                p.ContainerProductId == null
                    ? null as string
                    : _db.Products.Where(c => c.Id == p.ContainerProductId).Select(c => c.Name).FirstOrDefault(),
                p.SecondaryUnitId,
                p.SecondaryUnitFactor,
                p.SecondaryUnitId == null
                    ? null as string
                    : _db.Units.Where(u => u.Id == p.SecondaryUnitId).Select(u => u.Symbol).FirstOrDefault(),
                p.MinWholesaleQty, p.IsContainer,
                p.SecondaryUnitFactor <= 1 ? null : p.SecondarySalePrice,
                p.IsSerialTracked, p.TradeCostRatesJson, p.Fits))
            .ToListAsync(ct);

        // Product units carry no IsDeleted flag in the projection; the device only sees their
        // current state.
        var productUnits = await Page(Delta(From(_db.ProductUnits)))
            .Select(pu => new SyncProductUnit(
                pu.Id, pu.ProductId, pu.UnitId, pu.ConversionToBase, pu.IsBaseUnit,
                pu.IsSaleDefault, pu.SalePrice))
            .ToListAsync(ct);

        // A variant's secondary price only applies while its product has a real secondary
        // unit (factor above 1).
        var variants = await Page(Delta(From(_db.ProductVariants)))
            .Select(v => new SyncProductVariant(
                v.Id, v.ProductId, v.Sku, v.VariantName, v.PriceOverride, v.IsActive, v.IsDeleted,
                v.MrpOverride, v.WholesalePriceOverride, v.CostPriceOverride, v.ReorderLevelOverride,
                _db.Products
                    .Where(p2 => p2.Id == v.ProductId)
                    .Select(p2 => p2.SecondaryUnitFactor <= 1 ? (decimal?)null : v.SecondaryPriceOverride)
                    .FirstOrDefault()))
            .ToListAsync(ct);

        var barcodes = await Page(Delta(From(_db.ProductBarcodes)))
            .Select(b => new SyncProductBarcode(
                b.Id, b.ProductId, b.VariantId, b.UnitId, b.Barcode, b.IsPrimary, b.IsDeleted))
            .ToListAsync(ct);

        // Parties and financial accounts scope by the van.
        var parties = await Page(Delta(van is not null ? VanScope.Parties(From(_db.Parties), _db, van) : From(_db.Parties)))
            .Select(p => new SyncParty(
                p.Id, p.Name, p.Kind, p.Phone, p.City, p.Balance, p.PaymentTermDays,
                p.RewardPoints, p.IsSystemWalkIn, p.IsActive, p.IsDeleted, p.PhotoUrl,
                p.PromiseDate, p.Note, p.IsWholesaleBuyer))
            .ToListAsync(ct);

        // A van sees only its own cash account; everyone else gets every account in the tenant.
        var accounts = await Page(Delta(From(_db.FinancialAccounts).Where(a => !isVan || a.Id == vanBag)))
            .Select(a => new SyncFinancialAccount(
                a.Id, a.Name, a.Type, a.CurrentBalance, a.IsDefault, a.IsActive, a.IsDeleted,
                a.BranchId))
            .ToListAsync(ct);

        // A drawer's cashier sees only their own till.
        var drawers = reach.Drawers;
        // A null drawer map leaves the database balances as they are.
        if (drawers is not null)
        {
            // Another cashier's till is sent with a zero balance unless the user is the owner.
            accounts = [.. accounts.Select(a => a with
            {
                CurrentBalance = !drawers.IsOwner && drawers.Others.Contains(a.Id) ? 0 : a.CurrentBalance,
            })];
        }

        var cashbookCategories = await Page(Delta(From(_db.CashbookCategories)))
            .Select(c => new SyncCashbookCategory(
                c.Id, c.Name, c.Kind, c.IsActive, c.IsDeleted))
            .ToListAsync(ct);

        // Stock on hand, scoped to the van's warehouse.
        var stockBalances = await Page(Delta(From(_db.StockBalances).Where(b => !isVan || b.WarehouseId == vanWh)))
            .Select(b => new SyncStockBalance(
                b.Id, b.ProductId, b.VariantId, b.WarehouseId, b.BatchNo, b.ExpiryDate,
                b.QtyBase, b.ReceivedOn))
            .ToListAsync(ct);

        // Documents: only those dated inside the window; a van sees only its own
        // warehouse's invoices.
        var invoices = await Page(Delta(From(_db.SalesInvoices)
                .Where(i => i.Date >= windowFrom && (!isVan || i.WarehouseId == vanWh))))
            .Select(i => new SyncSalesInvoice(
                i.Id, i.Number, i.PartyId, i.WarehouseId, i.Date, i.DueDate, i.Status,
                i.SubTotal, i.DiscountTotal, i.TaxTotal, i.GrandTotal, i.PaidAmount,
                i.ReturnedTotal, i.ReturnSettled, i.ReturnRefunded, i.RewardRedeemed,
                i.CogsTotal, i.ClientRef, i.CreatedAtUtc, i.CreditApplied, i.IsWholesale,
                i.ReplacesInvoiceId, i.ReplacedByInvoiceId))
            .ToListAsync(ct);

        // Lines follow the invoices already pulled.
        var invoiceIds = invoices.Select(i => i.Id).ToList();
        // With no invoices the query is skipped altogether. Lines are not paged or delta-filtered
        // on their own: every line of each pulled invoice is sent, so an invoice always arrives
        // complete.
        var invoiceLines = invoiceIds.Count == 0
            ? []
            : await _db.SalesInvoiceLines.AsNoTracking()
                .Where(l => invoiceIds.Contains(l.SalesInvoiceId))
                .Select(l => new SyncSalesInvoiceLine(
                    l.Id, l.SalesInvoiceId, l.ProductId, l.VariantId, l.UnitId, l.Qty, l.QtyBase,
                    l.Rate, l.DiscountAmount, l.TaxAmount, l.LineTotal, l.LineNo))
                .ToListAsync(ct);

        // A van sees only the payments into its own cash account.
        var payments = await Page(Delta(From(_db.Payments)
                .Where(p => p.Date >= windowFrom && (!isVan || p.FinancialAccountId == vanBag))))
            .Select(p => new SyncPayment(
                p.Id, p.Number, p.Direction, p.PartyId, p.FinancialAccountId, p.Method,
                p.Date, p.Amount, p.Note, p.Status, p.ClientRef, p.CreatedAtUtc))
            .ToListAsync(ct);

        // A van gets no cashbook entries.
        var cashbook = await Page(Delta(From(_db.CashbookEntries).Where(e => !isVan))
                .Where(e => e.Date >= windowFrom))
            .Select(e => new SyncCashbookEntry(
                e.Id, e.Number, e.Kind, e.CategoryId, e.FinancialAccountId, e.PartyId,
                e.Date, e.Amount, e.Note, e.Status, e.ClientRef, e.CreatedAtUtc))
            .ToListAsync(ct);

        // Movements are windowed by when they occurred.
        var movementsFrom = now.AddDays(-request.NormalizedWindow);
        // Movements are windowed on OccurredAtUtc as a full timestamp taken from now, while
        // invoices, payments and cash entries use windowFrom, a date; the two cutoffs can differ
        // by up to a day.
        var movements = await Page(Delta(From(_db.StockMovements).Where(m => !isVan || m.WarehouseId == vanWh)
                .Where(m => m.OccurredAtUtc >= movementsFrom)))
            .Select(m => new SyncStockMovement(
                m.Id, m.ProductId, m.VariantId, m.WarehouseId, m.MovementType,
                m.QtyBaseDelta, m.RunningQty, m.OccurredAtUtc, m.SourceDocumentType,
                m.SourceDocumentId))
            .ToListAsync(ct);

        // Partial detection — a table that fills its limit reports the stamp of its page's
        // last row, queried only then. ">= limit" not "> limit": a final page of exactly
        // limit rows reads as partial, costing one redundant re-pull rather than ever
        // losing a row.
        var capped = new List<DateTimeOffset>();
        // Each filter here must match the one used for that table's page above; if they drift, the
        // reported stamp no longer belongs to the page that was sent and rows can be lost between
        // pulls.
        foreach (var (count, latest) in new (int Count, Func<Task<DateTimeOffset?>> Latest)[]
        {
            (categories.Count, () => LatestOrNull(Delta(From(_db.Categories)), categories.Count)),
            (units.Count, () => LatestOrNull(Delta(From(_db.Units)), units.Count)),
            (taxCodes.Count, () => LatestOrNull(Delta(From(_db.TaxCodes)), taxCodes.Count)),
            (warehouses.Count, () => LatestOrNull(Delta(From(_db.Warehouses).Where(w => !isVan || w.Id == vanWh)), warehouses.Count)),
            (products.Count, () => LatestOrNull(Delta(From(_db.Products)), products.Count)),
            (productUnits.Count, () => LatestOrNull(Delta(From(_db.ProductUnits)), productUnits.Count)),
            (variants.Count, () => LatestOrNull(Delta(From(_db.ProductVariants)), variants.Count)),
            (barcodes.Count, () => LatestOrNull(Delta(From(_db.ProductBarcodes)), barcodes.Count)),
            (parties.Count, () => LatestOrNull(Delta(van is not null ? VanScope.Parties(From(_db.Parties), _db, van) : From(_db.Parties)), parties.Count)),
            (accounts.Count, () => LatestOrNull(Delta(From(_db.FinancialAccounts).Where(a => !isVan || a.Id == vanBag)), accounts.Count)),
            (cashbookCategories.Count, () => LatestOrNull(Delta(From(_db.CashbookCategories)), cashbookCategories.Count)),
            (stockBalances.Count, () => LatestOrNull(Delta(From(_db.StockBalances).Where(b => !isVan || b.WarehouseId == vanWh)), stockBalances.Count)),
            (invoices.Count, () => LatestOrNull(Delta(From(_db.SalesInvoices).Where(i => i.Date >= windowFrom && (!isVan || i.WarehouseId == vanWh))), invoices.Count)),
            (payments.Count, () => LatestOrNull(Delta(From(_db.Payments).Where(p => p.Date >= windowFrom && (!isVan || p.FinancialAccountId == vanBag))), payments.Count)),
            (cashbook.Count, () => LatestOrNull(Delta(From(_db.CashbookEntries).Where(e => !isVan)).Where(e => e.Date >= windowFrom), cashbook.Count)),
            (movements.Count, () => LatestOrNull(Delta(From(_db.StockMovements).Where(m => !isVan || m.WarehouseId == vanWh).Where(m => m.OccurredAtUtc >= movementsFrom)), movements.Count)),
        })
        {
            // A table that returned fewer rows than the limit is complete, and its latest-stamp
            // query is never run.
            if (count < limit) continue;
            // The cursor handed back sits one tick before the last row's stamp, so a resumed pull
            // using "UpdatedAtUtc > since" picks that row up again. Example: last row stamped
            // 10:00:00.0000000 gives 09:59:59.9999999, and the row at 10:00 reappears next time
            // rather than being skipped along with any row sharing its stamp.
            if (await latest() is { } t) capped.Add(t.AddTicks(-1));
        }

        var hasMore = capped.Count > 0;
        // The resume point is the earliest cutoff across all capped tables, so no table skips rows
        // it has not yet sent; tables that were complete simply resend some rows. When nothing is
        // capped the floor is the request time.
        var floor = hasMore ? capped.Min() : now;

        // A partial pull gets a one-off token, so the device never treats it as in sync.
        var token = hasMore
            ? PartialToken + Guid.NewGuid().ToString("N")
            : await ChangeTokenAsync(ct);

        // A missing business row yields an epoch of zero rather than an error.
        var business = await _db.Businesses.AsNoTracking()
            .Where(b => b.Id == businessId)
            .Select(b => new { b.ReplicaEpoch })
            .FirstOrDefaultAsync(ct);

        return new SyncDelta(
            now, token, floor, hasMore, windowFrom,
            new SyncTables(
                categories, units, taxCodes, warehouses,
                products, productUnits, variants, barcodes,
                parties, accounts, cashbookCategories, stockBalances,
                invoices, invoiceLines, payments, cashbook, movements),
            business?.ReplicaEpoch ?? 0);
    }

    // The newest updated-at among the first `take` rows of a page — the stamp of that
    // page's last row — projected to a scalar so only one column crosses the wire.
    internal static async Task<DateTimeOffset?> LatestOrNull<T>(IQueryable<T> q, int take)
        where T : IAuditable =>
        await q.OrderBy(e => e.UpdatedAtUtc)
         .Take(take)
         .OrderByDescending(e => e.UpdatedAtUtc)
         .Select(e => e.UpdatedAtUtc)
         .FirstOrDefaultAsync();
}
