using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.ManualPay;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Accounts;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Marketing;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Email;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Sms;
using BusinessPlatform.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class SubscriptionPaymentService(
    AppDbContext db,
    IAccountMailer mailer,
    ICouponService coupons,
    IEntitlementService entitlements,
    IAffiliateService affiliates,
    IConversionTracker conversions,
    IUserDirectory users,
    ISubscriptionService subscriptions,
    IManualPayMethodStore methods,
    ISmsSender? sms = null,
    ILogger<SubscriptionPaymentService>? log = null,
    IOptions<EmailOptions>? email = null)
    : ISubscriptionPaymentService
{
    /// <summary>Money within one unit of the bill is verifiable normally; beyond that the operator must accept the entered amount.</summary>
    const decimal AmountTolerance = 1m;

    readonly string _appUrl = (email?.Value.AppBaseUrl ?? "https://cytanex.com").TrimEnd('/');

    /// <summary>SMS body cap.</summary>
    const int MaxPaymentSmsChars = 300;

    public async Task<Result<SubscriptionPaymentDto>> SubmitAsync(
        Guid ownerUserId, SubmitPaymentInput input, CancellationToken ct)
    {
        // Everything up to the save runs in one transaction. Notifications come after the commit,
        // so a failed submission never emails or texts the owner.
        var result = await UnitOfWork.InTransactionAsync(db, async token =>
        {
            // Take the TrxID document lock FIRST, before anything else on this connection reads
            // rows: querying these aggregates while they are un-locked lets a concurrent submission
            // of the same TrxID slip through and collide with the unique index at commit.
            if (!string.IsNullOrWhiteSpace(input.TrxId))
                await UnitOfWork.LockDocumentAsync(db, "subtrx", DeterministicId(input.TrxId.Trim()), token);
            return await SubmitCoreAsync(ownerUserId, input, token);
        }, ct);
        if (result.IsFailure) return result.Error;
        var (payment, sub, plan, trx) = result.Value;

        // A provisional submission grants access the instant it is recorded, so it has to drop the
        // stale "no access" cache now.
        await entitlements.InvalidateAsync(sub.OwnerUserId, ct);
        var owner = await GetOwnerContactAsync(sub.OwnerUserId, ct);
        if (owner is not null)
            await mailer.SendPaymentSubmittedAsync(owner.Value.Email, owner.Value.FullName,
                plan.Name, BillingCycles.Label(input.BillingCycle), plan.CurrencyCode, input.Amount, trx, ct);
        // The wording of the SMS and the inbox notice depends on whether the provisional window is
        // open at this moment.
        var openNow = sub.IsProvisionalAt(DateTimeOffset.UtcNow);
        await TextOwnerAsync(sub.OwnerUserId,
            openNow
                ? $"বিজনেসি: আপনার পেমেন্ট (TrxID {trx}) পেয়েছি। যাচাই চলছে, এর মধ্যে অ্যাপ চালু আছে।"
                : $"বিজনেসি: আপনার পেমেন্ট (TrxID {trx}) পেয়েছি। যাচাই চলছে, হয়ে গেলে SMS করব।",
            openNow
                ? $"Cytanex: We got your payment (TrxID {trx}). Your account is open now while we check it."
                : $"Cytanex: We got your payment (TrxID {trx}). We are checking it and will text you when it is done.", ct);
        // Keyed by the payment id — each payment notifies at most once.
        await BellOwnerAsync(sub.OwnerUserId, $"subpay:submitted:{payment.Id:N}",
            ("পেমেন্ট পেয়েছি", openNow
                ? $"TrxID {trx} যাচাই হচ্ছে। এর মধ্যে আপনার অ্যাকাউন্ট খোলা আছে।"
                : $"TrxID {trx} যাচাই হচ্ছে। হয়ে গেলে জানিয়ে দেব।"),
            ("We got your payment", openNow
                ? $"TrxID {trx} is being checked. Your account is open meanwhile."
                : $"TrxID {trx} is being checked. We will let you know when it is done."), ct);
        // The coupon code echoed back is the customer's input normalised the same way it was
        // looked up.
        return Map(payment, plan.Name, sub.OwnerUserId,
            payment.CouponId is null ? null : input.CouponCode!.Trim().ToUpperInvariant());
    }

    /// <summary>
    /// The advisory lock id is case-insensitive: 'ab12' and 'AB12' contend on one lock.
    /// </summary>
    static Guid DeterministicId(string text)
    {
        // The hash gives 16 bytes, the exact size a Guid needs. Upper-casing first means the lock
        // key matches whatever case the customer types.
        return new Guid(System.Security.Cryptography.MD5.HashData(
            System.Text.Encoding.UTF8.GetBytes(text.ToUpperInvariant())));
    }

    async Task<Result<(SubscriptionPayment Payment, Subscription Sub, Plan Plan, string Trx)>> SubmitCoreAsync(
        Guid ownerUserId, SubmitPaymentInput input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.TrxId))
            return Error.Validation("bKash transaction ID is required.");
        if (string.IsNullOrWhiteSpace(input.SenderMsisdn))
            return Error.Validation("Your bKash number is required.");
        if (input.Amount <= 0)
            return Error.Validation("Amount must be greater than zero.");

        var sub = await db.Subscriptions.FirstOrDefaultAsync(s => s.OwnerUserId == ownerUserId, ct);
        if (sub is null) return Error.NotFound("No subscription found for this account.");

        var plan = await db.Plans.FirstOrDefaultAsync(p => p.Id == input.PlanId && p.IsActive, ct);
        if (plan is null) return Error.NotFound("Selected plan not found or is not available.");
        if (!BillingCycles.IsOffered(plan, input.BillingCycle))
            return Error.Validation(
                $"The {plan.Name} plan is not sold on a {BillingCycles.Label(input.BillingCycle).ToLowerInvariant()} term.");

        // Which method the customer paid into. Unrecognised ids fail rather than recording a bill
        // against a method that no longer exists; and when the admin has configured methods, the
        // customer must actually pick one — an unattributed payment is not received blind.
        var method = await methods.ResolveAsync(input.MethodId, ct);
        if (method is null && input.MethodId is not null)
            return Error.Validation("That payment method isn't available. Please pick another.");
        if (method is null && (await methods.ListAsync(true, ct)).Count > 0)
            return Error.Validation("That payment method isn't available. Please pick another.");

        var trx = input.TrxId.Trim();
        // Only rejected payments release a TrxID for reuse. A pending or verified payment with the
        // same TrxID blocks a new submission.
        if (await db.SubscriptionPayments.AnyAsync(
                p => p.TrxId == trx && p.Status != PaymentVerificationStatus.Rejected, ct))
            return Error.Conflict("This transaction ID has already been submitted.");

        var now = DateTimeOffset.UtcNow;
        var payment = new SubscriptionPayment
        {
            SubscriptionId = sub.Id,
            PlanId = plan.Id,
            BillingCycle = input.BillingCycle,
            BonusMonths = BillingCycles.BonusMonths(plan, input.BillingCycle),
            Amount = input.Amount,
            CurrencyCode = plan.CurrencyCode,
            Provider = SubscriptionPaymentProvider.BkashManual,
            SenderMsisdn = input.SenderMsisdn.Trim(),
            TrxId = trx,
            // Snapshot the account's name so a later rename or deletion doesn't rewrite the history.
            MethodKey = method?.Id,
            MethodLabel = method is null
                ? null
                : method.Kind == ManualPayKind.Bank ? $"{method.Label} ({method.BankName})" : $"{method.Label} · {method.AccountType}",
            ScreenshotUrl = input.ScreenshotUrl,
            Note = input.Note,
            Status = PaymentVerificationStatus.Submitted,
            SubmittedAtUtc = now,
        };
        if (!string.IsNullOrWhiteSpace(input.CouponCode))
        {
            // The coupon is redeemed against the payment id before the row is saved, so a failure
            // later in this method leaves that redemption to the transaction rollback.
            var couponUse = await coupons.RedeemAsync(ownerUserId, input.CouponCode, plan.Id, input.BillingCycle, payment.Id, ct);
            if (couponUse.IsFailure) return couponUse.Error;
            // This runs after a successful redeem, so FirstAsync expects the code to exist under
            // the same trimmed, upper-cased form.
            var coupon = await db.Coupons.AsNoTracking().FirstAsync(c => c.Code == input.CouponCode.Trim().ToUpperInvariant(), ct);
            payment.CouponId = coupon.Id;
            payment.DiscountAmount = couponUse.Value;
        }

        // Serialise whole-account state for this check-and-apply, so two TrxIDs submitted in
        // parallel can't both see "no open request" (or "no credit").
        await UnitOfWork.LockDocumentAsync(db, "subacct", sub.Id, ct);

        // Switching plans mid-term: the unused days on the current plan become credit, applied when
        // this payment is verified. Two payments both quoting a full charge would bill the switch
        // twice, so a pending switch takes the account out of the running for a new one.
        if (SubscriptionService.PlanChangeNeedsSupport(sub, plan, now))
            return Error.Validation(
                "Your current plan is paid for more than one term ahead. Contact support to change plan so none of those days are lost.");
        // A pending payment that carries plan-change credit blocks every new payment, not only
        // other plan changes.
        if (await db.SubscriptionPayments.AnyAsync(
                p => p.SubscriptionId == sub.Id
                     && p.Status == PaymentVerificationStatus.Submitted && p.CreditApplied > 0, ct))
            return Error.Conflict(
                "Your plan change is waiting to be checked. Pay again after it is confirmed.");

        var oldPlan = await db.Plans.AsNoTracking().FirstOrDefaultAsync(p => p.Id == sub.PlanId, ct);
        var credit = oldPlan is null
            ? 0m
            : ProrationCalculator.CreditForChange(sub, oldPlan, plan, now);
        // Credit is applied only when switching to a plan with unused days left. Then any pending
        // payment blocks it, so the same days cannot be credited twice.
        if (credit > 0)
        {
            // Two requests both quoting a full charge would spend the same unused days twice.
            if (await db.SubscriptionPayments.AnyAsync(
                    p => p.SubscriptionId == sub.Id && p.Status == PaymentVerificationStatus.Submitted, ct))
                return Error.Conflict("You already have a payment waiting to be checked. Change plan after it is confirmed.");
            // The remaining charge must reach the tolerance. With a price of 1000, a discount of
            // 100 and a credit of 950, the remainder is -50, so the switch is refused here instead
            // of being billed for nothing.
            if (BillingCycles.PriceOf(plan, input.BillingCycle) - payment.DiscountAmount - credit < AmountTolerance)
                return Error.Validation(
                    $"Your unused {oldPlan!.Name} days already cover the {plan.Name} plan. Contact support to switch without paying.");
            payment.CreditApplied = credit;
        }

        if (input.WalletAmount > 0)
        {
            var cyclePrice = BillingCycles.PriceOf(plan, input.BillingCycle);
            // The wallet may cover at most what is left after the discount and credit, and never
            // less than zero.
            var outstanding = Math.Max(0m, cyclePrice - payment.DiscountAmount - payment.CreditApplied);
            var wallet = await affiliates.ReserveWalletCreditAsync(
                ownerUserId, payment.Id, input.WalletAmount, outstanding, plan.CurrencyCode, ct);
            if (wallet.IsFailure) return wallet.Error;
            payment.WalletApplied = wallet.Value;
        }

        // The expected amount is stored now, so later price edits do not change what verification
        // compares against.
        payment.ExpectedAmount = ExpectedAmount(plan, payment);

        db.SubscriptionPayments.Add(payment);

        // Accounts without access (trial, expired or cancelled) are reactivated here.
        if (!sub.HasAccessAt(now) &&
            (sub.Status is SubscriptionStatus.Trialing or SubscriptionStatus.Expired or SubscriptionStatus.Cancelled))
            sub.Status = SubscriptionStatus.Active;

        // An active account without access doesn't wait for the operator: the service opens now
        // and a short window runs while the payment is confirmed. An account that already has a
        // rejected payment on record gets no such window.
        if (sub.Status == SubscriptionStatus.Active && !sub.HasAccessAt(now) && !sub.ProvisionalUntilUtc.HasValue &&
            !await db.SubscriptionPayments.AsNoTracking().AnyAsync(p =>
                p.SubscriptionId == sub.Id && p.Status == PaymentVerificationStatus.Rejected, ct))
            sub.ProvisionalUntilUtc = now + Subscription.ProvisionalWindow;

        try
        {
            // The concurrency exception is the only failure handled here; any other exception
            // propagates out of the transaction.
            await db.SaveChangesAsync(ct);
        }
        catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
        {
            // The wallet balance changed while this row was being priced. The whole write is
            // rolled back, so no partial application survives.
            db.ChangeTracker.Clear();
            return Error.Conflict("Your affiliate balance changed while this was being submitted. Please check it and try again.");
        }
        return Result.Success((payment, sub, plan, trx));
    }

    public async Task<IReadOnlyList<SubscriptionPaymentDto>> ListForOwnerAsync(Guid ownerUserId, CancellationToken ct)
    {
        // Newest first across every subscription of the owner; the plan name falls back to empty
        // when the plan row is missing.
        var rows = await db.SubscriptionPayments.AsNoTracking()
            .Where(p => db.Subscriptions
                .Where(s => s.OwnerUserId == ownerUserId)
                .Select(s => s.Id)
                .Contains(p.SubscriptionId))
            .OrderByDescending(p => p.SubmittedAtUtc)
            .Select(p => new
            {
                p,
                PlanName = db.Plans.Where(pl => pl.Id == p.PlanId).Select(pl => pl.Name).FirstOrDefault() ?? "",
                OwnerUserId = db.Subscriptions.Where(s => s.Id == p.SubscriptionId)
                    .Select(s => s.OwnerUserId).FirstOrDefault(),
                CouponCode = p.CouponId != null
                    ? db.Coupons.Where(c => c.Id == p.CouponId).Select(c => c.Code).FirstOrDefault() : null,
            })
            .ToListAsync(ct);
        return rows.Select(r => Map(r.p, r.PlanName, r.OwnerUserId, r.CouponCode)).ToList();
    }

    public async Task<PagedResult<SubscriptionPaymentDto>> ListPendingAsync(PageRequest page, CancellationToken ct)
    {
        // Oldest first, so operators work the queue in submission order.
        var q = db.SubscriptionPayments.AsNoTracking()
            .Where(p => p.Status == PaymentVerificationStatus.Submitted)
            .OrderBy(p => p.SubmittedAtUtc)
            .Select(p => new
            {
                p,
                PlanName = db.Plans.Where(pl => pl.Id == p.PlanId).Select(pl => pl.Name).FirstOrDefault() ?? "",
                OwnerUserId = db.Subscriptions.Where(s => s.Id == p.SubscriptionId)
                    .Select(s => s.OwnerUserId).FirstOrDefault(),
                CouponCode = p.CouponId != null
                    ? db.Coupons.Where(c => c.Id == p.CouponId).Select(c => c.Code).FirstOrDefault() : null,
            });

        // The total is counted before paging, over the same filter.
        var total = await q.CountAsync(ct);
        var rows = await q
            .Skip(page.Skip).Take(page.NormalizedSize)
            .ToListAsync(ct);

        return new PagedResult<SubscriptionPaymentDto>(
            await EnrichAsync(rows.Select(r => (r.p, r.PlanName, r.OwnerUserId, r.CouponCode)).ToList(), ct),
            total,
            page.NormalizedPage, page.NormalizedSize);
    }

    public async Task<PagedResult<SubscriptionPaymentDto>> ListReviewedAsync(
        PaymentVerificationStatus? status, PageRequest page, CancellationToken ct)
    {
        // With no status given, both reviewed states are listed, newest review first.
        var q = db.SubscriptionPayments.AsNoTracking()
            .Where(p => status.HasValue
                ? p.Status == status.Value
                : p.Status == PaymentVerificationStatus.Verified || p.Status == PaymentVerificationStatus.Rejected)
            .OrderByDescending(p => p.ReviewedAtUtc)
            .Select(p => new
            {
                p,
                PlanName = db.Plans.Where(pl => pl.Id == p.PlanId).Select(pl => pl.Name).FirstOrDefault() ?? "",
                OwnerUserId = db.Subscriptions.Where(s => s.Id == p.SubscriptionId)
                    .Select(s => s.OwnerUserId).FirstOrDefault(),
                CouponCode = p.CouponId != null
                    ? db.Coupons.Where(c => c.Id == p.CouponId).Select(c => c.Code).FirstOrDefault() : null,
            });

        var total = await q.CountAsync(ct);
        var rows = await q
            .Skip(page.Skip).Take(page.NormalizedSize)
            .ToListAsync(ct);
        return new PagedResult<SubscriptionPaymentDto>(
            await EnrichAsync(rows.Select(r => (r.p, r.PlanName, r.OwnerUserId, r.CouponCode)).ToList(), ct),
            total,
            page.NormalizedPage, page.NormalizedSize);
    }

    public async Task<Result<SubscriptionPaymentDto>> VerifyAsync(Guid paymentId, Guid reviewerUserId, CancellationToken ct,
        bool acceptAmount = false)
    {
        var result = await UnitOfWork.InTransactionAsync(db, async token =>
        {
            // The payment lock comes first, so a verify and a reject on the same payment cannot
            // both pass their status checks.
            await UnitOfWork.LockDocumentAsync(db, "subpay", paymentId, token);
            return await VerifyCoreAsync(paymentId, reviewerUserId, acceptAmount, token);
        }, ct);
        if (result.IsFailure) return result.Error;
        var (payment, sub, plan, now) = result.Value;

        return await AfterVerifiedAsync(payment, sub, plan, now, ct);
    }

    /// <summary>
    /// Marks the payment verified, extends the subscription and settles its coupon, wallet credit
    /// and affiliate commission.
    /// </summary>
    async Task<Result<(SubscriptionPayment Payment, Subscription Sub, Plan Plan, DateTimeOffset Now)>>
        VerifyCoreAsync(Guid paymentId, Guid reviewerUserId, bool acceptAmount, CancellationToken ct)
    {
        var payment = await db.SubscriptionPayments.FirstOrDefaultAsync(p => p.Id == paymentId, ct);
        if (payment is null) return Error.NotFound("Payment not found.");
        // Only Submitted payments reach the changes below; both terminal states return a conflict.
        if (payment.Status == PaymentVerificationStatus.Verified)
            return Error.Conflict("Payment is already verified.");
        if (payment.Status == PaymentVerificationStatus.Rejected)
            return Error.Conflict("This payment was rejected. Ask the customer to submit it again.");

        await UnitOfWork.LockDocumentAsync(db, "subacct", payment.SubscriptionId, ct);
        var sub = await db.Subscriptions.FirstOrDefaultAsync(s => s.Id == payment.SubscriptionId, ct);
        if (sub is null) return Error.NotFound("Subscription not found.");
        var plan = await db.Plans.FirstOrDefaultAsync(p => p.Id == payment.PlanId, ct);
        if (plan is null) return Error.NotFound("Plan not found.");

        // Ordering hazard: a payment verified after this one was submitted may have changed the
        // plan, so this one must not trust its checkout-time pricing.
        var reviewedAfterUs = await db.SubscriptionPayments.AnyAsync(p =>
            p.SubscriptionId == sub.Id && p.Id != payment.Id
            && p.Status == PaymentVerificationStatus.Verified && p.ReviewedAtUtc > payment.SubmittedAtUtc, ct);
        // Two cases reject the bill: a credit was priced for a plan switch the account has since
        // made, or another verified payment moved the account off this plan after this one was
        // submitted. Either way the stored pricing no longer matches the account.
        if ((payment.CreditApplied > 0 && sub.PlanId == plan.Id) || (reviewedAfterUs && sub.PlanId != plan.Id))
            return Error.Conflict(
                "The plan changed after this payment was submitted, so this bill no longer matches the account. " +
                "Reject it with that reason and ask the customer to pay again from Billing.");

        // A payment without a stored expected amount is re-priced from the plan's current price.
        // That re-price is only reached for rows that have no snapshot.
        var expected = payment.ExpectedAmount ?? ExpectedAmount(plan, payment);
        // The customer-entered amount may differ from the bill by up to one currency unit. With a
        // bill of 650 and an entry of 651, verification goes through; with an entry of 652, the
        // operator has to pass acceptAmount.
        if (Math.Abs(payment.Amount - expected) > AmountTolerance)
        {
            // The customer types the amount; the TrxID is what bKash pays against. An operator
            // who looked and decided to accept the money anyway must say so here, and the
            // commission is paid on the smaller of the two. A bare Verify never takes the larger number.
            if (!acceptAmount)
                return Error.Validation(
                    $"The customer entered {payment.Amount:0.##} {payment.CurrencyCode}, but this bill comes to {expected:0.##} {payment.CurrencyCode}. " +
                    $"Check the amount in the bKash statement. Verify again with the amount accepted only if you are sure; commission is then paid on the smaller of the two.");
            // Recorded in the payment's own note, so the acceptance stays with the payment.
            var note = $" | Amount accepted by operator {reviewerUserId:N}: entered {payment.Amount:0.##}, bill {expected:0.##}.";
            // The combined note is kept within 1000 characters. The existing note is shortened so
            // that the acceptance text always survives whole at the end.
            var room = Math.Max(0, 1000 - note.Length);
            payment.Note = (payment.Note is { Length: > 0 } n ? (n.Length > room ? n[..room] : n) : "") + note;
        }

        var now = DateTimeOffset.UtcNow;
        payment.Status = PaymentVerificationStatus.Verified;
        payment.ReviewedByUserId = reviewerUserId;
        payment.ReviewedAtUtc = now;

        // Switching plans: the whole days left on the old period at submission were credited, so
        // the new term starts back from the old period's end by those days, shifted on by any
        // time the old period has since run over.
        var activateAt = now;
        if (payment.CreditApplied > 0 && sub.CurrentPeriodEndUtc is { } end && end > payment.SubmittedAtUtc)
        {
            // Whole days only: with the old period ending 10.6 days after submission, 10 days were
            // credited, so the new term starts 10 days before that end; if verification comes 2
            // days after the end, the start moves on by those 2 days, so the credited days are not
            // eaten by the operator's delay.
            var daysLeft = Math.Floor((end - payment.SubmittedAtUtc).TotalDays);
            activateAt = (end.AddDays(-daysLeft))
                         + (now > end ? now - end : TimeSpan.Zero);
        }
        SubscriptionService.Activate(sub, plan, payment.BillingCycle, activateAt,
            payment.DiscountAmount, payment.BonusMonths);
        // The money is in and the clock has been extended. Clear any provisional-access window so
        // HasAccessAt follows the real billing period from this moment on.
        sub.ProvisionalUntilUtc = null;
        // Coupon, wallet and commission are settled inside the same transaction as the status
        // change, and are committed by the single save below.
        await coupons.SettleForPaymentAsync(payment.Id, true, ct);
        await affiliates.SettleWalletCreditAsync(payment.Id, ct);
        await affiliates.AccrueForVerifiedPaymentAsync(
            payment.Id, sub.OwnerUserId, Math.Min(payment.Amount, expected), payment.CurrencyCode, ct);
        await db.SaveChangesAsync(ct);
        return Result.Success((payment, sub, plan, now));
    }

    /// <summary>What the customer owes on this payment: the cycle price less discount, wallet and plan-change credit.</summary>
    internal static decimal ExpectedAmount(Plan plan, SubscriptionPayment payment) =>
        Math.Round(Math.Max(0,
            BillingCycles.PriceOf(plan, payment.BillingCycle) - payment.DiscountAmount - payment.WalletApplied - payment.CreditApplied),
            2, MidpointRounding.AwayFromZero);

    async Task<Result<SubscriptionPaymentDto>> AfterVerifiedAsync(
        SubscriptionPayment payment, Subscription sub, Plan plan, DateTimeOffset now, CancellationToken ct)
    {
        await entitlements.InvalidateAsync(sub.OwnerUserId, ct);
        await subscriptions.GrantPeriodSmsAsync(sub.Id, ct);
        var owner = await GetOwnerContactAsync(sub.OwnerUserId, ct);
        if (owner is not null)
            await mailer.SendPaymentVerifiedAsync(owner.Value.Email, owner.Value.FullName,
                plan.Name, sub.CurrentPeriodEndUtc ?? now, ct);
        var until = sub.CurrentPeriodEndUtc ?? now;
        await TextOwnerAsync(sub.OwnerUserId,
            $"বিজনেসি: পেমেন্ট নিশ্চিত। {plan.Name} {CampaignText.FormatDate(until, "bn")} পর্যন্ত চালু। ধন্যবাদ।",
            $"Cytanex: Payment confirmed. {plan.Name} is active till {until.ToOffset(TimeSpan.FromHours(6)):dd MMM yyyy}. Thank you.", ct);
        await BellOwnerAsync(sub.OwnerUserId, $"subpay:verified:{payment.Id:N}",
            ("পেমেন্ট নিশ্চিত হয়েছে", $"{plan.Name} প্ল্যান {CampaignText.FormatDate(until, "bn")} পর্যন্ত চালু। ধন্যবাদ!"),
            ("Payment confirmed", $"{plan.Name} is active until {CampaignText.FormatDate(until, "en")}. Thank you!"), ct);
        await TrackPurchaseAsync(payment, plan, sub.OwnerUserId, owner?.Email, now, ct);
        return Map(payment, plan.Name, sub.OwnerUserId);
    }

    public async Task<Result<SubscriptionPaymentDto>> RejectAsync(
        Guid paymentId, Guid reviewerUserId, string reason, CancellationToken ct)
    {
        var result = await UnitOfWork.InTransactionAsync(db, async token =>
        {
            await UnitOfWork.LockDocumentAsync(db, "subpay", paymentId, token);
            return await RejectCoreAsync(paymentId, reviewerUserId, reason, token);
        }, ct);
        if (result.IsFailure) return result.Error;
        var (payment, planName, ownerId) = result.Value;

        // An empty owner id means the subscription row was missing; cache invalidation and the
        // notices are skipped in that case.
        if (ownerId != Guid.Empty)
            await entitlements.InvalidateAsync(ownerId, ct);

        var owner = await GetOwnerContactAsync(ownerId, ct);
        if (owner is not null)
            await mailer.SendPaymentRejectedAsync(owner.Value.Email, owner.Value.FullName,
                planName, reason, ct);
        // A rejection can knock an account straight out of service, so this SMS is the difference between
        // someone noticing the same day and finding out when their shop stops working.
        var brief = reason.Trim();
        // Only the first 80 characters of the reason go into the SMS, to leave room for the link
        // within the SMS cap. The inbox notice carries the full reason.
        if (brief.Length > 80) brief = brief[..80];
        await TextOwnerAsync(ownerId,
            $"বিজনেসি: পেমেন্ট মেলেনি। কারণ: {brief}। আবার জমা দিন: {_appUrl}/billing",
            $"Cytanex: We could not match your payment. Reason: {brief}. Submit again: {_appUrl}/billing", ct);
        await BellOwnerAsync(ownerId, $"subpay:rejected:{payment.Id:N}",
            ("পেমেন্ট মেলানো যায়নি", $"{reason.Trim()} — TrxID দেখে বিলিং থেকে আবার জমা দিন, বা আমাদের কল করুন।"),
            ("We could not match your payment", $"{reason.Trim()} — check the TrxID and submit again from Billing, or call us."), ct);
        // The rejection event reports the entered amount, and no owner when the owner is unknown.
        await conversions.TrackAsync(new ConversionEvent("PaymentRejected", $"rejected.{payment.Id:N}",
            DateTimeOffset.UtcNow, new ConversionSubject(ownerId == Guid.Empty ? null : ownerId), payment.Amount, payment.CurrencyCode,
            new Dictionary<string, string> { ["content_name"] = planName, ["content_type"] = "subscription" }), ct);
        return Map(payment, planName, ownerId);
    }

    async Task<Result<(SubscriptionPayment Payment, string PlanName, Guid OwnerUserId)>>
        RejectCoreAsync(Guid paymentId, Guid reviewerUserId, string reason, CancellationToken ct)
    {
        var payment = await db.SubscriptionPayments.FirstOrDefaultAsync(p => p.Id == paymentId, ct);
        if (payment is null) return Error.NotFound("Payment not found.");
        if (payment.Status == PaymentVerificationStatus.Verified)
            return Error.Conflict("A verified payment cannot be rejected.");
        if (payment.Status == PaymentVerificationStatus.Rejected)
            return Error.Conflict("This payment is already rejected.");

        // Serialise with submissions and verifications on the same account.
        await UnitOfWork.LockDocumentAsync(db, "subacct", payment.SubscriptionId, ct);

        payment.Status = PaymentVerificationStatus.Rejected;
        payment.ReviewedByUserId = reviewerUserId;
        payment.ReviewedAtUtc = DateTimeOffset.UtcNow;
        payment.RejectionReason = reason;

        var sub = await db.Subscriptions.FirstOrDefaultAsync(s => s.Id == payment.SubscriptionId, ct);

        // Stop counting the provisional window from now. The subscription clock has never
        // advanced (it only moves on verified payments), so without this the old window would
        // keep the account open until its deadline.
        if (sub?.ProvisionalUntilUtc is { } windowEnd && windowEnd > payment.ReviewedAtUtc)
            sub.ProvisionalUntilUtc = payment.ReviewedAtUtc;

        // With no other payment waiting to be checked, an active account is cancelled.
        if (sub is { Status: SubscriptionStatus.Active } &&
            !await db.SubscriptionPayments.AnyAsync(p =>
                p.SubscriptionId == sub.Id && p.Id != payment.Id
                && p.Status == PaymentVerificationStatus.Submitted, ct))
            sub.Status = SubscriptionStatus.Cancelled;

        // false releases the coupon redemption instead of consuming it; the wallet reservation and
        // accrual are reversed alongside it.
        await coupons.SettleForPaymentAsync(payment.Id, false, ct);
        await affiliates.ReverseForPaymentAsync(payment.Id, ct);
        var planName = await db.Plans.Where(p => p.Id == payment.PlanId).Select(p => p.Name).FirstOrDefaultAsync(ct) ?? "";
        var ownerId = sub?.OwnerUserId ?? Guid.Empty;
        await db.SaveChangesAsync(ct);
        return Result.Success((payment, planName, ownerId));
    }

    /// <summary>
    /// Reports the verified purchase to conversion tracking, with the owner's stored marketing
    /// identity and contact for matching.
    /// </summary>
    async Task TrackPurchaseAsync(
        SubscriptionPayment payment, Plan plan, Guid ownerUserId, string? email, DateTimeOffset now, CancellationToken ct)
    {
        var identity = await db.MarketingIdentities.AsNoTracking()
            .FirstOrDefaultAsync(x => x.UserId == ownerUserId, ct);
        var phone = await db.AccountProfiles.AsNoTracking()
            .Where(x => x.UserId == ownerUserId).Select(x => x.Phone).FirstOrDefaultAsync(ct);
        // The event id is keyed by the payment, so a repeated report can be matched as the same
        // purchase.
        await conversions.TrackAsync(new ConversionEvent(
            "Purchase", $"purchase.{payment.Id:N}", now,
            new ConversionSubject(ownerUserId, email, phone, identity?.Fbp, identity?.Fbc,
                identity?.UserAgent, identity?.IpAddress, identity?.SourceUrl, identity?.GaClientId),
            // The conversion value is capped at the bill, as the commission is
            // (see the amount check in verification above).
            Math.Min(payment.Amount, payment.ExpectedAmount ?? ExpectedAmount(plan, payment)), payment.CurrencyCode,
            new Dictionary<string, string>
            {
                ["content_name"] = plan.Name,
                ["content_type"] = "subscription",
                ["content_ids"] = CatalogIds.Saas(plan.Code, payment.BillingCycle),
                ["billing_cycle"] = payment.BillingCycle.ToString(),
                ["payment_provider"] = payment.Provider.ToString(),
            }), ct);
    }

    /// <summary>
    /// Inbox notice for the shop OWNER, across every shop they own. A payment event has no shop
    /// context of its own (a subscription belongs to the account, not one shop), so it fans out;
    /// the dedupe key is what keeps fanout from duplicating on retry.
    /// </summary>
    async Task BellOwnerAsync(Guid ownerUserId, string dedupeKey,
        (string Bn, string Body) bn, (string En, string Body) en, CancellationToken ct)
    {
        // A missing owner gets no notice, and a failure here is logged, never thrown, so a
        // committed payment is not reported as failed.
        if (ownerUserId == Guid.Empty) return;
        try
        {
            var locale = await db.AccountProfiles.AsNoTracking()
                .Where(x => x.UserId == ownerUserId).Select(x => x.PreferredLocale).FirstOrDefaultAsync(ct);
            // Any locale not starting with "en", including a missing profile, gets the Bengali
            // text.
            var (title, body) = locale is not null && locale.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? en : bn;
            // Query filters are bypassed because no shop context is set here. Deleted and inactive
            // shops are excluded by hand.
            var shops = await db.Businesses.AsNoTracking().IgnoreQueryFilters()
                .Where(b => b.OwnerUserId == ownerUserId && !b.IsDeleted && b.IsActive)
                .Select(b => b.Id).ToListAsync(ct);
            if (shops.Count == 0) return;
            var existing = await db.UserNotifications.AsNoTracking().IgnoreQueryFilters()
                .Where(n => n.AegisUserId == ownerUserId && n.DedupeKey == dedupeKey && shops.Contains(n.BusinessId))
                .Select(n => n.BusinessId).ToListAsync(ct);
            var now = DateTimeOffset.UtcNow;
            // Only shops that lack this dedupe key get a row, so a retry adds notices just for the
            // shops that were missed before.
            foreach (var shopId in shops.Except(existing))
                db.UserNotifications.Add(new Domain.Notifications.UserNotification
                {
                    BusinessId = shopId, AegisUserId = ownerUserId,
                    Type = Domain.Enums.UserNoticeType.System,
                    Title = title.Length > 256 ? title[..256] : title,
                    Body = body.Length > 1024 ? body[..1024] : body,
                    LinkUrl = "/billing", CreatedAtUtc = now, DedupeKey = dedupeKey,
                });
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Detach the unsaved rows so a later save in the same request doesn't retry them.
            db.ChangeTracker.Entries<Domain.Notifications.UserNotification>()
                .Where(e => e.State == Microsoft.EntityFrameworkCore.EntityState.Added)
                .ToList().ForEach(e => e.State = Microsoft.EntityFrameworkCore.EntityState.Detached);
            log?.LogWarning(ex, "Payment notice to owner {Owner}'s bell failed", ownerUserId);
        }
    }

    async Task TextOwnerAsync(Guid ownerUserId, string bn, string en, CancellationToken ct)
    {
        // SMS is skipped quietly when no sender is configured or there is no owner.
        if (sms is not { IsConfigured: true } || ownerUserId == Guid.Empty) return;
        try
        {
            var profile = await db.AccountProfiles.AsNoTracking()
                .Where(x => x.UserId == ownerUserId)
                .Select(x => new { x.Phone, x.PreferredLocale })
                .FirstOrDefaultAsync(ct);
            if (profile?.Phone is null || string.IsNullOrWhiteSpace(profile.Phone)) return;
            var body = profile.PreferredLocale is not null
                       && profile.PreferredLocale.StartsWith("en", StringComparison.OrdinalIgnoreCase)
                ? en : bn;
            // System-triggered, so it is logged as a system send.
            using var origin = SmsLogScope.Begin(Domain.Messaging.SmsLogSource.Platform, ownerUserId);
            var delivery = await sms.SendAsync(
                new SmsMessage(profile.Phone.Trim(), body.Length > MaxPaymentSmsChars ? body[..MaxPaymentSmsChars] : body), ct);
            if (!delivery.Success)
                log?.LogWarning("Payment SMS to owner {Owner} was not sent: {Error}", ownerUserId, delivery.Error);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log?.LogWarning(ex, "Payment SMS to owner {Owner} failed", ownerUserId);
        }
    }

    async Task<(string Email, string FullName)?> GetOwnerContactAsync(Guid ownerUserId, CancellationToken ct)
    {
        var profile = await db.AccountProfiles.AsNoTracking()
            .Where(x => x.UserId == ownerUserId)
            .Select(x => new { x.Email, x.FullName })
            .FirstOrDefaultAsync(ct);
        if (profile is null || string.IsNullOrWhiteSpace(profile.Email)) return null;
        // The email stands in for the name when the full name is blank; without an email no mail
        // is sent at all.
        return (profile.Email, string.IsNullOrWhiteSpace(profile.FullName) ? profile.Email : profile.FullName);
    }

    internal static SubscriptionPaymentDto Map(
        SubscriptionPayment p, string planName, Guid ownerUserId, string? couponCode = null,
        string? ownerName = null, string? ownerEmail = null, string? businessNames = null, string? reviewedByName = null) =>
        new(p.Id, p.SubscriptionId, p.PlanId, planName, p.BillingCycle, p.Amount, p.CurrencyCode, p.Provider,
            p.SenderMsisdn, p.TrxId, p.ScreenshotUrl, p.Note, p.Status, p.SubmittedAtUtc, p.ReviewedByUserId,
            p.ReviewedAtUtc, p.RejectionReason, ownerUserId, couponCode, p.DiscountAmount,
            p.WalletApplied, p.CreditApplied, ownerName, ownerEmail, businessNames, reviewedByName,
            p.MethodKey, p.MethodLabel);

    /// <summary>
    /// History rows for the admin audit: who owns each payment, their registered email, their
    /// shops, and the verifying operator — resolved in three batched queries, never a join.
    /// </summary>
    async Task<List<SubscriptionPaymentDto>> EnrichAsync(
        IReadOnlyList<(SubscriptionPayment p, string PlanName, Guid OwnerUserId, string? CouponCode)> rows,
        CancellationToken ct)
    {
        // An empty page returns at once and makes no lookups.
        if (rows.Count == 0) return [];
        var ownerIds = rows.Select(r => r.OwnerUserId).Distinct().ToList();
        // One name lookup covers both the owners and the reviewers.
        var names = await users.GetDisplayNamesAsync(
            rows.Select(r => r.OwnerUserId).Concat(rows.Where(r => r.p.ReviewedByUserId is not null)
                .Select(r => r.p.ReviewedByUserId!.Value)).Distinct().ToList(), ct);
        var emails = await users.GetEmailsAsync(ownerIds, ct);
        // Deleted shops are left out, but inactive ones are still listed for the audit.
        var businesses = (await db.Businesses.AsNoTracking().IgnoreQueryFilters()
                .Where(b => ownerIds.Contains(b.OwnerUserId) && !b.IsDeleted).Select(b => new { b.OwnerUserId, b.Name }).ToListAsync(ct))
            .GroupBy(b => b.OwnerUserId)
            .ToDictionary(g => g.Key, g => string.Join(", ", g.Select(b => b.Name)));
        return rows.Select(r => Map(r.p, r.PlanName, r.OwnerUserId, r.CouponCode,
            names.GetValueOrDefault(r.OwnerUserId), emails.GetValueOrDefault(r.OwnerUserId),
            businesses.GetValueOrDefault(r.OwnerUserId),
            r.p.ReviewedByUserId is { } reviewer ? names.GetValueOrDefault(reviewer) : null)).ToList();
    }
}
