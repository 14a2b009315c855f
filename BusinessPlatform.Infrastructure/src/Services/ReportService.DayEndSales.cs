/*
 * Builds the day-end sales summary for a date range and seller by running several aggregate
 * queries and combining them into one DayEndSales record. The earned bills drive most of it: their
 * totals, and their ids filter payment allocations and sale lines. Cancelled bills and returns are
 * queried separately. Category names come from a second lookup, and any aggregate with no rows
 * falls back to zero.
 */
using BusinessPlatform.Application.Reports;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    // ---- day-end sales close (the “Summary” screen) -----------------------------

    private async Task<DayEndSales> DayEndSalesAsync(DateOnly from, DateOnly to, Seller salesmanId, CancellationToken ct)
    {
        // This is an unexecuted query that is reused below as the source of billIds, so each use
        // becomes part of a new database query.
        var earned = EarnedBills(from, to, salesmanId);
        // group by a constant = one aggregate row (none when there are no matching bills)
        var sales = await earned.GroupBy(_ => 1)
            .Select(g => new
            {
                Bills = g.Count(),
                Total    = g.Sum(i => i.GrandTotal),
                // the shop's own share: reimbursable and consignment amounts aren't its money
                Own      = g.Sum(i => i.GrandTotal - i.ReimbursableTotal - i.ConsignmentTotal),
                Discount = g.Sum(i => i.DiscountTotal),
                Vat      = g.Sum(i => i.TaxTotal),
                Credit   = g.Sum(i => i.CreditApplied),
                Owed     = g.Sum(i => i.GrandTotal - i.RewardRedeemed - i.CreditApplied),
            })
            .SingleOrDefaultAsync(ct);

        // payments allocated to the earned bills, by method
        var billIds = earned.Select(i => i.Id);
        // The first bound is null and the second is the period end. Only allocations whose target
        // is one of the earned bills count, summed per payment method.
        var fromAlloc = await ReceiptsOnBills(null, to)
            .Where(x => billIds.Contains(x.TargetId))
            .GroupBy(x => x.Method)
            .Select(g => new { Method = g.Key, Amount = g.Sum(x => x.Amount) })
            .ToListAsync(ct);

        // The total includes every method, while the list below drops zero amounts and puts the
        // largest first.
        var receivedOnTotal = fromAlloc.Sum(a => a.Amount);
        var receivedOn = fromAlloc
            .Where(a => a.Amount != 0m).OrderByDescending(a => a.Amount)
            .Select(a => new DayEndMethodRow(a.Method.ToString(), a.Amount)).ToList();

        // bills cancelled in the period
        var cancelled = await CancelledIn(from, to)
            .Where(BilledBy(salesmanId))
            .GroupBy(_ => 1)
            .Select(g => new { Count = g.Count(), Amount = g.Sum(i => i.GrandTotal) })
            .SingleOrDefaultAsync(ct);

        // category breakdown of the period's sale lines
        var lines = _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => billIds.Contains(l.SalesInvoiceId))
            .Join(_db.Products.IgnoreQueryFilters(["SoftDelete"]).AsNoTracking(),
                l => l.ProductId, p => p.Id,
                (l, p) => new { l.ProductId, p.CategoryId, p.Name, l.QtyBase, l.LineTotal });
        // The join above ignores the soft-delete filter on products, so lines for removed products
        // are still counted in their category.
        var catRowsRaw = await lines.GroupBy(l => l.CategoryId)
            .Select(g => new { CategoryId = g.Key, Lines = g.Count(), Qty = g.Sum(x => x.QtyBase), Amount = g.Sum(x => x.LineTotal) })
            .ToListAsync(ct);
        // With no category rows the name lookup is skipped. Otherwise the lookup also ignores soft
        // deletion, so removed categories keep their names.
        var catIds = catRowsRaw.Select(c => c.CategoryId).ToList();
        var catNames = catIds.Count == 0
            ? new Dictionary<Guid, string>()
            : (await _db.Categories.IgnoreQueryFilters(["SoftDelete"]).AsNoTracking()
                .Where(c => catIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => c.Name, ct));

        // Takes the top ten products by summed line total, grouped on both product id and name.
        var topRaw = await lines.GroupBy(l => new { l.ProductId, l.Name })
            .Select(g => new { g.Key.ProductId, g.Key.Name, Qty = g.Sum(x => x.QtyBase), Amount = g.Sum(x => x.LineTotal) })
            .OrderByDescending(x => x.Amount).Take(10).ToListAsync(ct);

        // returns in the period (financial total, goods value and refunded part)
        var returns = await LiveReturns(from, to, salesmanId)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Count    = g.Count(),
                Amount   = g.Sum(r => r.GrandTotal),
                Goods    = g.Sum(r => r.GoodsTotal > 0 ? r.GoodsTotal : r.GrandTotal),
                Refunded = g.Sum(r => r.CashRefunded ?? 0m),
            })
            .SingleOrDefaultAsync(ct);

        // A category id with no matching name is shown as "(Uncategorised)". Rows are ordered by
        // amount, largest first.
        var categories = (catRowsRaw ?? []).Select(c => new DayEndCategoryRow(
            c.CategoryId, catNames.GetValueOrDefault(c.CategoryId, "(Uncategorised)"), c.Lines, c.Qty, c.Amount))
            .OrderByDescending(c => c.Amount).ToList();
        var products = (topRaw ?? []).Select(p => new DayEndProductRow(p.ProductId, p.Name, p.Qty, p.Amount)).ToList();

        var bills     = sales?.Bills ?? 0;
        var totalSale = sales?.Total ?? 0m;
        // The outstanding amount is owed minus received, clamped at zero: owed 500 and received
        // 520 gives 0, not -20. The net figure is the shop's own share minus the goods value of
        // returns, where that value falls back to the return's grand total when no positive goods
        // total is set. The average bill is 1000 over 3 bills = 333.33, and 0 when there are no
        // bills.
        return new DayEndSales(
            bills,
            totalSale,
            sales?.Discount ?? 0m,
            sales?.Vat ?? 0m,
            receivedOnTotal,
            sales?.Credit ?? 0m,
            Math.Max(0m, (sales?.Owed ?? 0m) - receivedOnTotal),
            cancelled?.Count ?? 0,
            cancelled?.Amount ?? 0m,
            returns?.Count ?? 0,
            returns?.Amount ?? 0m,
            returns?.Refunded ?? 0m,
            (sales?.Own ?? 0m) - (returns?.Goods ?? 0m),
            bills == 0 ? 0m : Math.Round(totalSale / bills, 2),
            categories,
            products,
            receivedOn);
    }
}
