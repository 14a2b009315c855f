/*
 * Builds a purchase summary for the caller's branch view: a purchase count, the sum of grand
 * totals and the sum of unpaid balances, each read by its own query over the same filtered,
 * untracked purchases.
 */
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Accounting;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PurchaseService : IPurchaseService
{
    public async Task<PurchaseSummaryDto> SummaryAsync(CancellationToken ct)
    {
        // Branch-scoped; cancelled purchases are left out of the count and the totals.
        var access = await _branch.GetAsync(ct);
        // A null branch id turns the filter into a no-op, so purchases from all branches are
        // included.
        var branch = access.FilterBranchId;

        var q = _db.Purchases.AsNoTracking()
            .Where(bx => branch == null || bx.BranchId == branch)
            .Where(p => p.Status != BusinessPlatform.Domain.Enums.DocumentStatus.Cancelled);

        var open = await q.CountAsync(ct);
        // The nullable cast lets SumAsync yield null on an empty set, which becomes 0.
        var totalPurchases = await q.SumAsync(p => (decimal?)p.GrandTotal, ct) ?? 0m;
        // The balance is the grand total minus paid and return-settled amounts, and only balances
        // above 0.005 are summed, so a leftover of 0.004 counts as settled.
        var totalOutstanding = await q
            .Where(p => p.GrandTotal - p.PaidAmount - p.ReturnSettled > 0.005m)
            .SumAsync(p => (decimal?)(p.GrandTotal - p.PaidAmount - p.ReturnSettled), ct) ?? 0m;
        return new PurchaseSummaryDto(open, totalPurchases, totalOutstanding);
    }
}
