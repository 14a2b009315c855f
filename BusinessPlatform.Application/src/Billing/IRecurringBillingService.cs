/*
 * Recurring billing plans: listing and due counts, member due reminders, plan create, edit, status
 * change and delete, billing runs, and row import. Write operations and runs report through
 * Result, while the list and count reads return plain values.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Import;

namespace BusinessPlatform.Application.Billing;

public interface IRecurringBillingService
{
    Task<IReadOnlyList<RecurringDto>> ListAsync(CancellationToken ct);
    Task<int> DueCountAsync(CancellationToken ct);
    /// <summary>Due/expired/unset MEMBERS — customers referenced by recurring
    /// plans — with their subscription status. Paged.</summary>
    Task<PagedResult<MemberDueRow>> MembersDueAsync(int days, PageRequest page, CancellationToken ct);
    /// <summary>Match count of the page read — same filter, no page
    /// materialisation.</summary>
    Task<int> MembersDueCountAsync(int days, CancellationToken ct);
    Task<Result<MemberReminderResult>> SendMemberReminderAsync(Guid planId, CancellationToken ct);
    Task<Result<RecurringDto>> CreateAsync(CreateRecurring input, CancellationToken ct);
    Task<Result<RecurringDto>> UpdateStatusAsync(Guid id, BusinessPlatform.Domain.Enums.RecurringStatus status, CancellationToken ct);
    Task<Result<RecurringDto>> UpdateAsync(Guid id, UpdateRecurring input, CancellationToken ct);
    Task<Result> DeleteAsync(Guid id, CancellationToken ct);
    /// <summary>
    /// Acts on a single plan by id and returns the same RecurringRunResult shape as the scheduled
    /// and due runs.
    /// </summary>
    Task<Result<RecurringRunResult>> BackBillAsync(Guid id, CancellationToken ct);
    /// <summary>
    /// Takes an explicit owner user id, unlike RunDueAsync, which takes none; both return
    /// RecurringRunResult.
    /// </summary>
    Task<Result<RecurringRunResult>> RunScheduledAsync(Guid ownerUserId, CancellationToken ct);
    /// <summary>
    /// Takes the same rows and returns the same ImportResult shape as ImportAsync.
    /// </summary>
    Task<Result<ImportResult>> PreviewImportAsync(IReadOnlyList<ImportRecurringRow> rows, CancellationToken ct);
    Task<Result<ImportResult>> ImportAsync(IReadOnlyList<ImportRecurringRow> rows, CancellationToken ct);
    Task<Result<RecurringRunResult>> RunDueAsync(CancellationToken ct);
}
