using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Finance;

/// <summary>One day of a money account's ledger — the row behind the Cash
/// Management day detail AND the entire PDF document (one payload, byte-
/// identical screen and download). Self-sufficient: every In/Out movement is
/// an enriched, "why" line, never an anonymous total. Money always says what
/// it IS (кассовая книга), never who ran the machine — the human is the
/// HOLDER.</summary>
/// <param name="Opening">Balance at the start of the day (prior activity).</param>
/// <param name="In">Cash/offset inflows that day, signed positive.</param>
/// <param name="Out">Outflows that day, signed negative.</param>
/// <param name="Expected">Opening + In + Out — the day's movement on its own.</param>
/// <param name="Drift">Latest bank match's leftover (difference).</param>
/// <param name="HolderUserId">The operator BEHIND an employee cash account
/// (Kind == StaffHolder / PersonalCard only) — null for every system account
/// and for a warehouse Касса. Money says what it
/// IS; the operator identifies as a TAG, never as the account's
/// identity. Read on demand from <see cref="BusinessPlatform.Domain.Entities.Finance.StaffCashHolder"/>,
/// the register's own XOR record.</param>
/// <param name="HolderWarehouseId">The WAREHOUSE BEHIND a per-warehouse cash
/// drawer (Kind == WarehouseDrawer only) — null for every other account,
/// including a legacy <c>WarehouseId</c>-bearing cash row whose display
/// still names the warehouse via <see cref="AccountName"/>. Mirrors
/// <c>HolderUserId</c>'s posture: money says what it IS — the warehouse name is
/// its account name — and the managing worker identifies as a TAG.</param>
public sealed record AccountDayDto(
    Guid AccountId,
    string AccountName,
    FinancialAccountType AccountType,
    CashMatchKind Kind,
    string Provider,
    DateOnly Date,
    bool IsToday,
    decimal Opening,
    decimal InTotal,
    decimal OutTotal,
    decimal Expected,
    decimal Drift,
    IReadOnlyList<DayLine> In,
    IReadOnlyList<DayLine> Out,
    DayInfo Info,
    CashMatchSummary LatestMatch,
    Guid? HolderUserId = null,
    Guid? HolderWarehouseId = null,
    string? HolderName = null);

/// <summary>One transaction row of the day ledger — enriched ("why"), PLUS
/// the small extras the PDF needs that the screen does not: human issue
/// timestamp and audit actor.</summary>
public sealed record DayTransactionDto(
    DateTimeOffset? At,
    DateOnly Date,
    string Number,
    string Kind,
    string Party,
    string Detail,
    decimal Amount,
    bool IsIn,
    string By,
    string DocumentType,
    Guid? DocumentId);

/// <summary>Denomination count line (one per bill × count; coins blank).</summary>
public sealed record NoteCount(int Note, int Count);
