using BusinessPlatform.Application.Billing;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformAdminService : IPlatformAdminService
{
    /// <summary>
    /// Give access to one workspace — a trial, a paid period with a manual payment, complimentary
    /// paid access, or an extension — without the owner paying.
    ///
    /// Concurrency: a grant reads the account's current subscription and writes it back, so two
    /// concurrent grants would each read the same row and the later write would overwrite the earlier.
    /// The account-wide advisory lock serialises them. When the account has no subscription yet there
    /// is nothing to lock against.
    /// </summary>
    public async Task<Result<AdminSubscriptionDto>> GrantAsync(Guid ownerUserId, GrantSubscriptionInput input, Guid actorUserId, CancellationToken ct)
    {
        var granted = await UnitOfWork.InTransactionAsync<Result<Guid>>(_db, async token =>
        {
            // The lock is taken inside the transaction, before the subscription is read, so the
            // read-modify-write in GrantCoreAsync sees the row as the previous grant committed it.
            await LockAccountAsync(ownerUserId, token);
            return await GrantCoreAsync(ownerUserId, input, actorUserId, token);
        }, ct);
        if (granted.IsFailure) return granted.Error!;

        // Credit the granted period's included SMS — only for a paid grant that came with a
        // recorded, non-complimentary payment.
        if (input.PlanId.HasValue && input.Payment is { IsComplimentary: false })
            await _subscriptions.GrantPeriodSmsAsync(granted.Value, ct);

        // Entitlements are invalidated only after the transaction has committed, so no reader can
        // cache state from a grant that is later rolled back.
        await _entitlements.InvalidateAsync(ownerUserId, ct);
        return await RequireDtoAsync(ownerUserId, ct);
    }

    private async Task LockAccountAsync(Guid ownerUserId, CancellationToken ct)
    {
        // This only looks up the subscription id to lock on. It uses AsNoTracking so the tracked
        // row that GrantCoreAsync loads next is read after the lock is held.
        var subId = await _db.Subscriptions.AsNoTracking()
            .Where(s => s.OwnerUserId == ownerUserId).Select(s => (Guid?)s.Id).FirstOrDefaultAsync(ct);
        if (subId is { } id)
            await UnitOfWork.LockDocumentAsync(_db, "subacct", id, ct);
    }

    private async Task<Result<Guid>> GrantCoreAsync(Guid ownerUserId, GrantSubscriptionInput input, Guid actorUserId, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var sub = await _db.Subscriptions.FirstOrDefaultAsync(s => s.OwnerUserId == ownerUserId, ct);
        var isNew = sub is null;

        if (input.PlanId is null)
        {
            // ---- Time only: start or extend the trial. ----
            var trialPlan = await _db.Plans.Where(p => p.IsActive).OrderByDescending(p => p.DisplayOrder).FirstOrDefaultAsync(ct);
            if (trialPlan is null) return Error.Validation("No active plan is configured to base the trial on.");

            if (input.TrialDays is { } days && days is < 1 or > MaxGrantedTrialDays)
                return Error.Validation($"A trial can be given for 1 to {MaxGrantedTrialDays} days.");
            // An explicit day count wins. Without one, the plan's own trial length is used when it
            // is positive, and 7 days otherwise.
            var days_ = input.TrialDays ?? (trialPlan.TrialDays > 0 ? trialPlan.TrialDays : 7);

            // Extending only applies to a trial that is still running. A lapsed trial, or any
            // other status, restarts from now, so the granted days never stack on an end date in
            // the past.
            var extending = sub is { Status: SubscriptionStatus.Trialing, TrialEndUtc: { } end } && end > now;
            sub ??= new Domain.Subscriptions.Subscription { OwnerUserId = ownerUserId };
            sub.PlanId = trialPlan.Id;
            sub.BillingCycle = BillingCycle.Monthly;
            sub.Status = SubscriptionStatus.Trialing;
            if (!extending) sub.TrialStartUtc = now;
            // When extending, the new days add to the current trial end rather than to now. For
            // example, a trial with 3 days left that is granted 7 more ends in 10 days.
            sub.TrialEndUtc = (extending ? sub.TrialEndUtc!.Value : now).AddDays(days_);
            // A trial carries no paid period, cancellation or suspension, so these fields are
            // cleared. Otherwise a stale period end could make the effective status read as active
            // or past due.
            sub.CurrentPeriodStartUtc = sub.CurrentPeriodEndUtc = sub.CancelledAtUtc = sub.SuspendedAtUtc = null;
            sub.SuspensionReason = null;
            sub.MrrAmount = 0m;
            sub.CustomMaxDevices = sub.CustomDesktopDevices = sub.CustomMobileDevices = null;

            if (isNew) _db.Subscriptions.Add(sub);
        }
        else
        {
            // ---- Plan + term: grant (or correct) an active paid period. ----
            var plan = await _db.Plans.FirstOrDefaultAsync(p => p.Id == input.PlanId && p.IsActive, ct);
            if (plan is null) return Error.NotFound("Selected plan not found or is not available.");

            sub ??= new Domain.Subscriptions.Subscription { OwnerUserId = ownerUserId };
            if (isNew) _db.Subscriptions.Add(sub);

            // A term outside 1 to 60 months is rejected before any field is written, but a new row
            // has already been added to the context at this point. A null term passes this check
            // and falls through to the caller's billing cycle.
            if (input.TermMonths is < 1 or > 60)
                return Error.Validation("The term must be between 1 and 60 months.");
            // With a term, the largest cycle that fits into it is used. Without one, the
            // caller's billing cycle stands.
            var cycle = input.TermMonths is { } term
                ? BillingCycles.All
                    .Where(c => BillingCycles.Months(c) <= term)
                    .OrderByDescending(BillingCycles.Months)
                    .First()
                : input.BillingCycle;

            if (new[] { input.MaxDevices, input.DesktopDevices, input.MobileDevices }.Any(n => n is < 0 or > 100))
                return Error.Validation("Devices must be between 0 and 100.");

            SubscriptionService.Activate(sub, plan, cycle, now, couponDiscount: 0m, termMonths: input.TermMonths);

            // Device overrides.
            sub.CustomMaxDevices = input.MaxDevices;
            sub.CustomDesktopDevices = input.DesktopDevices;
            sub.CustomMobileDevices = input.MobileDevices;

            // Clears a prior suspension.
            sub.SuspendedAtUtc = null;
            sub.SuspensionReason = null;

            // ---- The money. Without a payment, a free operator grant is recorded. ----
            var payment = input.Payment ?? new OfflinePaymentInput("free", 0m, null, "Operator grant (complimentary/test access)");
            var input_validation = payment.Validate();
            if (input_validation is not null) return Error.Validation(input_validation);

            // Recognised monthly rate. Complimentary recognises nothing. Over the covered window, so a
            // granted year is not booked as 12 months of income against one outlay.
            sub.MrrAmount = payment.IsComplimentary
                ? 0m
                : decimal.Round(payment.Received / BillingCycles.CoveredMonths(cycle, sub.PeriodBonusMonths), 2);

            _db.SubscriptionPayments.Add(new SubscriptionPayment
            {
                SubscriptionId = sub.Id,
                PlanId = plan.Id,
                BillingCycle = cycle,
                Amount = payment.Received,
                DiscountAmount = payment.Discount,
                CreditApplied = 0m,
                CurrencyCode = plan.CurrencyCode,
                Provider = payment.Method switch
                {
                    "bkash" => SubscriptionPaymentProvider.BkashManual,
                    "nagad" => SubscriptionPaymentProvider.NagadManual,
                    _ => SubscriptionPaymentProvider.Other,
                },
                MethodKey = "offline:" + payment.Method,
                MethodLabel = OfflinePaymentInput.Label(payment.Method),
                TrxId = string.IsNullOrWhiteSpace(payment.Reference) ? null : payment.Reference.Trim(),
                Status = PaymentVerificationStatus.Verified,
                Note = string.IsNullOrWhiteSpace(payment.Note)
                    ? "Operator grant · " + OfflinePaymentInput.Label(payment.Method)
                    : payment.Note.Trim(),
                SubmittedAtUtc = now,
                ReviewedByUserId = actorUserId,
                ReviewedAtUtc = now,
            });
        }

        await _db.SaveChangesAsync(ct);
        return Result.Success(sub.Id);
    }

    private async Task<Result<AdminSubscriptionDto>> RequireDtoAsync(Guid ownerUserId, CancellationToken ct)
        => await LoadDtoAsync(ownerUserId, ct) is { } dto
            ? Result.Success(dto)
            : Error.NotFound("No subscription found for this account.");

    /// <summary>Effective status: row says trialing but trial end has passed → past_due;
    /// row says active but period end has passed → past_due. Same as tenant-facing views.</summary>
    private async Task<AdminSubscriptionDto?> LoadDtoAsync(Guid ownerUserId, CancellationToken ct)
    {
        var sub = await SubRows(_db.Subscriptions.AsNoTracking()
            .Where(s => s.OwnerUserId == ownerUserId)
            .OrderByDescending(s => s.CreatedAtUtc))
            .FirstOrDefaultAsync(ct);

        // Only the newest subscription by CreatedAtUtc is shown. It goes through the same row
        // builder as lists, so one account gets the same metrics as in a list.
        return sub is null ? null : (await BuildRowsAsync([sub], ct))[0];
    }

    /// <summary>The flat row of each subscription; the owner's email and name come from the
    /// account profile, and are blank when the account has none.</summary>
    private IQueryable<SubRow> SubRows(IQueryable<Subscription> subscriptions) =>
        subscriptions.Select(s => new SubRow(s.Id, s.OwnerUserId,
            _db.AccountProfiles.Where(p => p.UserId == s.OwnerUserId).Select(p => p.Email).FirstOrDefault() ?? "",
            _db.AccountProfiles.Where(p => p.UserId == s.OwnerUserId).Select(p => p.FullName).FirstOrDefault() ?? "",
            s.PlanId, s.Plan.Code, s.Plan.Name, s.MrrAmount, s.BillingCycle, s.Status,
            s.TrialEndUtc, s.CurrentPeriodStartUtc, s.CurrentPeriodEndUtc, s.SuspendedAtUtc, s.SuspensionReason, s.CreatedAtUtc));

    private static SubscriptionStatus EffectiveStatus(SubRow r) =>
        SubscriptionState.At(r.Status, r.TrialEndUtc, r.CurrentPeriodEndUtc, DateTimeOffset.UtcNow);

    private static bool IsPaidNow(SubRow r) => EffectiveStatus(r) == SubscriptionStatus.Active;

    private async Task<IReadOnlyList<AdminSubscriptionDto>> BuildRowsAsync(IReadOnlyList<SubRow> rows, CancellationToken ct)
    {
        var ids = rows.Select(r => r.SubscriptionId).ToList();
        var ownerIds = rows.Select(r => r.OwnerUserId).Distinct().ToList();

        // The real payment totals: verified payments only, summed, counted and dated per
        // subscription.
        var paid = await _db.SubscriptionPayments.AsNoTracking()
            .Where(p => ids.Contains(p.SubscriptionId) && p.Status == PaymentVerificationStatus.Verified)
            .GroupBy(p => p.SubscriptionId)
            .Select(g => new
            {
                SubscriptionId = g.Key,
                Total = g.Sum(p => p.Amount),
                Count = g.Count(),
                Last = g.Max(p => p.ReviewedAtUtc ?? p.SubmittedAtUtc),
            })
            .ToDictionaryAsync(x => x.SubscriptionId, ct);

        // Lifetime licences run beside the subscription; owners without one get null.
        var lifetime = await LifetimeAccounts.ForOwnersAsync(_db, ownerIds, ct);

        return rows.Select(r =>
        {
            // A subscription with no verified payment reports zero paid and no last payment.
            paid.TryGetValue(r.SubscriptionId, out var p);
            return new AdminSubscriptionDto(
                r.SubscriptionId,
                r.OwnerUserId,
                r.Email,
                r.Name,
                r.PlanId,
                r.PlanCode,
                r.PlanName,
                r.BillingCycle,
                EffectiveStatus(r),
                r.TrialEndUtc,
                r.CurrentPeriodStartUtc,
                r.CurrentPeriodEndUtc,
                r.SuspendedAtUtc,
                r.SuspensionReason,
                // Only a subscription that is paid now contributes recurring revenue.
                IsPaidNow(r) ? r.MrrAmount : 0m,
                p?.Total ?? 0m,
                p?.Count ?? 0,
                p?.Last,
                r.CreatedAtUtc,
                lifetime.GetValueOrDefault(r.OwnerUserId));
        }).ToList();
    }

    /// <summary>
    /// The caller chooses how many announcements to list. They are returned newest first.
    /// </summary>
    public async Task<IReadOnlyList<AnnouncementSummaryDto>> ListAnnouncementsAsync(int take, CancellationToken ct)
    {
        var broadcasts = await _db.AnnouncementBroadcasts.AsNoTracking()
            .OrderByDescending(a => a.SentAtUtc)
            .Take(take)
            .ToListAsync(ct);

        var result = new List<AnnouncementSummaryDto>(broadcasts.Count);
        foreach (var a in broadcasts)
        {
            // A broadcast's inbox rows carry its id in their dedupe key; the read ones count.
            var prefix = $"announcement-{a.Id:N}:";
            var read = await _db.UserNotifications.IgnoreQueryFilters().AsNoTracking()
                .CountAsync(n => n.DedupeKey != null && n.DedupeKey.StartsWith(prefix) && n.ReadAtUtc != null, ct);
            result.Add(new AnnouncementSummaryDto(a.Id, a.Title, a.Body, a.LinkUrl, a.Audience,
                a.SentByUserId, a.SentAtUtc, a.RecipientCount, read));
        }
        return result;
    }

    private sealed partial record SubRow(
        Guid SubscriptionId,
        Guid OwnerUserId,
        string Email,
        string Name,
        Guid PlanId,
        string PlanCode,
        string PlanName,
        decimal MrrAmount,
        BillingCycle BillingCycle,
        SubscriptionStatus Status,
        DateTimeOffset? TrialEndUtc,
        DateTimeOffset? CurrentPeriodStartUtc,
        DateTimeOffset? CurrentPeriodEndUtc,
        DateTimeOffset? SuspendedAtUtc,
        string? SuspensionReason,
        DateTimeOffset CreatedAtUtc);
}
