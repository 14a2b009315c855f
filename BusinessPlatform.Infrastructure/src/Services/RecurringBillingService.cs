using AppBilling = BusinessPlatform.Application.Billing;
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Domain.Billing;
using BusinessPlatform.Domain.Common;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The plans and the runner. A plan is a parent that remembers the bill the
/// customer actually signed for, and when the next one is due; the runner
/// turns every plan that has come due into a proper sales invoice and moves
/// its date on.
///
/// A plan will happily stay switched off while its date goes by, so the date
/// is only ever advanced from the date it was <em>due</em> - never from today.
/// See <see cref="Advance(RecurringInvoice, DateOnly)"/>.
/// </summary>
public sealed partial class RecurringBillingService : AppBilling.IRecurringBillingService
{
    private const int MaxCatchUpPeriods = 24;
    private readonly AppDbContext _db;
    private readonly INumberingService _numbering;
    private readonly ICurrentUser _currentUser;
    private readonly IEntitlementService _entitlements;
    private readonly ISalesService _sales;
    private readonly INotificationService _notifications;
    private const int MaxMemberWindowDays = 365;
    private const int MaxBackBillPerCall = 24;
    private const int MaxImportRows = 500;

    public RecurringBillingService(AppDbContext db, INumberingService numbering, ICurrentUser currentUser, IEntitlementService entitlements, ISalesService sales, INotificationService notifications)
    { _db = db; _numbering = numbering; _currentUser = currentUser; _entitlements = entitlements; _sales = sales; _notifications = notifications; }

    private Task<Result> EnsureFeatureAsync(CancellationToken ct) => EnsureFeatureAsync(_currentUser.UserId, ct);

    private async Task<Result> EnsureFeatureAsync(Guid userId, CancellationToken ct)
        => await _entitlements.HasFeatureAsync(userId, "services", ct)
            ? Result.Success()
            : Result.Failure(Error.Forbidden("Recurring billing is not included in your current plan."));

    /// <summary>
    /// The date after <paramref name="current"/>. Weeks have no anchor to
    /// slip - the seventh day is the seventh day - so a weekly plan simply
    /// moves on a week; months are counted from the plan's anchor.
    /// </summary>
    /// <remarks>
    /// AddMonths clamps to the end of a short month, so a plan anchored on the
    /// 31st would still drift to the 28th if it ever advanced from the date it
    /// landed on.
    /// </remarks>
    private static DateOnly Advance(RecurringInvoice plan, DateOnly current) =>
        Advance(plan.CycleAnchor ?? plan.StartDate, current, plan.Interval, plan.IntervalCount);

    /// <summary>
    /// The anchor, not the current date, fixes the day of the month. Anchor 31 Jan, monthly,
    /// current 29 Feb gives steps 1 and returns 31 Jan + 2 months = 31 Mar. Stepping from 29 Feb
    /// itself would give 29 Mar and keep the shorter day from then on.
    /// </summary>
    private static DateOnly Advance(DateOnly anchor, DateOnly current, RecurrenceInterval i, int? count)
    {
        if (i == RecurrenceInterval.Weekly) return current.AddDays(7);

        // The first invoice happens on `anchor` - join day or cycle day - and
        // every one after it on the plan's own day, so NextRunDate stays the
        // plan's day of the month while the partial period lasts. There is no
        // catching up to do until that anchor date has passed.
        if (current < anchor) return anchor;

        var monthsPerStep = StepMonths(i, count);
        // This counts whole calendar months from the anchor to current and ignores the day. The
        // result is always anchor plus a month count, so it keeps the anchor's day wherever the
        // month allows it.
        var steps = (current.Year - anchor.Year) * 12 + current.Month - anchor.Month;
        return anchor.AddMonths(steps + monthsPerStep);
    }

    /// <summary>
    /// Any other interval, or an EveryMonths count outside 2 to 12, steps one month, so the result
    /// is never zero or negative.
    /// </summary>
    private static int StepMonths(RecurrenceInterval i, int? count) => i switch
    {
        RecurrenceInterval.Quarterly => 3,
        RecurrenceInterval.Yearly => 12,
        RecurrenceInterval.EveryNMonths => count is >= 2 and <= 12 ? count.Value : 1,
        _ => 1,
    };

    /// <summary>
    /// When the first bill lands and the day every later one lands on. With no
    /// bill day, or one that is the join day, the plan runs from the day the
    /// customer joins. Otherwise the plan starts on the next bill day, or, when
    /// prorating, runs from the join day with a short first period up to it.
    /// </summary>
    internal static (DateOnly StartDate, DateOnly NextRunDate, DateOnly? CycleAnchor) PlanCycle(DateOnly join, int? billOnDay, bool prorate)
    {
        // With no separate bill day there is no anchor, and Advance falls back to StartDate.
        if (!billOnDay.HasValue || join.Day == billOnDay.Value) return (join, join, null);

        // The bill day is limited to 1 to 28 by CheckCycle, so this date exists in every month.
        // Joining on 20 Mar with bill day 5 gives 5 Apr; joining on 2 Mar gives 5 Mar.
        var bill = join.Day < billOnDay.Value
            ? new DateOnly(join.Year, join.Month, billOnDay.Value)
            : new DateOnly(join.AddMonths(1).Year, join.AddMonths(1).Month, billOnDay.Value);

        // When prorating, the plan runs from the join day and the bill day becomes the anchor for
        // every later period. Otherwise billing simply starts on the bill day.
        return prorate ? (join, join, bill) : (bill, bill, null);
    }

    /// <summary>
    /// What a covered part of the period is worth: the full period's amount
    /// scaled by the days from joining to the anchor over the days in the
    /// cycle, rounded to two places.
    /// </summary>
    internal static decimal PartPeriodAmount(decimal qty, decimal rate, DateOnly join, DateOnly anchor, RecurrenceInterval i, int? count)
    {
        // Joining on 20 Mar with anchor 5 Apr, monthly, gives partDays 16 and totalDays 31 (5 Mar
        // to 5 Apr). With qty 1 and rate 310 that comes to 160.00.
        var partDays = anchor.DayNumber - join.DayNumber;
        var totalDays = anchor.DayNumber - anchor.AddMonths(-StepMonths(i, count)).DayNumber;
        // A zero-length cycle gives 0 rather than dividing by zero.
        return totalDays > 0
            ? Math.Round(qty * rate * partDays / totalDays, 2, MidpointRounding.AwayFromZero)
            : 0m;
    }

    /// <summary>
    /// True while the period that just ran was the part of the cycle the
    /// customer signed up for, rather than a full billing period.
    /// </summary>
    private static bool IsPartPeriod(RecurringInvoice plan, DateOnly date) =>
        plan.CycleAnchor.HasValue && date < plan.CycleAnchor.Value;

    private static Result<(int? Count, int? Day)> CheckCycle(RecurrenceInterval interval, int? count, int? day)
    {
        if (interval == RecurrenceInterval.EveryNMonths)
        {
            // A count is required only for EveryMonths. Every other interval drops whatever count
            // was sent.
            if (count is null or < 2 or > 12) return Error.Validation("Every how many months? Pick 2 to 12.");
        }
        else count = null;

        if (day is not null)
        {
            if (interval == RecurrenceInterval.Weekly) return Error.Validation("A weekly plan has no bill day of the month.");
            // The upper limit of 28 keeps the bill day present in February, so PlanCycle can build
            // it without clamping.
            if (day is < 1 or > 28) return Error.Validation("The bill day must be between 1 and 28.");
        }
        return Result.Success<(int? Count, int? Day)>((count, day));
    }

    public async Task<int> DueCountAsync(CancellationToken ct)
    {
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        return await _db.RecurringInvoices.AsNoTracking()
            .CountAsync(r => r.Status == RecurringStatus.Active && r.NextRunDate <= today, ct);
    }

    /// <summary>
    /// The plans that are due within the window, one row per plan, with the member to remind.
    /// </summary>
    public async Task<PagedResult<AppBilling.MemberDueRow>> MembersDueAsync(int days, PageRequest page, CancellationToken ct)
    {
        var rows = await GroupedAsync(days, ct);
        // Paging happens in memory over the rows, and the total is the number of rows.
        return new PagedResult<AppBilling.MemberDueRow>(rows.Skip(page.Skip).Take(page.NormalizedSize).ToList(), rows.Count, page.NormalizedPage, page.NormalizedSize);
    }

    /// <summary>How many active plans come due within the window.</summary>
    public async Task<int> MembersDueCountAsync(int days, CancellationToken ct)
    {
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        // The window is clamped to 0 to 365 days, so a negative value means due today or earlier.
        var until = today.AddDays(Math.Clamp(days, 0, MaxMemberWindowDays));
        // This does not leave out the walk-in party, so it can differ from the total of
        // MembersDueAsync.
        return await _db.RecurringInvoices.AsNoTracking()
            .CountAsync(r => r.Status == RecurringStatus.Active && r.NextRunDate <= until, ct);
    }

    private async Task<List<AppBilling.MemberDueRow>> GroupedAsync(int days, CancellationToken ct)
    {
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        var until = today.AddDays(Math.Clamp(days, 0, MaxMemberWindowDays));

        // One row per due plan: the reminder is sent per plan.
        var rows = await _db.RecurringInvoices.AsNoTracking()
            .Where(r => r.Status == RecurringStatus.Active && r.NextRunDate <= until)
            .Select(r => new { r.Id, r.Number, r.PartyId, r.ProductId, r.NextRunDate, r.Status, r.LastReminderOn, Bill = r.Qty * r.Rate })
            .ToListAsync(ct);

        // The walk-in party is left out on purpose: it has no real mobile
        // number and nobody to message.
        var parties = await _db.Parties.AsNoTracking()
            .Where(p => !p.IsSystemWalkIn && rows.Select(r => r.PartyId).Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.Phone })
            .ToDictionaryAsync(p => p.Id, ct);
        // If none of the due plans belongs to a messageable party, the result is an empty list.
        if (parties.Count == 0) return [];
        var products = await _db.Products.AsNoTracking()
            .Where(p => rows.Select(r => r.ProductId).Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        return rows
            .Where(r => parties.ContainsKey(r.PartyId))
            .Select(r =>
            {
                var p = parties[r.PartyId];
                return new AppBilling.MemberDueRow(r.Id, r.Number, p.Id, p.Name,
                    BusinessPlatform.Sms.Msisdn.Normalize(p.Phone, "880"), products.GetValueOrDefault(r.ProductId),
                    Math.Round(r.Bill, 2, MidpointRounding.AwayFromZero), r.NextRunDate,
                    r.NextRunDate.DayNumber - today.DayNumber, r.NextRunDate < today, r.Status,
                    r.LastReminderOn == today);
            })
            .OrderBy(r => r.PartyName).ThenBy(r => r.NextRunDate)
            .ToList();
    }

    public async Task<Result<AppBilling.MemberReminderResult>> SendMemberReminderAsync(Guid planId, CancellationToken ct)
    {
        // One reminder per plan per day. A send that fails gives the day back,
        // so the member can be reminded again.
        if (!await _entitlements.HasFeatureAsync(_currentUser.UserId, "sms", ct))
            return Error.Forbidden("SMS is not included in your current plan.");

        var (today, _) = await BusinessClock.TodayAsync(_db, ct);

        // The plan is read without tracking, so plan.LastReminderOn still holds the value from
        // before the claim below. That earlier value is what ReleaseClaimAsync puts back.
        var plan = await _db.RecurringInvoices.AsNoTracking().FirstOrDefaultAsync(r => r.Id == planId, ct);
        if (plan is null) return Error.NotFound("Plan not found.");
        if (plan.Status != RecurringStatus.Active) return Error.Conflict("Resume the plan before sending a reminder.");

        var party = await _db.Parties.AsNoTracking().FirstOrDefaultAsync(p => p.Id == plan.PartyId, ct);
        if (party is null) return Error.NotFound("Member not found.");
        var msisdn = BusinessPlatform.Sms.Msisdn.Normalize(party.Phone, "880");
        if (!BusinessPlatform.Sms.Msisdn.IsValidBdMobile(msisdn))
            return Error.Validation("This member has no valid mobile number.");

        var productName = await _db.Products.AsNoTracking()
            .Where(p => p.Id == plan.ProductId).Select(p => p.Name).FirstOrDefaultAsync(ct);

        // Claim the day only if nobody has. Two dashboards clicking at once,
        // or the cron running its reminders while someone clicks, read the
        // same mark. The database decides who won, so the customer hears from
        // you once rather than on every open tab.
        //
        // The claim itself goes last, though: done up front, nothing the send
        // needed to look up - a missing number, a missing product - could
        // bring it back, and a mistake would block the member until tomorrow
        // for a message that was never sent.
        if (await _db.RecurringInvoices
                .Where(r => r.Id == planId && (r.LastReminderOn == null || r.LastReminderOn < today))
                .ExecuteUpdateAsync(s => s.SetProperty(r => r.LastReminderOn, today), ct) == 0)
            return Result.Success(new AppBilling.MemberReminderResult(false, true, 0));

        var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["plan"] = productName ?? "",
            ["amount"] = (Math.Round(plan.Qty * plan.Rate, 2, MidpointRounding.AwayFromZero)).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
            ["date"] = plan.NextRunDate.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture),
        };

        BusinessPlatform.Application.Common.Result<BusinessPlatform.Application.Notifications.BulkSendResult> sent;
        try
        {
            sent = await _notifications.SendBulkBodyAsync(
                NotificationChannel.WhatsApp, NotificationKind.Transactional,
                "প্রিয় {{name}}, আপনার {{plan}} এর ৳{{amount}} বিল {{date}} তারিখে প্রযোজ্য। অনুগ্রহ করে পরিশোধ করুন। {{shop}}",
                new[] { party.Id }, tokens, ct);
        }
        catch
        {
            // Not handed to the queue and no reason to repeat it: release the
            // claim so the member is due again, then let the failure say so.
            await ReleaseClaimAsync(planId, today, plan.LastReminderOn);
            // The claim is released first and the exception is rethrown as it was.
            throw;
        }
        // Value is only read once the result is known to be a success.
        if (sent.IsFailure || sent.Value.Sent == 0)
        {
            await ReleaseClaimAsync(planId, today, plan.LastReminderOn);
            return sent.IsFailure ? sent.Error! : Error.Validation(sent.Value!.FirstError ?? "The SMS could not be sent.");
        }

        return Result.Success(new AppBilling.MemberReminderResult(true, false, sent.Value.CreditsCharged));
    }

    /// <summary>
    /// Give a claimed day back, but only if nothing has claimed it since - a
    /// second send that had already started would otherwise be undone by a
    /// failure that is not its own.
    /// </summary>
    private Task ReleaseClaimAsync(Guid planId, DateOnly today, DateOnly? previous) =>
        _db.RecurringInvoices
            .Where(r => r.Id == planId && r.LastReminderOn == today)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.LastReminderOn, previous), CancellationToken.None);

    public Task<Result<AppBilling.RecurringDto>> CreateAsync(AppBilling.CreateRecurring input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token => CreateCoreAsync(input, token), ct);

    private async Task<Result<AppBilling.RecurringDto>> CreateCoreAsync(AppBilling.CreateRecurring input, CancellationToken ct)
    {
        var feature = await EnsureFeatureAsync(ct);
        if (feature.IsFailure) return feature.Error!;
        if (input.Qty <= 0) return Error.Validation("Quantity must be greater than zero.");
        if (input.Rate < 0) return Error.Validation("Rate cannot be negative.");
        if (!Enum.IsDefined(input.Interval)) return Error.Validation("Unknown billing interval.");

        // Only a real, chargeable person - the walk-in customer is not one.
        var party = input.PartyId is { } pid
            ? await _db.Parties.FirstOrDefaultAsync(p => p.Id == pid && !p.IsSystemWalkIn, ct)
            : null;
        if (party is null) return Error.Validation("Pick the customer to bill.");

        if (!await _db.Products.AnyAsync(p => p.Id == input.ProductId, ct))
            return Error.Validation("Billed item not found.");
        var cycle = CheckCycle(input.Interval, input.IntervalCount, input.BillOnDay);
        if (cycle.IsFailure) return cycle.Error!;
        var (count, billDay) = cycle.Value;

        // StartDate, NextRunDate and the anchor come only from PlanCycle, and the raw input date
        // is not stored as StartDate.
        var (startDate, next, anchor) = PlanCycle(input.StartDate, billDay, input.ProrateFirstBill);

        var plan = new RecurringInvoice
        {
            Number = await _numbering.NextAsync("REC", input.StartDate, ct),
            PartyId = party.Id,
            ProductId = input.ProductId,
            Qty = input.Qty,
            Rate = input.Rate,
            Interval = input.Interval,
            IntervalCount = count,
            BillOnDay = billDay,
            ProrateFirstBill = input.ProrateFirstBill,
            StartDate = startDate,
            NextRunDate = next,
            CycleAnchor = anchor,
            Status = RecurringStatus.Active,
            Notes = input.Notes,
        };
        _db.RecurringInvoices.Add(plan);
        await _db.SaveChangesAsync(ct);
        return await GetDtoAsync(plan.Id, ct);
    }

    public Task<Result<AppBilling.RecurringDto>> UpdateStatusAsync(Guid id, RecurringStatus status, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token => UpdateStatusCoreAsync(id, status, token), ct);

    private async Task<Result<AppBilling.RecurringDto>> UpdateStatusCoreAsync(Guid id, RecurringStatus status, CancellationToken ct)
    {
        // The row lock is taken before the plan is read, so two status changes on the same plan
        // run one after the other.
        await UnitOfWork.LockDocumentAsync(_db, "recurring", id, ct);
        var plan = await _db.RecurringInvoices.FirstOrDefaultAsync(r => r.Id == id, ct);
        if (plan is null) return Error.NotFound("Plan not found.");
        // Resuming a paused plan moves its date up to the period running now
        // and records the periods it missed.
        var wasReactivated = status == RecurringStatus.Active && plan.Status == RecurringStatus.Paused;
        plan.Status = status;
        if (wasReactivated)
        {
            var (today, _) = await BusinessClock.TodayAsync(_db, ct);
            CatchUpToCurrentPeriod(plan, today);
        }
        await _db.SaveChangesAsync(ct);
        return await GetDtoAsync(id, ct);
    }

    /// <summary>
    /// Move a plan whose date has gone by to the period that is running
    /// right now.
    /// </summary>
    /// <remarks>
    /// Without this the next cron run bills whole periods for every one the
    /// plan sat out. The skipped range is kept in BackBillFrom and
    /// BackBillUntil rather than billed as that many invoices at once.
    /// </remarks>
    internal static bool CatchUpToCurrentPeriod(RecurringInvoice plan, DateOnly today)
    {
        if (plan.NextRunDate >= today) return false;

        var next = plan.NextRunDate;
        // The 20,000 cap keeps this loop bounded.
        for (var i = 0; i < 20_000; i++)
        {
            var onward = Advance(plan, next);
            // This stops at the last period date that is not after today, and also stops if
            // Advance ever fails to move forward.
            if (onward <= next || onward > today) break;
            next = onward;
        }
        if (next == plan.NextRunDate) return false;

        // BackBillFrom is set only when no range is already open. A plan paused and resumed again
        // widens the range it already has rather than losing where it started.
        if (plan.BackBillUntil is null) plan.BackBillFrom = plan.NextRunDate;
        plan.BackBillUntil = next;
        plan.NextRunDate = next;
        return true;
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        var plan = await _db.RecurringInvoices.FirstOrDefaultAsync(r => r.Id == id, ct);
        if (plan is null) return Result.Failure(Error.NotFound("Plan not found."));
        _db.RecurringInvoices.Remove(plan);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    public Task<Result<AppBilling.RecurringDto>> UpdateAsync(Guid id, AppBilling.UpdateRecurring input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token => UpdateCoreAsync(id, input, token), ct);
}
