/*
 * Manages recurring expense templates: saving and deleting them, recording one occurrence as a
 * cash book entry, skipping an occurrence, and posting the due ones in bulk.
 */
using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Finance;

public interface IRecurringExpenseService
{
    Task<IReadOnlyList<RecurringExpenseDto>> ListAsync(CancellationToken ct);
    Task<Result<RecurringExpenseDto>> CreateAsync(SaveRecurringExpense input, CancellationToken ct);
    Task<Result<RecurringExpenseDto>> UpdateAsync(Guid id, SaveRecurringExpense input, CancellationToken ct);
    Task<Result> DeleteAsync(Guid id, CancellationToken ct);
    Task<Result<CashbookEntryDto>> RecordAsync(Guid id, RecordRecurringExpense input, CancellationToken ct);
    Task<Result<RecurringExpenseDto>> SkipAsync(Guid id, CancellationToken ct);
    /// <summary>
    /// Takes no id and returns a plain count rather than a Result.
    /// </summary>
    Task<int> PostDueAsync(CancellationToken ct);
}
