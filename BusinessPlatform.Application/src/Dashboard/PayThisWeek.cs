namespace BusinessPlatform.Application.Dashboard;

/// <summary>
/// Money out soon, in operating-rhythm buckets: overdue and due by
/// <see cref="Until"/>, with the no-due-date remainder kept separate so a
/// long quiet bill is never mistaken for due.
/// </summary>
public sealed record PayThisWeek(
    DateOnly Today,
    DateOnly Until,
    decimal OverdueTotal,
    decimal WeekTotal,
    int NoDueDateBills,
    decimal NoDueDateAmount,
    decimal? CashAndBank,
    IReadOnlyList<PayDueRow> Rows);
