/*
 * Three private queries each return up to ten of the latest non-cancelled documents of one kind:
 * sales invoices, purchases and sales returns. Each query is projected into the shared SrcDoc
 * shape, tagged with a kind string. When the shared _branch field is set, results are limited to
 * that branch; when it is null, all branches are included. Rows are ordered newest first by
 * document date, and ties are broken by creation time.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class DashboardService : IDashboardService
{
    /// <summary>
    /// The outstanding amount is GrandTotal minus PaidAmount, RewardRedeemed and ReturnSettled, so
    /// 1000 − 600 − 50 − 100 gives 250. The flags record a storefront order link, whether EMI
    /// months are set, and wholesale. The delivery stage is passed as its integer value, or null
    /// when unset.
    /// </summary>
    private Task<List<SrcDoc>> RecentSalesAsync(CancellationToken ct = default) =>
        Q<List<SrcDoc>>((db, c) => db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(i => i.Status != DocumentStatus.Cancelled)
            .OrderByDescending(i => i.Date).ThenByDescending(i => i.CreatedAtUtc)
            .Take(10)
            .Select(i => new SrcDoc(i.Id, "sales", i.Date, (Guid?)i.PartyId, i.Number, i.GrandTotal, i.Status, i.CreatedAtUtc,
                                    (decimal?)(i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled), (string?)null,
                                    i.StorefrontOrderId != null, i.EmiMonths != null, i.IsWholesale, i.ReplacesInvoiceId, (string?)null,
                                    i.DeliveryStage == null ? (int?)null : (int)i.DeliveryStage.Value))
            .ToListAsync(c), ct);

    /// <summary>
    /// Purchases have no reward deduction, so 500 − 200 − 0 gives 300 outstanding. The storefront,
    /// EMI and wholesale flags are fixed to false and the delivery stage to null.
    /// </summary>
    private Task<List<SrcDoc>> RecentPurchasesAsync(CancellationToken ct = default) =>
        Q<List<SrcDoc>>((db, c) => db.Purchases.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(p => p.Status != DocumentStatus.Cancelled)
            .OrderByDescending(p => p.Date).ThenByDescending(p => p.CreatedAtUtc)
            .Take(10)
            .Select(p => new SrcDoc(p.Id, "purchase", p.Date, (Guid?)p.PartyId, p.Number, p.GrandTotal, p.Status, p.CreatedAtUtc,
                                    (decimal?)(p.GrandTotal - p.PaidAmount - p.ReturnSettled), (string?)null,
                                    false, false, false, p.ReplacesPurchaseId, (string?)null, (int?)null))
            .ToListAsync(c), ct);

    /// <summary>
    /// Returns carry no outstanding amount and no replaced-document link, so both are passed as
    /// null.
    /// </summary>
    private Task<List<SrcDoc>> RecentSalesReturnsAsync(CancellationToken ct = default) =>
        Q<List<SrcDoc>>((db, c) => db.SalesReturns.AsNoTracking()
            .Where(live => live.Status != DocumentStatus.Cancelled)
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(r => r.Status != DocumentStatus.Cancelled)
            .OrderByDescending(r => r.Date).ThenByDescending(r => r.CreatedAtUtc)
            .Take(10)
            .Select(r => new SrcDoc(r.Id, "salesReturn", r.Date, (Guid?)r.PartyId, r.Number, r.GrandTotal, r.Status, r.CreatedAtUtc,
                                    (decimal?)null, (string?)null,
                                    false, false, false, (Guid?)null, (string?)null, (int?)null))
            .ToListAsync(c), ct);
}
