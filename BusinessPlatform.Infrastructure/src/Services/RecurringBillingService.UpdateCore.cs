using BusinessPlatform.Application.Billing;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Billing;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class RecurringBillingService : IRecurringBillingService
{
    /// <summary>
    /// Result of billing one period: nothing due, a new bill made, or a bill already present.
    /// </summary>
    private enum PeriodOutcome { NothingDue, Billed, AlreadyBilled }

    private async Task<Result<RecurringDto>> UpdateCoreAsync(Guid id, UpdateRecurring input, CancellationToken ct)
    {
        var gate = await EnsureFeatureAsync(ct);
        if (gate.IsFailure) return gate.Error;

        // Checked here, as the document forms check it: a negative rate would
        // otherwise write a negative bill.
        if (input.Qty <= 0) return Error.Validation("Quantity must be greater than zero.");
        if (input.Rate < 0) return Error.Validation("Rate cannot be negative.");

        // An out-of-range value is no interval at all; this is the check for a
        // caller that builds the DTO itself.
        if (!Enum.IsDefined(input.Interval))
            return Error.Validation("Unknown billing interval.");

        // The lock is taken before the plan is read, so two edits cannot check and save over each
        // other.
        await UnitOfWork.LockDocumentAsync(_db, "recurring", id, ct);

        var plan = await _db.RecurringInvoices.FirstOrDefaultAsync(r => r.Id == id, ct);
        if (plan is null) return Error.NotFound("Plan not found.");
        // Plans with Cancelled status are refused before any field is touched.
        if (plan.Status == RecurringStatus.Cancelled)
            return Error.Conflict("A cancelled plan can't be edited.");

        if (!await _db.Products.AnyAsync(p => p.Id == input.ProductId, ct))
            return Error.Validation("Billed item not found.");

        // The next bill cannot be dated on or before one already made.
        if (plan.LastRunDate is { } boughtUpTo && input.NextRunDate <= boughtUpTo)
            return Error.Validation($"The next bill date must be after the last bill ({boughtUpTo:dd-MM-yyyy}).");

        // A moved date must not land in a period that already holds a bill for this
        // plan, or that period would be billed twice.
        if (input.NextRunDate != plan.NextRunDate || input.Interval != plan.Interval)
        {
            // The period the new date falls in, under the interval the user may have
            // chosen alongside it.
            var (from, to) = input.Interval == RecurrenceInterval.Weekly
                ? (input.NextRunDate.AddDays(-6), input.NextRunDate.AddDays(6))
                : (new DateOnly(input.NextRunDate.Year, input.NextRunDate.Month, 1),
                    new DateOnly(input.NextRunDate.Year, input.NextRunDate.Month, DateTime.DaysInMonth(input.NextRunDate.Year, input.NextRunDate.Month)));

            // Bills with Cancelled status do not count, so their period can be billed again. The
            // earliest bill in the period is named in the message.
            var taken = await _db.SalesInvoices.AsNoTracking()
                .Where(i => i.RecurringInvoiceId == plan.Id &&
                            i.Status != DocumentStatus.Cancelled &&
                            i.Date >= from && i.Date <= to)
                .OrderBy(i => i.Date)
                .Select(i => (DateOnly?)i.Date)
                .FirstOrDefaultAsync(ct);
            if (taken is { } takenDate)
                return Error.Validation($"This plan already has a bill for that period ({takenDate:dd-MM-yyyy}). Pick a date in a later period.");
        }

        // The cycle fields are taken from the input only when the form sent them.
        var intervalCount = input.CycleIncluded ? input.IntervalCount : plan.IntervalCount;
        var billOnDay = input.CycleIncluded ? input.BillOnDay : plan.BillOnDay;
        var prorateFirstBill = input.CycleIncluded ? input.ProrateFirstBill : plan.ProrateFirstBill;
        // Runs even when the cycle fields come from the stored plan, so changing only the interval
        // still re-checks them.
        var cycle = CheckCycle(input.Interval, intervalCount, billOnDay);
        if (cycle.IsFailure) return cycle.Error;
        (intervalCount, billOnDay) = cycle.Value;

        var nextRunDate = input.NextRunDate;
        // Runs when the date, interval or cycle changed. A plan never billed is planned afresh; a
        // billed plan keeps its history and only moves its start.
        if (input.NextRunDate != plan.NextRunDate || input.Interval != plan.Interval
            || intervalCount != plan.IntervalCount || billOnDay != plan.BillOnDay)
        {
            // Both a zero count and no last bill date are required, so a plan that has billed once
            // is never re-planned from scratch.
            if (plan.GeneratedCount == 0 && plan.LastRunDate is null)
            {
                // Never billed: the first bill is planned afresh from the new date.
                (plan.StartDate, nextRunDate, plan.CycleAnchor) =
                    PlanCycle(input.NextRunDate, billOnDay, prorateFirstBill);
            }
            else
            {
                // A billed plan with a fixed bill day must get a date on that day. For example,
                // with bill day 15, a next date of the 20th is refused and nothing is saved.
                if (billOnDay is int dayInCycle && input.NextRunDate.Day != dayInCycle)
                    return Error.Validation($"The next bill date must fall on the bill day (day {dayInCycle} of the month).");
                plan.StartDate = input.NextRunDate;
                // Clearing the anchor lets the billed plan's cycle run from the new start date.
                plan.CycleAnchor = null;
            }

            // A catch-up window no longer fits a moved cycle.
            plan.BackBillUntil = null;
            plan.BackBillFrom = null;
        }

        plan.IntervalCount = intervalCount;
        plan.BillOnDay = billOnDay;
        plan.ProrateFirstBill = prorateFirstBill;
        plan.ProductId = input.ProductId;
        plan.Qty = input.Qty;
        plan.Rate = input.Rate;
        plan.Interval = input.Interval;
        plan.NextRunDate = nextRunDate;
        // Notes that are blank or only whitespace are stored as null. Other notes are trimmed.
        plan.Notes = string.IsNullOrWhiteSpace(input.Notes) ? null : input.Notes.Trim();

        // Plan changes and the cleared catch-up window are written in one save.
        await _db.SaveChangesAsync(ct);
        // Reads the plan back so the result shows the values as stored.
        return await GetDtoAsync(id, ct);
    }
}
