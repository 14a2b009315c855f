namespace BusinessPlatform.Application.Reports;

/// <summary>
/// One row of the shift report (per-shift over/short).
/// </summary>
public sealed record ShiftReportRow(
    Guid ShiftId,
    string Number,
    string Counter,
    string Cashier,
    DateTimeOffset OpenedAtUtc,
    DateTimeOffset? ClosedAtUtc,
    bool IsOpen,
    int Bills,
    decimal Sales,
    decimal OpeningFloat,
    decimal ClosingBook,
    decimal CountedCash,
    decimal Difference);
