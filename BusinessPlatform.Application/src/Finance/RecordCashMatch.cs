using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Finance;

/// <summary>
/// Record the owner's physical "Count Match": the money in the drawer at the
/// end of the day, by bill denomination. <c>Notes</c> holds the denomination
/// counts, <c>Loose</c> is the coin part, and <c>Counted</c> is the total
/// counted amount; <c>ExpectedSeen</c> is the expected amount shown at the time
/// of the count.
/// </summary>
public sealed record RecordCashMatch(
    DateOnly Date,
    decimal Counted,
    decimal ExpectedSeen,
    IReadOnlyList<NoteCount>? Notes = null,
    decimal? Loose = null,
    CashMismatchReason? Reason = null,
    string? ReasonText = null,
    CashMatchResolution Resolution = CashMatchResolution.None,
    string? Note = null,
    Guid? ClientRef = null);
