/*
 * Finishes a sale's delivery by setting its delivery stage to Delivered or Returned, after a
 * branch guard check. The write is one conditional set-based update, so a cancelled, already
 * finished or never-dispatched invoice stays unchanged, and a later query separates a conflict
 * from a missing invoice.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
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
public sealed partial class SalesService : ISalesService
{
    /// <summary>
    /// Records how a delivery ended. Only a sale that is still out for delivery (and not deleted) can be changed.
    /// </summary>
    public async Task<Result> SetDeliveryStageAsync(Guid id, DeliveryStage stage, CancellationToken ct = default)
    {
        // Any other stage is rejected before the database is touched.
        if (stage is not (DeliveryStage.Delivered or DeliveryStage.Returned))
            return Result.Failure(Error.Validation("Use 'Delivered' or 'Returned' to finish a delivery."));

        // The branch id is read untracked just to run the guard before any write.
        var guardError = await _branch.GuardDocumentAsync(
            await _db.SalesInvoices.AsNoTracking().Where(i => i.Id == id).Select(i => i.BranchId).FirstOrDefaultAsync(ct),
            ct);
        if (guardError is not null) return Result.Failure(guardError.Value);

        // Filtering and writing in one statement means two concurrent calls cannot both finish the
        // same delivery; stages ordered below Delivered count as still out.
        var updated = await _db.SalesInvoices
            .Where(i => i.Id == id && i.Status != DocumentStatus.Cancelled && i.DeliveryStage != null && i.DeliveryStage < DeliveryStage.Delivered)
            .ExecuteUpdateAsync(c => c.SetProperty(i => i.DeliveryStage, stage), ct);

        if (updated == 1)
            return Result.Success();

        // Zero updated rows means the invoice is missing or no longer qualifies, and this check
        // picks which error to return.
        var exists = await _db.SalesInvoices.AsNoTracking().AnyAsync(i => i.Id == id, ct);
        return exists
            ? Result.Failure(Error.Conflict("This sale isn't out for delivery any more.", null))
            : Result.Failure(Error.NotFound("Invoice not found."));
    }
}
