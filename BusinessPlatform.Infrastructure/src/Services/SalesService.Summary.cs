using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Sales summary for the role's scope: HO/admin see the branch (or the whole
/// company when no branch is selected); a van seller sees only their van's
/// invoices and returns, scoped by warehouse.
/// </summary>
public sealed partial class SalesService : ISalesService
{
    public async Task<SalesSummaryDto> SummaryAsync(CancellationToken ct)
    {
        var access = await _branch.GetAsync(ct);
        var branchId = access.FilterBranchId;
        var van = access.IsVanSeller;
        // Guid.Empty is only compared when the user is a van seller.
        var vanWh = access.Van?.WarehouseId ?? Guid.Empty;

        var q = _db.SalesInvoices.AsNoTracking()
            .Where(bx => branchId == null || bx.BranchId == branchId)
            .Where(bx => bx.Status != DocumentStatus.Cancelled)
            .Where(i => !van || i.WarehouseId == vanWh);

        // Grouping on a constant folds every invoice into one row, so all three aggregates come
        // from a single query; with no matching invoices there is no group and the result is null,
        // which the return maps to zeros.
        var sums = await q.GroupBy(_ => 1).Select(g => new
        {
            Count = g.Count(),
            Gross = g.Sum(i => i.DeliveryStage == null
                            || i.DeliveryStage == DeliveryStage.Delivered
                ? i.GrandTotal - i.ReimbursableTotal - i.ConsignmentTotal : 0m),
            ForOthers = g.Sum(i => i.ConsignmentTotal),
        }).SingleOrDefaultAsync(ct);

        // Net merchandise already taken back, so the tile keeps "Gross less
        // Returns" rather than just copying Gross.
        var visibleReturns = _db.SalesReturns.AsNoTracking()
            .Where(live => live.Status != DocumentStatus.Cancelled)
            .Where(bx => branchId == null || bx.BranchId == branchId)
            .Where(r => !van || r.WarehouseId == vanWh)
            .Where(r => r.Status != DocumentStatus.Cancelled);
        // A return's goods total is used when positive; otherwise its grand total is counted. The
        // nullable cast makes an empty set sum to null, read as zero.
        var returns = await visibleReturns
            .SumAsync(r => (decimal?)(r.GoodsTotal > 0 ? r.GoodsTotal : r.GrandTotal),
                ct) ?? 0m;

        // Only balances above half a cent are counted, so rounding leftovers on settled invoices
        // do not show as due.
        var due = await q
            .Where(i => i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled > 0.005m)
            .SumAsync(i => (decimal?)
                (i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled)
                    , ct) ?? 0m;

        return new SalesSummaryDto(
            sums?.Count ?? 0, (sums?.Gross ?? 0m) - returns, due, returns,
            sums?.ForOthers ?? 0m);
    }
}
