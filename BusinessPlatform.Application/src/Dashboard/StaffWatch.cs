namespace BusinessPlatform.Application.Dashboard;

/// <summary>One staff member's quiet-abuse counters for the watched week.</summary>
public sealed record StaffWatchRow(
    Guid? UserId,
    string Name,
    decimal Discount,
    int DiscountBills,
    int Cancelled,
    decimal CancelledAmount,
    int Returns,
    decimal ReturnAmount,
    decimal? DrawerShort,
    decimal? DrawerOver);

/// <summary>
/// Staff-watch report: who discounted, voided a ticket, took a return, or
/// over/under-rang the drawer in the watched period.
/// </summary>
public sealed record StaffWatch(DateOnly From, DateOnly To, IReadOnlyList<StaffWatchRow> Rows);
