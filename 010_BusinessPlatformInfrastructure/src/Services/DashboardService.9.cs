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
public sealed partial class DashboardService(
    IDbContextFactory<AppDbContext> dbf,
    ITenantContext tenant) : IDashboardService
{
    /// <summary>
    /// A null branch means company-wide and removes every branch filter below.
    /// </summary>
    private readonly Guid? _branch = tenant.BranchId;

    private Task<T> Q<T>(Func<AppDbContext, CancellationToken, Task<T>> body, CancellationToken ct) =>
        DashboardQuery.RunAsync(dbf, body, ct);

    public Task<decimal?> ResolveSalesAsync(DateOnly pFrom, DateOnly pTo, CancellationToken ct) =>
        Q(async (db, c) => await db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(SalesEarned.Between(pFrom, pTo))
            .SumAsync(i => (decimal?)(i.GrandTotal - i.ReimbursableTotal - i.ConsignmentTotal), c), ct);

    public Task<decimal?> ResolvePurchasesAsync(DateOnly pFrom, DateOnly pTo, CancellationToken ct) =>
        Q((db, c) => db.Purchases.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(p => p.Date >= pFrom && p.Date <= pTo && p.Status != PurchaseStatus.Void)
            .SumAsync(p => (decimal?)p.GrandTotal, c), ct);

    public Task<decimal> ResolveExpensesAsync(DateOnly pFrom, DateOnly pTo, CancellationToken ct) =>
        Q(async (db, c) =>
        {
            var expenses = await db.Expenses.Where(e => e.Date >= pFrom && e.Date <= pTo
                && !e.IsVoided && (_branch == null || e.BranchId == _branch))
                .SumAsync(e => (decimal?)e.TotalAmount, c) ?? 0m;
            var claims = await db.EmployeeClaims.Where(e => e.ExpenseDate >= pFrom && e.ExpenseDate <= pTo
                && !e.IsVoided && (_branch == null || e.BranchId == _branch))
                .SumAsync(e => (decimal?)e.TotalAmount, c) ?? 0m;
            return expenses + claims;
        }, ct);

    public Task<decimal?> ResolveCashAsync(CancellationToken ct) =>
        Q((db, c) => db.FinancialAccounts.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .SumAsync(a => (decimal?)a.CurrentBalance, c), ct);

    public Task<List<AccountBalance>> GetTopAccountsAsync(CancellationToken ct) =>
        Q((db, c) => db.FinancialAccounts.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch || x.BranchId == null)
            .OrderByDescending(a => a.CurrentBalance)
            .Select(a => new AccountBalance(a.Id, a.Name, (int)a.Type, a.CurrentBalance,
                _branch != null && a.BranchId == null, a.Provider))
            .ToListAsync(c), ct);

    public Task<decimal?> ResolveStockAsync(CancellationToken ct) =>
        Q((db, c) => db.StockBalances.AsNoTracking()
            .Where(x => _branch == null
                || (db.Warehouses.Any(w => w.Id == x.WarehouseId && w.BranchId == _branch)))
            .SumAsync(s => (decimal?)(s.QtyBase * s.MovingAvgCost), c), ct);

    public Task<int> GetActiveOrderCountAsync(CancellationToken ct) =>
        Q(async (db, c) => await db.SalesOrders.CountAsync(o =>
            o.Status != OrderFlowStatus.Completed && o.Status != OrderFlowStatus.Cancelled
            && (_branch == null || o.BranchId == _branch), c), ct);

    public Task<List<ProductQty>> GetDemandForecastAsync(CancellationToken ct) =>
        Q((db, c) => db.SalesInvoiceLines.AsNoTracking()
            .Where(x => _branch == null || db.SalesInvoices.Any(i => i.Id == x.SalesInvoiceId && i.BranchId == _branch))
            .Where(l => l.SalesInvoice.Date >= DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-30)
                && l.SalesInvoice.Status == SalesDocStatus.Posted)
            .GroupBy(l => new { l.ProductId, l.Product.Name, l.Unit.Code })
            .Select(g => new ProductQty(g.Key.ProductId, g.Key.Name, g.Key.Code,
                g.Sum(l => l.QtyBase), (int)Math.Ceiling(g.Sum(l => l.QtyBase) * 60 / 30)))
            .OrderByDescending(x => x.Quantity).Take(5)
            .ToListAsync(c), ct);
}
