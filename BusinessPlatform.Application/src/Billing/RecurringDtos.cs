/*
 * Defines two immutable data records for recurring billing: one carries a recurring bill's
 * schedule, status and billing totals, and the other holds one row read from a spreadsheet import,
 * with optional interval and notes text.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Billing;

/// <summary>
/// Every parameter after Notes has a default, so a caller can build one from the first sixteen
/// values alone. The totals, counts and cycle settings then stay at zero or null, and
/// ProrateFirstBill stays true.
/// </summary>
public sealed record RecurringDto(
    Guid Id, string Number, Guid PartyId, string PartyName, Guid ProductId, string ProductName,
    decimal Qty, decimal Rate, decimal Amount,
    RecurrenceInterval Interval, DateOnly StartDate, DateOnly NextRunDate,
    RecurringStatus Status, int GeneratedCount, DateOnly? LastRunDate, string? Notes,
    decimal TotalBilled = 0m, decimal OutstandingDue = 0m, int UnpaidCount = 0,
    DateOnly? BackBillUntil = null, int SkippedPeriods = 0, string? LastError = null,
    // Multi-unit / smart-cycle config (null/0 ⇒ month-anchored monthly, the legacy behaviour).
    int? IntervalCount = null, int? BillOnDay = null,
    bool ProrateFirstBill = true, decimal? FirstBillAmount = null, DateOnly? CycleAnchor = null);

/// <summary>A row from an imported recurring bills spreadsheet.</summary>
public sealed record ImportRecurringRow(
    string CustomerPhone,
    string CustomerName,
    string Product,
    decimal Qty,
    decimal Rate,
    DateOnly StartDate,
    string? Interval = null,
    string? Notes = null);
