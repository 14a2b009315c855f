/*
 * Declares the contract for matching an account's cash day by day: read a day and its
 * transactions, record a match, then list or open past matches, plus an overview across accounts.
 * Each method takes a MatchAccess, and all but OverviewAsync wrap their answer in Result.
 */
using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Finance;

public enum CashMatchResolution
{
    /// <summary>
    /// Zero, so a resolution left at its default value reads as None.
    /// </summary>
    None = 0,
    Book = 1,
    LeaveOpen = 2,
}

public enum CashMatchStatus
{
    Matched = 0,
    Booked = 1,
    Open = 2,
    ClearedLater = 3,
    BookingCancelled = 4,
}

public interface ICashMatchService
{
    Task<Result<AccountDayDto>> DayAsync(Guid accountId, DateOnly? date, MatchAccess access, CancellationToken ct);

    Task<Result<PagedResult<DayTransactionDto>>> DayTransactionsAsync(
        Guid accountId, DateOnly? date, string kind, int page, int pageSize, MatchAccess access, CancellationToken ct);

    Task<Result<CashMatchDetail>> RecordAsync(Guid accountId, RecordCashMatch input, MatchAccess access, CancellationToken ct);

    Task<Result<PagedResult<CashMatchSummary>>> MatchesAsync(
        Guid accountId, DateOnly? from, DateOnly? to, int page, int pageSize, MatchAccess access, CancellationToken ct);

    Task<Result<CashMatchDetail>> MatchAsync(Guid accountId, Guid matchId, MatchAccess access, CancellationToken ct);

    Task<MatchOverview> OverviewAsync(MatchAccess access, CancellationToken ct);
}
