/*
 * Creates one credit sales invoice for a recurring plan's due date, billing the plan's product in
 * that product's base unit. A part period is billed as quantity 1 at a pro-rated amount; otherwise
 * the plan's quantity and rate are used. If the books lock covers the due date, the bill moves to
 * the first later open day, up to today, that holds no live bill of the plan. Creation goes
 * through the sales service, and its error or the new invoice id is returned.
 */
using BusinessPlatform.Application.Billing;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Billing;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class RecurringBillingService : IRecurringBillingService
{
    public async Task<Result<Guid>> BillAsync(RecurringInvoice plan, DateOnly date, DateOnly today, CancellationToken ct)
    {
        // The product's own base unit.
        var billedUnitId = await _db.Products.AsNoTracking().Where(p => p.Id == plan.ProductId)
            .Select(p => p.BaseUnitId).FirstOrDefaultAsync(ct);
        // FirstOrDefaultAsync yields an empty Guid when no product row matches the plan's
        // ProductId.
        if (billedUnitId == Guid.Empty)
            return Result.Failure<Guid>(Error.Validation("Billed item not found."));
        // A part period is billed as qty 1 × the pro-rated share.
        var isPart = IsPartPeriod(plan, date);
        // For a part period the pro-rated total goes in the rate position with quantity 1, so the
        // line total equals that amount.
        var line = isPart
            ? new SalesLineInput(plan.ProductId, null, billedUnitId, null, 1m,
                PartPeriodAmount(plan.Qty, plan.Rate, date, plan.CycleAnchor!.Value,
                    plan.Interval, plan.IntervalCount), 0m, null, null, null, 0m, null,
                null, null, false, null)
            : new SalesLineInput(plan.ProductId, null, billedUnitId, null, plan.Qty, plan.Rate, 0m,
                null, null, null, 0m, null, null, null, false, null);
        // The part-period note ends on the day before CycleAnchor.
        var note = isPart ? $"Recurring {plan.Number}: part period "
                          + $"{date:dd-MM-yyyy} to {plan.CycleAnchor!.Value.AddDays(-1):dd-MM-yyyy}"
                 : $"Recurring {plan.Number} ({plan.Interval})";
        var billDate = date;

        // Lock gracefully: a due bill dated inside the closed books moves onto
        // the next open day that holds no bill of this plan, and says so.
        var lockedUpTo = await BooksLock.LockedUpToAsync(_db, plan.BusinessId, ct);
        if (lockedUpTo is { } lockDate && date <= lockDate)
        {
            var existing = await _db.SalesInvoices.AsNoTracking()
                .Where(x => x.RecurringInvoiceId == plan.Id && x.Status != DocumentStatus.Cancelled
                            && x.Date > lockDate)
                .Select(x => x.Date).ToListAsync(ct);
            // Example: lock day D with live bills on D+1 and D+2 moves the bill to D+3, provided
            // that is not after today.
            var taken = existing.ToHashSet();
            var bill = lockDate.AddDays(1);
            while (taken.Contains(bill) && bill <= today) bill = bill.AddDays(1);
            // The search is capped at today, so a lock on or after today, or every open day up to
            // today already taken, ends in a conflict.
            if (bill > today)
                return Result.Failure<Guid>(Error.Conflict(
                    $"The books are closed up to {lockDate:dd-MM-yyyy}, so the bill for "
                    + $"{date:dd-MM-yyyy} could not be dated on an open day. Reopen the period "
                    + "or cancel the plan's later bills."));
            note += $" · {date:MMM yyyy} মাসের বিল, বই বন্ধ ছিল ({PeriodMarker(date)})";
            billDate = bill;
        }

        var dto = new CreateSalesInvoice(plan.PartyId, null, billDate, SaleType.Credit,
            new[] { line }, null, 0m, 0m, note, null, null, null, null, null, 0m, 0m, null, 0m,
            false, null, default(PaymentMethod), plan.Id, null, null, null, null, null, null, null,
            false, 0m, false, false, false, null, null, null, null, null, null);
        var created = await _sales.CreateAsync(dto, ct);
        // The sales error is passed through unchanged; on success only the new invoice's id is
        // returned.
        return created.IsFailure ? Result.Failure<Guid>(created.Error) : Result.Success(created.Value.Id);
    }
}
