using BusinessPlatform.Domain.Jobs;

namespace BusinessPlatform.Application.Jobs;

/// <summary>
/// A job with its six running tallies, its disbursement, bill and advance rows,
/// and the allowed-action flags, so the UI never re-derives them.
/// </summary>
public sealed record JobDto(
    Guid Id,
    string Number,
    Guid PartyId,
    string PartyName,
    Guid? BranchId,
    DateOnly OpenedOn,
    string? Title,
    JobStatus Status,
    string? LcNo,
    string? BlNo,
    string? BillOfEntryNo,
    string? ContainerNos,
    string? Port,
    string? GoodsDescription,
    decimal? AssessableValue,
    string? Notes,
    DateOnly? ClosedOn,
    string? CancelNote,
    DateTimeOffset CreatedAtUtc,
    decimal AdvanceReceived,
    decimal Spent,
    decimal SpentNotBilled,
    decimal Billed,
    decimal ServiceIncome,
    decimal ClientBalance,
    IReadOnlyList<JobDisbursementDto> Disbursements,
    IReadOnlyList<JobBillRowDto> Bills,
    IReadOnlyList<JobAdvanceDto> Advances,
    bool CanDisburse,
    bool CanBill,
    bool CanClose,
    bool CanReopen,
    bool CanCancel);
