using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Documents;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Sales invoices.
/// </summary>
public sealed class SalesService : ISalesService
{
    /// <summary>
    /// Records how a delivery ended. Only a sale that is still out for delivery (and not deleted) can be changed.
    /// </summary>
    public async Task<Result> SetDeliveryStageAsync(Guid id, DeliveryStage stage, CancellationToken ct = default)
    {
        // Failed is accepted here too, even though the message names only the two usual end
        // stages.
        if (stage is not (DeliveryStage.Delivered or DeliveryStage.Returned or DeliveryStage.Failed))
            return Result.Failure(Error.Validation("Use 'Delivered' or 'Returned' to finish a delivery."));

        // The branch lookup returns null for an unknown id, so the guard runs before existence is
        // known; not-found is reported after the update instead.
        var guardError = await _branch.GuardDocumentAsync(
            await _db.SalesInvoices.AsNoTracking().Where(i => i.Id == id).Select(i => (Guid?)i.BranchId).FirstOrDefaultAsync(ct),
            ct);
        if (guardError is not null) return Result.Failure(guardError.Value);

        // Checking the state and writing the new stage in one conditional UPDATE means two
        // concurrent calls cannot both finish the same delivery. The stage comparison depends on
        // the order of the enum's values.
        var updated = await _db.SalesInvoices
            .Where(i => i.Id == id && i.Status != SalesInvoiceStatus.Deleted && i.DeliveryStage != null && i.DeliveryStage < DeliveryStage.Returned)
            .ExecuteUpdateAsync(c => c.SetProperty(i => i.DeliveryStage, stage), ct);

        // Ids are unique, so zero rows means the sale was missing, deleted, never out for
        // delivery, or already finished.
        if (updated == 1)
            return Result.Success();

        // A deleted invoice still exists, so it gets the conflict message rather than not-found.
        var exists = await _db.SalesInvoices.AsNoTracking().AnyAsync(i => i.Id == id, ct);
        return exists
            ? Result.Failure(Error.Conflict("This sale isn't out for delivery any more.", null))
            : Result.Failure(Error.NotFound("Invoice not found."));
    }

    /// <summary>
    /// Null means no branch restriction: either the user can see all branches or no branch is
    /// assigned.
    /// </summary>
    private async Task<BranchAccess?> BranchFilterAsync(CancellationToken ct) =>
        await _branch.CurrentAccessAsync(ct) is { IsAll: false, AssignedBranchIds: { Count: > 0 } } branches ? branches : null;

    /// <summary>
    /// Totals over the same filter as the list (branch + date range on the sales date only — party/status/search ignored).
    /// </summary>
    public async Task<SalesSummaryDto> GetSummaryAsync(
        Guid? branchId, DateOnly? dateFrom, DateOnly? dateUntil, Guid? financialYearId = null, CancellationToken ct = default)
    {
        var q = ApplyLinesProjection(
            ApplyBranchScope(_db.SalesInvoices.AsNoTracking().WhereSalesDate(dateFrom, dateUntil), await BranchFilterAsync(ct)), financialYearId);
        // The pay-list dues figure is computed only for the current financial year and is null
        // otherwise.
        var inFy = financialYearId is not null && await IsCurrentFinancialYearAsync(financialYearId.Value, ct);
        var statusCounts = await StatusProjection(q).GroupBy(x => x.Status).Select(g => new { Status = g.Key, Count = g.Count() }).ToDictionaryAsync(x => x.Status, x => x.Count, ct);
        // A status with no invoices counts as 0.
        var (ifo, pdf) = (statusCounts.GetValueOrDefault(SalesInvoiceStatus.Finalized), statusCounts.GetValueOrDefault(SalesInvoiceStatus.PaymentPending));
        var (paid, salesAmount, charged, profit, payList) = inFy
            ? (await q.SumAsync(x => (decimal?)x.Paid, ct) ?? 0, await q.SumAsync(x => (decimal?)x.Invoice, ct) ?? 0,
               await q.SumAsync(x => (decimal?)x.SchemeService, ct) ?? 0, await IfoCountableProfitAsync(q, ct),
               await FyPayListSalesDuesOverLinesAsync(dateFrom, dateUntil, q, ct))
            : (await q.SumAsync(x => (decimal?)x.Paid, ct) ?? 0, await q.SumAsync(x => (decimal?)x.Invoice, ct) ?? 0,
               await q.SumAsync(x => (decimal?)x.SchemeService, ct) ?? 0, await IfoCountableProfitAsync(q, ct),
               (decimal?)null);
        // Outstanding is sales minus paid, and the gross total is sales plus charges. For example,
        // 1000 sales with 600 paid and 50 charged gives 400 outstanding and a 1050 total.
        return new SalesSummaryDto(ifo, pdf, salesAmount, charged, profit, paid, salesAmount - paid, salesAmount + charged, CancelledCount: statusCounts.GetValueOrDefault(SalesInvoiceStatus.Cancelled), PayListSalesDues: payList);
    }
}
