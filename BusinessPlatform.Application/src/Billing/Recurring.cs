using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Billing;

/// <summary>
/// One <b>recurring bill</b> — a charge that comes back on its own, on a schedule:
/// a retainer, a service fee, a licence, rent.
/// </summary>
public sealed record CreateRecurring(
    Guid? PartyId,
    Guid ProductId,
    decimal Qty,
    decimal Rate,
    RecurrenceInterval Interval,
    DateOnly StartDate,
    string? Notes,
    int? IntervalCount = null,
    int? BillOnDay = null,
    bool ProrateFirstBill = true);

/// <summary>
/// Unlike CreateRecurring, this carries no party or start date; NextRunDate sets when the schedule
/// next bills, and IntervalCount and BillOnDay stay optional.
/// </summary>
public sealed record UpdateRecurring(
    Guid ProductId,
    decimal Qty,
    decimal Rate,
    RecurrenceInterval Interval,
    DateOnly NextRunDate,
    string? Notes,
    bool CycleIncluded = false,
    int? IntervalCount = null,
    int? BillOnDay = null,
    bool ProrateFirstBill = true);
