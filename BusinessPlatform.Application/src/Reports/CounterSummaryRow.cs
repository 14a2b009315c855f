namespace BusinessPlatform.Application.Reports;

/// <summary>
/// One till's (counter) roll-up over the range: how many shifts it ran, how many are still open,
/// how many bills it rang, total sales, and its cash shortage, overage and net difference.
/// </summary>
public sealed record CounterSummaryRow(
    Guid CounterId,
    string Counter,
    string Branch,
    int Shifts,
    int OpenShifts,
    int Bills,
    decimal Sales,
    decimal ShortTotal,
    decimal OverTotal,
    decimal NetDifference);
