/*
 * A template that repeats one product line for one party: Qty times Rate, on a schedule set by
 * Interval, IntervalCount, BillOnDay and CycleAnchor. NextRunDate holds the next run date.
 * LastRunDate, LastInvoiceId, GeneratedCount and LastError record the latest run.
 */
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
namespace BusinessPlatform.Domain.Billing;
public class RecurringInvoice : TenantEntity
{
    public string Number { get; set; } = default!;
    public Guid PartyId { get; set; }
    public Guid ProductId { get; set; }
    /// <summary>
    /// Defaults to 1, so leaving it unset means a single unit at Rate.
    /// </summary>
    public decimal Qty { get; set; } = 1m;
    public decimal Rate { get; set; }
    public RecurrenceInterval Interval { get; set; } = RecurrenceInterval.Monthly;
    public int? IntervalCount { get; set; }         // EveryNMonths: N
    public int? BillOnDay { get; set; }             // Monthly+: preferred 1–31
    public DateOnly? CycleAnchor { get; set; }      // first period's cycle date
    /// <summary>
    /// Defaults to true, so proration of the first bill is on unless switched off.
    /// </summary>
    public bool ProrateFirstBill { get; set; } = true;
    public DateOnly StartDate { get; set; }         // service start (not "today"!)
    public DateOnly NextRunDate { get; set; }
    public RecurringStatus Status { get; set; } = RecurringStatus.Active;
    public string? Notes { get; set; }
    public DateOnly? LastRunDate { get; set; }
    public Guid? LastInvoiceId { get; set; }
    public int GeneratedCount { get; set; }
    public DateOnly? LastReminderOn { get; set; }
    public DateOnly? BackBillUntil { get; set; }    // bill from start up to here
    public DateOnly? BackBillFrom { get; set; }     // optional: bill FROM here, 1:1
    public string? LastError { get; set; }
}
