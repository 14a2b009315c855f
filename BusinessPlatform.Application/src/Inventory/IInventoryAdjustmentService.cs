using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Inventory;

/// <summary>
/// Stock adjustments and revaluation.
/// </summary>
public interface IInventoryAdjustmentService
{
    /// <param name="reason">Null for every row (unchanged); set to filter to one reason.</param>
    Task<PagedResult<AdjustmentListItem>> ListAsync(PageRequest page, CancellationToken ct,
        AdjustmentReason? reason = null);

    /// <summary>Total VALUE of non-voided <c>Wastage</c> adjustments on a delivery-date range
    /// (inclusive) — for the P&amp;L: an adjustment is value already gone at its date, never
    /// attributed back to the stock that existed days earlier.</summary>
    Task<decimal> WastageTotalAsync(DateOnly from, DateOnly to, CancellationToken ct);
    /// <summary>
    /// Reversal posts an opposite adjustment instead of deleting the original.
    /// </summary>
    Task<Result<AdjustmentDto>> ReverseAsync(Guid id, CancellationToken ct);
    /// <summary>
    /// Turns an adjustment into opening stock, keeping it out of the loss figures.
    /// </summary>
    Task<Result<AdjustmentDto>> ReclassifyAsOpeningAsync(Guid id, CancellationToken ct);

    /// <summary>One line of an adjustment. The stock is changed BEFORE the line is saved because
    /// the balance reads from the movements — saving the line first would read the balance
    /// without the change and the line would record a quantity that never happened.</summary>
    Task<Result<AdjustmentDto>> CreateAsync(CreateAdjustment input, CancellationToken ct);
    /// <summary>
    /// Single-row revaluation; see RevalueBulkAsync for the ordering across rows.
    /// </summary>
    Task<Result> RevalueAsync(RevalueStock input, CancellationToken ct);

    /// <summary>Revalue several UOM rows of one item at once. R3: exactly one row of one item
    /// may carry its value. Stock is set first and the value carried over SECOND, in one
    /// transaction — the value row shares the new unit cost at SAVE time, so it has to be
    /// computed after the stock is where the operator said it is, not before.</summary>
    Task<Result<RevalueResultDto>> RevalueBulkAsync(RevalueStockBulk input, CancellationToken ct);

    /// <summary>What <see cref="RevalueBulkAsync"/> would report, computed the same way, without
    /// saving. Two rules have a DIFFERENT answer before the stock is corrected (R3, and the
    /// floor on negative stock being the old on-hand), so neither surfaces while the operator
    /// is still entering rows — they would show Save live on input that cannot be checked yet.
    /// The save-time read and its rollback are unchanged.</summary>
    Task<Result<RevaluePreviewDto>> PreviewRevalueBulkAsync(RevalueStockBulk input, CancellationToken ct);
}
