namespace BusinessPlatform.Application.Reports;

// The day-end close summary (legacy day-end expand
// parts): category-wise sales, account-wise summary, the seller's report,
// the day-to-day cash-count match — read models.

/// One category-wise fuel sales line.
public sealed record DayEndCategoryAmount(string Name, int Count, decimal Amount);

/// One account-wise summary row.
public sealed record DayEndAccountRow(Guid AccountId, string Name, decimal In, decimal Out);

/// One seller-report row — legacy seller report expand: the cashier's own
/// bills / sales / collection and due movement for the day, legacy group-by-
/// handler (distinct User rows with one username grouped). `Key` is the
/// handler key (`b:<id>` bill-bearing / `n:<username>` notification-only)
/// needed to drill the bills.
public sealed record DayEndSellerRow(string Key, string Name, int Bills, decimal Sales, decimal Discount,
    decimal Collected, decimal DueGiven, decimal Returns, int Cancelled, decimal DueCollected);

/// The day-to-day cash-count match (the legacy
/// day-end cash-match report). `Matched`/`Mismatched`/`NotCounted` are the
/// whole day's totals; `Rows` is one line per active account.
public sealed record DayEndCashMatch(int Matched, int Mismatched, int NotCounted, IReadOnlyList<DayEndCountRow> Rows);

/// One account's cash-count state for the day: the latest settlement count on
/// the effective date, or (fallback) the account's latest cash-asset-opening
/// balance — `Kind` is "settlement" / "opening" / null (no cash count today).
/// `Expected` is the system cash for the effective date, `Counted` null when
/// the account was not counted, `Reason`/`ReasonText` the estimated
/// category and explanation.
public sealed record DayEndCountRow(Guid AccountId, string Account, string? Kind, DateOnly? Date, decimal? Expected,
    decimal? Counted, decimal? Difference, string? Reason, string? ReasonText, string? CountedBy, bool Adjusted);
