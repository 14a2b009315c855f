using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Finance;

/// <summary>Income and expenses — the cash book. Two kinds only per the product decision:
/// a SALE is a <see cref="CashbookKind.Income"/>, every expense is an
/// <see cref="CashbookKind.Expense"/>, so the summary is two sums and one subtraction.
/// A transaction is never deleted; it is cancelled with a reason.</summary>
public interface IExpenseService
{
    /// <summary>
    /// A null kind lists categories of both Income and Expense.
    /// </summary>
    Task<IReadOnlyList<CashbookCategoryDto>> ListCategoriesAsync(CashbookKind? kind, CancellationToken ct);

    /// <summary>
    /// The kind is fixed at creation; the update below takes only name and active flag, so a
    /// category never moves between Income and Expense.
    /// </summary>
    Task<Result<CashbookCategoryDto>> CreateCategoryAsync(string name, CashbookKind kind, CancellationToken ct);

    /// <summary>
    /// Clearing isActive hides a category from new entries without touching entries already booked
    /// against it.
    /// </summary>
    Task<Result<CashbookCategoryDto>> UpdateCategoryAsync(Guid id, string name, bool isActive, CancellationToken ct);

    Task<Result> DeleteCategoryAsync(Guid id, CancellationToken ct);

    /// <summary>
    /// A null kind pages through both kinds together.
    /// </summary>
    Task<PagedResult<CashbookEntryDto>> ListAsync(PageRequest page, CashbookKind? kind, CancellationToken ct);

    /// <summary>
    /// With both kinds the summary is income minus expense, e.g. 500 in and 320 out give 180.
    /// </summary>
    Task<CashbookSummaryDto> SummaryAsync(CashbookKind? kind, CancellationToken ct);

    Task<Result<CashbookEntryDto>> CreateAsync(CreateCashbookEntry input, CancellationToken ct);

    Task<Result<CashbookEntryDto>> GetAsync(Guid id, CancellationToken ct);

    /// <summary>
    /// Cancelling keeps the row and records the reason; entries are never deleted.
    /// </summary>
    Task<Result<CashbookEntryDto>> CancelAsync(Guid id, string reason, CancellationToken ct);

    /// <summary>
    /// Correction goes through its own input instead of editing the entry in place, keeping the
    /// cash book's no-delete rule.
    /// </summary>
    Task<Result<CashbookEntryDto>> CorrectAsync(Guid id, CorrectCashbookEntry input, CancellationToken ct);
}
