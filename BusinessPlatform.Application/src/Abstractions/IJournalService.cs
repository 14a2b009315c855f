using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Abstractions;

public interface IJournalService
{
    /// <summary>
    /// The lines go in as one journal. sourceType and sourceId tag the header so ReverseAsync can
    /// find it later.
    /// </summary>
    Task<Result> PostAsync(DateOnly date, JournalSource source,
        AllocationTargetType? sourceType, Guid? sourceId,
        string? memo, IReadOnlyList<JournalLineInput> lines, CancellationToken ct);

    /// <summary>
    /// Reverses every journal tagged with this source, adding extraLines to the reversal.
    /// </summary>
    Task<Result> ReverseAsync(AllocationTargetType sourceType, Guid sourceId,
        DateOnly date, string memo, IReadOnlyList<JournalLineInput> extraLines,
        CancellationToken ct);

    /// <summary>
    /// For headers without source tags: the original memo and date locate the journal to reverse.
    /// </summary>
    Task<Result> ReverseUntaggedAsync(string originalMemo, DateOnly originalDate,
        DateOnly date, string memo, CancellationToken ct);

    /// <summary>Mirror of <see cref="ReverseUntaggedAsync"/> for headers stamped with a
    /// SourceId but no SourceType/AllocationTargetType (BookingCheckout,
    /// BookingCheckIn, BookingAdvanceRefund, BookingConvertedToSale,
    /// BookingAdvanceKeptAsFee, DeliveryChallan, DeliveryDispatch, LotRejectReturn,
    /// DepreciationRun), scoped by <paramref name="memoPrefix"/>.</summary>
    Task<Result> ReverseBySourceIdAsync(Guid sourceId, string memoPrefix,
        DateOnly date, string memo, CancellationToken ct);

    /// <summary>
    /// Looks up an existing control account. Use EnsureControlAccountAsync where it may not exist
    /// yet.
    /// </summary>
    Task<Guid> ResolveControlAccountAsync(ControlAccountType control, CancellationToken ct);
    /// <summary>
    /// Get-or-create the control account, using code, name, type and normal balance only when
    /// creating it.
    /// </summary>
    Task<Guid> EnsureControlAccountAsync(ControlAccountType control, string code, string name,
        AccountType type, NormalBalance normal, CancellationToken ct);

    /// <summary>Idempotent get-or-create for a NAMED (non-control) chart account by code,
    /// stamped with a control so it is system-protected and chart-visible.</summary>
    Task<Guid> EnsureAccountByCodeAsync(string code, string name,
        AccountType type, NormalBalance normal, ControlAccountType control, CancellationToken ct);
}
