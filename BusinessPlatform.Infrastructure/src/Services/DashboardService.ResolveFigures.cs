/*
 * Computes dashboard totals with aggregate queries run through Q, some over an inclusive date
 * range and some over current balances. Each query narrows to _branch when it is set and spans all
 * branches when it is null. Sums are cast to decimal? so an empty set yields null rather than
 * zero, except expenses, which coalesce to 0.
 */
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Tenancy;

namespace BusinessPlatform.Infrastructure.Services;

// Server-side resolution of dashboard figures. Purchases count all non-void;
// sales earned uses shared SalesEarned rule; stock value uses moving-avg cost.
// Branch-scoped.
public sealed partial class DashboardService : IDashboardService
{
    /// <summary>
    /// Each invoice contributes GrandTotal less its reimbursable and consignment totals, e.g. 1000
    /// - 100 - 50 = 850; SalesEarned.Between picks which invoices fall in the range.
    /// </summary>
    private Task<decimal?> ResolveSalesAsync(DateOnly pFrom, DateOnly pTo, CancellationToken ct) =>
        Q(async (db, c) => await db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(SalesEarned.Between(pFrom, pTo))
            .SumAsync(i => (decimal?)(i.GrandTotal - i.ReimbursableTotal - i.ConsignmentTotal), c), ct);

    /// <summary>
    /// Both date bounds are inclusive.
    /// </summary>
    private Task<decimal?> ResolvePurchasesAsync(DateOnly pFrom, DateOnly pTo, CancellationToken ct) =>
        Q((db, c) => db.Purchases.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(p => p.Date >= pFrom && p.Date <= pTo && p.Status != DocumentStatus.Cancelled)
            .SumAsync(p => (decimal?)p.GrandTotal, c), ct);

    private Task<decimal> ResolveExpensesAsync(DateOnly pFrom, DateOnly pTo, CancellationToken ct) =>
        Q(async (db, c) =>
        {
            // Each expense counts its amount plus tax, e.g. 200 + 30 = 230.
            var expenses = await db.CashbookEntries.Where(e => e.Kind == CashbookKind.Expense && e.Date >= pFrom && e.Date <= pTo
                && e.Status != DocumentStatus.Cancelled && (_branch == null || e.BranchId == _branch))
                .SumAsync(e => (decimal?)(e.Amount + e.TaxAmount), c) ?? 0m;
            return expenses;
        }, ct);

    /// <summary>
    /// Not range-bound; with a branch set, accounts with no branch are excluded here, unlike in
    /// GetTopAccountsAsync.
    /// </summary>
    private Task<decimal?> ResolveCashAsync(CancellationToken ct) =>
        Q((db, c) => db.FinancialAccounts.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .SumAsync(a => (decimal?)a.CurrentBalance, c), ct);

    /// <summary>
    /// With a branch set, accounts without a branch are also listed, highest balance first, and the
    /// fifth argument is true only for those.
    /// </summary>
    private Task<List<AccountBalance>> GetTopAccountsAsync(CancellationToken ct) =>
        Q((db, c) => db.FinancialAccounts.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch || x.BranchId == null)
            .OrderByDescending(a => a.CurrentBalance)
            .Select(a => new AccountBalance(a.Id, a.Name, (int)a.Type, a.CurrentBalance,
                _branch != null && a.BranchId == null, a.Provider))
            .ToListAsync(c), ct);

    /// <summary>
    /// Each row is valued at quantity times moving-average cost, e.g. 10 × 4.50 = 45; branch
    /// scoping goes through the row's warehouse BranchId.
    /// </summary>
    private Task<decimal?> ResolveStockAsync(CancellationToken ct) =>
        Q((db, c) => db.StockBalances.AsNoTracking()
            .Where(x => _branch == null
                || (db.Warehouses.Any(w => w.Id == x.WarehouseId && w.BranchId == _branch)))
            .SumAsync(s => (decimal?)(s.QtyBase * s.MovingAvgCost), c), ct);

}
