/*
 * Builds two dashboard lists through the shared Q helper, which hands each query a database
 * context and cancellation token: the five products with the highest sales amount in a period, and
 * the ten latest non-cancelled cashbook entries, both narrowed to _branch when it is set.
 */
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Operations;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class DashboardService : IDashboardService
{
    private async Task<List<ProdAgg>> TopSellingProductsAsync(DateOnly pFrom, DateOnly pTo, CancellationToken ct)
    {
        // A line counts only if its invoice passes SalesEarned.Between for pFrom to pTo and it has
        // no consignment lot; a null _branch keeps all branches.
        var salesRows = await Q(async (db, c) => {
            var rows = await db.SalesInvoiceLines.AsNoTracking()
                .Where(x => _branch == null || db.SalesInvoices.Any(i => i.Id == x.SalesInvoiceId && i.BranchId == _branch))
                .Where(l => db.SalesInvoices.Where(SalesEarned.Between(pFrom, pTo)).Select(i => i.Id).Contains(l.SalesInvoiceId)).Where(l => l.ConsignmentLotId == null)
                .GroupBy(l => l.ProductId)
                .Select(g => new { Id = g.Key, Amount = g.Sum(x => x.LineTotal), Qty = g.Sum(x => x.QtyBase) })
                .OrderByDescending(x => x.Amount).Take(5).ToListAsync(c);
            // Rows are materialised first, so the ProdAgg mapping runs in memory.
            return rows.Select(r => new ProdAgg(r.Id, r.Amount, r.Qty)).ToList();
        }, ct);

        return salesRows;
    }

    private Task<List<SrcDoc>> RecentCashbookDocsAsync(CancellationToken ct)
    {
        // Take(10) runs before the category join, so an entry without a matching category drops
        // out and fewer than ten can return; any Kind other than Income is labelled expense.
        return Q((db, c) => db.CashbookEntries.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(e => e.Status != DocumentStatus.Cancelled)
            .OrderByDescending(e => e.Date).ThenByDescending(e => e.CreatedAtUtc).Take(10)
            .Join(db.CashbookCategories.AsNoTracking(), e => e.CategoryId, cat => cat.Id,
                (e, cat) => new SrcDoc(e.Id, e.Kind == CashbookKind.Income ? "income" : "expense", e.Date, e.PartyId, e.Number,
                    e.Amount, e.Status, e.CreatedAtUtc, null, cat.Name, false, false, false, null, null, null))
            .ToListAsync(c), ct);
    }
}
