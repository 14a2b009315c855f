using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Finance;

/// <summary>
/// A Count Match session as it appears in the drawer-reconciliation timeline.
/// </summary>
public sealed record CashMatchSummary(
    Guid Id,
    DateOnly Date,
    decimal Expected,
    decimal Counted,
    decimal Difference,
    CashMatchStatus Status,
    CashMismatchReason? ReasonCode,
    string? ReasonText,
    string By,
    DateTimeOffset CreatedAtUtc,
    Guid? AccountId = null,
    string? AccountName = null);

/// <summary>
/// A single Count Match session, carrying the raw facts needed to render a
/// variance card — denomination notes, loose coins, the note, and whether it is
/// a plain count or an adjustment. <c>Opening</c>/<c>InTotal</c>/<c>OutTotal</c>
/// are the day figures.
/// </summary>
public sealed record CashMatchDetail(
    CashMatchSummary Summary,
    CashMatchKind Kind,
    decimal Opening,
    decimal InTotal,
    decimal OutTotal,
    IReadOnlyList<NoteCount>? Notes,
    decimal? Loose,
    string? Note,
    Guid? AdjustmentPaymentId,
    string? AdjustmentNumber);
