using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Branches;

/// <summary>Counter catalogue CRUD + cashier shift lifecycle.</summary>
public interface ICounterService
{
    // Counter catalogue
    Task<IReadOnlyList<CounterDto>> ListAsync(CancellationToken ct);
    /// <summary>
    /// The counter's branch decides which branch its shifts belong to when a shift is opened.
    /// </summary>
    Task<Result<CounterDto>> CreateAsync(SaveCounter input, CancellationToken ct);
    Task<Result<CounterDto>> UpdateAsync(Guid id, SaveCounter input, CancellationToken ct);
    Task<Result> DeleteAsync(Guid id, CancellationToken ct);

    // Shift lifecycle. Branch scoping of close/report/list-all is the caller's
    // job: pass canManage for operators above branch scope. OpenShift passes no
    // flag because the counter's own branch is authoritative there.
    Task<Result<ShiftSummaryDto>> OpenShiftAsync(Guid counterId, OpenShift input, CancellationToken ct);
    /// <summary>
    /// With canManage false the shift must lie inside the caller's branch scope; the service does
    /// not work that scope out itself.
    /// </summary>
    Task<Result<ShiftReportDto>> CloseShiftAsync(Guid shiftId, CloseShift input, bool canManage, CancellationToken ct);
    Task<Result<ShiftReportDto>> ReportAsync(Guid shiftId, bool canManage, CancellationToken ct);
    /// <summary>
    /// A null counterId lists shifts across every counter the caller's scope allows.
    /// </summary>
    Task<PagedResult<ShiftSummaryDto>> ListShiftsAsync(Guid? counterId, bool canManage, PageRequest page, CancellationToken ct);

    /// <summary>The signed-in member's open shift, or <c>null</c> when they have none.</summary>
    Task<ShiftSummaryDto?> MyOpenShiftAsync(CancellationToken ct);
}
