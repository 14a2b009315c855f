/*
 * Lists work entries in a date range, optionally for one employee, and creates, updates or deletes
 * single entries by id, with writes answering through Result.
 */
using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Hr;

public interface IWorkEntryService
{
    Task<IReadOnlyList<WorkEntryDto>> ListAsync(DateOnly from, DateOnly to, Guid? employeeId, CancellationToken ct);
    Task<Result<WorkEntryDto>> CreateAsync(CreateWorkEntry input, CancellationToken ct);
    Task<Result<WorkEntryDto>> UpdateAsync(Guid id, UpdateWorkEntry input, CancellationToken ct);
    Task<Result> DeleteAsync(Guid id, CancellationToken ct);
}
