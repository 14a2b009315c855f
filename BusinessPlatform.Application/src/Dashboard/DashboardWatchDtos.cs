namespace BusinessPlatform.Application.Dashboard;

/// A single document on a management watch-list (discount / cancel /
/// return): which document, dated, with whom, for how much.
public sealed record StaffWatchDoc(
    Guid Id, string Number, DateOnly Date, string Party, decimal Amount, decimal? Total);

/// Drill-down for one staff person across the management watch window:
/// the documents that need follow-up.
public sealed record StaffWatchDetail(
    Guid UserId, string Name, DateOnly From, DateOnly To,
    IReadOnlyList<StaffWatchDoc> Discounted,
    IReadOnlyList<StaffWatchDoc> Cancelled,
    IReadOnlyList<StaffWatchDoc> Returned);

/// Cash collected, grouped per payer.
public sealed record ReceivedRow(
    Guid PartyId, string Name, decimal Amount, int Receipts, DateOnly LastDate);

/// <summary>
/// Totals for cash received over the From–To window. Total and Receipts presumably sum the rows'
/// Amount and Receipts, and Count their number of payers, but the record itself does not enforce
/// this, so the builder must keep them consistent.
/// </summary>
public sealed record ReceivedThisWeek(
    DateOnly From, DateOnly To, decimal Total, int Receipts, int Count,
    IReadOnlyList<ReceivedRow> Rows);

/// Bills still owed to a supplier: what is overdue and
/// what falls due this week.
public sealed record PayDueRow(
    Guid PartyId, string Name, decimal Overdue, decimal DueThisWeek,
    DateOnly? EarliestDue, int Bills);
