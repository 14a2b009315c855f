/*
 * Builds two dashboard reports from the database context passed to the constructor. The cost-up
 * report selects recent product invoice lines, then loads reference market prices for those
 * products from an earlier, non-overlapping window, and hands both to CostUp.Build. The
 * drawer-gaps report loads opening counts and turns them into gaps with DrawerGaps.Compute. It
 * assigns each gap to the account's drawer holder, falling back to the count's creator, ranks and
 * caps the gaps, and joins them back to counts, drawers and user names.
 */
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Application.InvoiceSignals;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Drawers;
using BusinessPlatform.Domain.Users;
using BusinessPlatform.Domain.Requests;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Aggregazioni del dashboard.
/// </summary>
public sealed partial class DashboardService(AppDbContext db) : IDashboardService
{
    /// <summary>
    /// With today as day D, the recent window runs from D-29 to D, so it spans 30 days including
    /// today.
    /// </summary>
    private const int RecentPriceWindowDays = 30;
    /// <summary>
    /// Reference prices run from D-180 up to the day before the recent window (D-30), so the two
    /// windows never overlap.
    /// </summary>
    private const int PriceLookbackDays = 180;
    /// <summary>
    /// Limits only the listed rows; the reported total still counts every holder with a gap.
    /// </summary>
    private const int DrawerGapListCap = 100;

    /// <summary>
    /// Candidate lines have a product and an invoice dated inside the recent window. Their invoice
    /// must have no cost-up alert, or one created before the invoice date.
    /// </summary>
    public Task<CostUpReport> GetCostUpAsync(CancellationToken ct)
    {
        // Si lavora in data, non in tempo: le finestre non si ancorano all'orario
        // del poll, che a quel punto non aggiungerebbe nulla.
        var asOf = DateOnly.FromDateTime(DateTime.UtcNow);

        // The lambda captures asOf, so both windows are computed from the same day.
        Func<CancellationToken, Task<CostUpReport>> build = async c =>
        {
            var recentFrom = asOf.AddDays(-(RecentPriceWindowDays - 1));
            var lookback = asOf.AddDays(-PriceLookbackDays);

            // 1) Le righe candidate.
            var lines = await Q(async (db, inner) => await db.Set<IncomingInvoiceLine>()
                .Where(l => l.ProductId != null)
                .Where(l => l.Invoice.InvoiceDate >= recentFrom
                    && l.Invoice.InvoiceDate <= asOf
                    && (l.Invoice.CostUpAlertCreatedAt == null
                        || l.Invoice.CostUpAlertCreatedAt < l.Invoice.InvoiceDate))
                .OrderBy(l => l.Invoice.InvoiceDate)
                .ThenByDescending(l => l.ImportedAt)
                .Select(l => new CostUp.Line(
                    l.Id,
                    l.Invoice.Id,
                    l.Invoice.SupplierId,
                    l.Invoice.Supplier.LegalName,
                    l.Position,
                    l.Description,
                    l.ProductId!.Value,
                    l.ProductSuggestion!.Product!.Name,
                    l.Invoice.InvoiceNumber,
                    l.Invoice.InvoiceDate,
                    l.Invoice.ImportedAt,
                    l.UnitPrice,
                    l.Quantity,
                    l.Unit))
                .ToListAsync(inner), c);

            // With no candidate lines, the price lookup is skipped and an empty report is
            // returned.
            if (lines.Count == 0)
                return new CostUpReport(0, []);

            // Each product appears once, however many candidate lines reference it.
            var productIds = lines.Select(l => l.ProductId).Distinct().ToList();

            // 2) I prezzi di riferimento dei prodotti coinvolti.
            var prices = await Q((db, inner) => CreatePriceService.AggregateMarketPricesAsync(
                db, productIds, lookback, recentFrom.AddDays(-1), day => day,
                ordersQuery: o => o.GoodsReceiptNote == null || o.GoodsReceiptNote.Status != GoodsReceiptNoteStatus.Confirmed,
                invoicesQuery: i => i.IsDiscarded == false,
                ct: inner), c);

            // Pairs each candidate line with the reference prices gathered for its product.
            return CostUp.Build(lines, prices);
        };

        // The caller's token is passed into the lambda as c and reaches both queries.
        return build(ct);
    }

    /// <summary>
    /// The whole aggregation runs through Task.Run with the caller's token.
    /// </summary>
    public Task<DrawerGapsReport> GetDrawerGapsAsync(CancellationToken ct) =>
        Task.Run(async () =>
        {
            // Sorting by CreatedAt matters later: the drawer for an account is taken from the
            // earliest-created count of that account.
            var opens = await CustomerReopenAuth.QueryAsync((db, inner) => CustomerReopenAuth.BuildQuery(db)
                .Include(c => c.FinancialAccount)
                .OrderBy(c => c.CreatedAt)
                .ToListAsync(inner), ct);

            // With no counts, no holder or user lookups are made.
            if (opens.Count == 0)
                return new DrawerGapsReport(0, []);

            // A missing supplied opening balance is treated as 0.
            var rows = opens
                .Select(c => new DrawerGaps.OpenCount(
                    c.Id,
                    c.FinancialAccountId,
                    c.FinancialAccount.Label,
                    c.CreatedByUserId,
                    c.CountDate,
                    c.SuppliedOpeningBalance ?? 0m))
                .ToList();

            // Holders are looked up for every account involved, over the range from the earliest
            // to the latest count date.
            var holders = await Q((db, inner) => (
                (ITSupportWorkQueryService)new ITSupportWorkQueryService(db))
                .ListDrawerHolderByAccountAsync(
                    opens.Select(c => (c.FinancialAccountId, c.CountDate)).Distinct().Select(k => k.FinancialAccountId).Distinct().ToList(),
                    opens.Min(c => c.CountDate), opens.Max(c => c.CountDate), inner), ct);

            var gaps = DrawerGaps.Compute(rows);
            var holderByAccount = holders.ToDictionary(k => k.Key, k => k.Value);

            // An account with no holder entry is attributed to the user who created the count.
            var byHolder = gaps
                .Select(k => new
                {
                    HolderId = holderByAccount.TryGetValue(k.FinancialAccountId, out var h) ? h : k.CreatedByUserId,
                    k.Difference,
                })
                .ToList();

            // Counts distinct holders across all gaps, before the cap is applied.
            var totalGapped = byHolder.Select(k => k.HolderId).Distinct().Count();

            // For example, a holder with differences of -50 and +20 gets 50.
            var maxAbsByHolder = byHolder
                .GroupBy(k => k.HolderId)
                .ToDictionary(k => k.Key, k => k.Max(i => Math.Abs(i.Difference)));

            // Gaps are sorted by their holder's largest absolute difference, with ties ordered by
            // earlier count date, and then cut to the cap.
            var selected = gaps
                .OrderByDescending(k => maxAbsByHolder[
                    holderByAccount.TryGetValue(k.FinancialAccountId, out var h) ? h : k.CreatedByUserId])
                .ThenBy(k => k.CountDate)
                .Take(DrawerGapListCap)
                .ToList();

            // Because the counts are ordered by creation, First returns the earliest count's
            // account for each drawer.
            var drawers = selected
                .Select(k => k.FinancialAccountId)
                .Distinct()
                .ToDictionary(
                    id => id,
                    id => opens.First(c => c.FinancialAccountId == id).FinancialAccount);

            var holderIds = selected
                .Select(k => holderByAccount.TryGetValue(k.FinancialAccountId, out var h) ? h : k.CreatedByUserId)
                .Distinct()
                .ToList();
            // Shows FullName unless it is blank, otherwise UserName.
            var holdersById = (await Q((db, inner) => db.Set<ApplicationUser>()
                .Where(u => holderIds.Contains(u.Id))
                .ToDictionaryAsync(u => u.Id, u => string.IsNullOrWhiteSpace(u.FullName) ? u.UserName : u.FullName, inner), ct))!;

            // These inner joins keep the ranked order. A gap whose count, drawer or holder user is
            // not found is dropped.
            var recomposedRows = selected
                .Join(opens, k => k.CountId, c => c.Id, (g, c) => (g, c))
                .Join(drawers, x => x.g.FinancialAccountId, d => d.Key, (x, d) => (x.g, x.c, d.Value))
                .Join(holdersById, x => holderByAccount.TryGetValue(x.g.FinancialAccountId, out var h) ? h : x.g.CreatedByUserId, h => h.Key, (x, h) => (x.g, x.c, x.Value, h.Value))
                .ToList();

            // Each row carries the resolved holder and name, the count's creator and creation
            // time, and its denomination lines.
            var items = recomposedRows
                .Select(x => new DrawerGapRow(
                    x.g.CountId,
                    new DrawerGapDrawer(x.Value.Id, x.Value.Label, x.Value.Number, x.Value.CashierUserId),
                    holderByAccount.TryGetValue(x.g.FinancialAccountId, out var holder) ? holder : x.g.CreatedByUserId,
                    x.h,
                    x.g.CreatedByUserId,
                    x.c.CreatedAt,
                    x.g.CountDate,
                    x.g.Difference,
                    x.g.TotalCash,
                    x.c.Denominations.Select(d => new DrawerGapDenominationRow(
                        d.Currency.Symbol,
                        d.CashDenominationType.Label,
                        d.UnitValue,
                        d.Quantity)).ToList()))
                .ToList();

            // The total can exceed the number of holders in items, because items are capped and
            // filtered.
            return new DrawerGapsReport(totalGapped, items);
        }, ct);
}
