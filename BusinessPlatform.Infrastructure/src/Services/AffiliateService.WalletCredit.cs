/*
 * Takes an affiliate's available earnings off a subscription payment by staging a Requested
 * SubscriptionCredit payout row, then marks that row Paid once the payment captures. Neither step
 * saves; both leave changes on the shared context for the caller's SaveChanges, and reservation
 * also bumps the affiliate's timestamp. The rest are shared helpers: a save wrapper that turns
 * concurrency failures into conflict results, applying per-affiliate terms, building and naming
 * referral coupons, input validation, small lookups, and mapping entities to DTOs.
 */
using System.Globalization;
using System.Linq.Expressions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Adapter: the affiliate programme — partners who earn commission on what the platform takes.
/// The entire surface is one <see cref="AppDbContext"/>.
/// </summary>
public sealed partial class AffiliateService : IAffiliateService
{
    private static readonly TimeSpan SettingsTtl = TimeSpan.FromMinutes(5);
    private static readonly AffiliateProgramSettingsDto Defaults = new(
        Enabled: true, CommissionPercent: 20, RecurringCommission: true, RecurringCommissionPercent: 10,
        DiscountPercent: 30, DiscountCycle: null, MinPayoutAmount: 500,
        HoldDays: 90, CookieDays: 7, AutoApprove: true);

    /// <summary>
    /// Takes the affiliate's earnings off a customer's payment, as far as they go. Called while the
    /// payment is being processed — before <c>SaveChanges</c> — so the debit the partner agreed to
    /// accept has to land in the same unit of work as the money it is applied against.
    /// </summary>
    public async Task<Result<decimal>> ReserveWalletCreditAsync(
        Guid userId, Guid paymentId, decimal requested, decimal payable, string currency, CancellationToken ct)
    {
        // Asked for nothing: handing back zero is itself the answer, and finding out the user has
        // no affiliate profile would cost a read to establish something already known.
        if (requested <= 0m) return Result.Success(0m);

        // Loaded tracked, not AsNoTracking, so the timestamp change made further down is written
        // by the caller's SaveChanges.
        var affiliate = await _db.Affiliates.FirstOrDefaultAsync(a => a.UserId == userId, ct);
        if (affiliate is null)
            return Error.Validation("You have no affiliate balance to apply.");

        var terms = await GetSettingsAsync(ct);
        var balance = await GetBalanceAsync(affiliate, terms, ct);

        // A whole taka: this credit settles into a card charge, and BDT moves in whole units there.
        var take = decimal.Round(Math.Min(Math.Min(requested, balance.Available), payable), 0, MidpointRounding.ToZero);
        // The take is the smallest of requested, available and payable, truncated toward zero:
        // requested 700, available 450.8 and payable 1000 give 450. An available balance of 0.6
        // truncates to 0 and ends up here.
        if (take <= 0m)
            return Error.Validation($"You have {balance.Available:0.##} {balance.CurrencyCode} available to apply.");

        // The row's currency comes from the payment's currency argument, not from the balance's
        // currency code.
        _db.AffiliatePayouts.Add(new AffiliatePayout
        {
            AffiliateId = affiliate.Id,
            Amount = take,
            CurrencyCode = currency,
            Method = PayoutMethod.SubscriptionCredit,
            Status = PayoutStatus.Requested,
            RequestedAtUtc = DateTimeOffset.UtcNow,
            SubscriptionPaymentId = paymentId,
            Note = "Applied to a subscription payment."
        });

        // The balance is derived from the ledger, so the only way to prove a second drainer changed it
        // is to change the one value both of them are holding.
        TouchForBalanceChange(affiliate);
        // The result can be less than requested, so the caller must use this figure rather than
        // its own request.
        return Result.Success(take);
    }

    /// <summary>
    /// Clears the reservation once the payment has captured. The row is already counted as debited,
    /// so moving it to <c>Paid</c> is a record-keeping change rather than a second debit.
    /// </summary>
    public async Task SettleWalletCreditAsync(Guid paymentId, CancellationToken ct)
    {
        // The lookup matches only SubscriptionCredit rows that are still Requested, so a second settle for
        // the same payment finds nothing and changes nothing.
        var credit = await _db.AffiliatePayouts.FirstOrDefaultAsync(
            p => p.SubscriptionPaymentId == paymentId && p.Method == PayoutMethod.SubscriptionCredit
                 && p.Status == PayoutStatus.Requested, ct);

        // Finding no row covers both a payment that reserved nothing and one whose credit is
        // already settled.
        if (credit is null) return;

        // These edits are only tracked; they persist when the caller saves.
        credit.Status = PayoutStatus.Paid;
        credit.ProcessedAtUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Sets the timestamp in memory only; it reaches the database with the next SaveChanges on this
    /// context.
    /// </summary>
    private static void TouchForBalanceChange(Affiliate affiliate)
    {
        affiliate.UpdatedAtUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Calls onSaved only after a successful save. A concurrency failure becomes a Conflict result,
    /// and any other exception propagates unchanged.
    /// </summary>
    private async Task<Result<T>> SaveGuardedAsync<T>(Func<Result<T>> onSaved, string conflictMessage, CancellationToken ct)
    {
        try
        {
            await _db.SaveChangesAsync(ct);
            return onSaved();
        }
        catch (DbUpdateConcurrencyException)
        {
            // Detaches every tracked entity, including unrelated pending changes, so nothing stale
            // is retried by a later save on this context.
            _db.ChangeTracker.Clear();
            return Error.Conflict(conflictMessage);
        }
    }

    /// <summary>
    /// Input wins over programme terms where the input is set. A CommissionPercent of 150 becomes
    /// 100, and null falls back to the terms' value. A null recurring percent stays null, with no
    /// programme fallback. A minimum payout of zero or less is stored as null, and null account
    /// fields stay null after trimming.
    /// </summary>
    private void ApplyTerms(Affiliate affiliate, UpsertAffiliateInput input, AffiliateProgramSettingsDto terms)
    {
        affiliate.CommissionPercent = Clamp(input.CommissionPercent ?? terms.CommissionPercent, 0m, 100m);
        affiliate.RecurringCommissionPercent = input.RecurringCommissionPercent is { } recurring
            ? Clamp(recurring, 0m, 100m)
            : null;
        affiliate.RecurringCommission = input.RecurringCommission ?? terms.RecurringCommission;
        affiliate.MinPayoutAmount = input.MinPayoutAmount is { } minimum && minimum > 0m ? minimum : null;
        affiliate.PayoutMethod = input.PayoutMethod;
        affiliate.PayoutAccountNumber = input.PayoutAccountNumber?.Trim();
        affiliate.PayoutAccountName = input.PayoutAccountName?.Trim();
        affiliate.PayoutBankName = input.PayoutBankName?.Trim();
    }

    /// <summary>
    /// The discount value always comes from programme terms, never from the input. The coupon is
    /// active only when the input doesn't switch it off and the affiliate is Approved. Codes are
    /// private, never auto-applied, limited to one use per user and scoped to plans.
    /// </summary>
    private static Coupon BuildAffiliateCoupon(
        Affiliate affiliate, string code, UpsertAffiliateCodeInput? input, AffiliateProgramSettingsDto terms)
    {
        return new Coupon
        {
            Code = code,
            Description = input?.Description?.Trim() ?? "Referral code — " + affiliate.Name,
            Type = CouponType.Percent,
            Value = terms.DiscountPercent,
            AppliesToCycle = input?.AppliesToCycle ?? terms.DiscountCycle,
            ValidUntilUtc = input?.ValidUntilUtc,
            PerUserLimit = 1,
            IsActive = (input?.IsActive ?? true) && affiliate.Status == AffiliateStatus.Approved,
            IsPublic = false,
            AutoApply = false,
            AffiliateId = affiliate.Id,
            AppliesTo = CouponScope.Plans
        };
    }

    /// <summary>
    /// The seed is cut down to uppercase letters and digits. Anything shorter than 3 characters
    /// gets a "BIZ" prefix, so "al" becomes "BIZAL", and anything over 12 is cut to 12. The bare
    /// basis is tried first, then basis1 to basis99, which can mean up to 100 queries.
    /// </summary>
    private async Task<string> UniqueCodeAsync(string seed, CancellationToken ct)
    {
        var basis = new string(seed.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (basis.Length < 3) basis = "BIZ" + basis;
        if (basis.Length > 12) basis = basis.Substring(0, 12);

        for (var suffix = 0; suffix <= 99; suffix++)
        {
            var candidate = suffix == 0 ? basis : $"{basis}{suffix}";
            if (!await _db.Coupons.AnyAsync(c => c.Code == candidate, ct))
                return candidate;
        }

        // After 100 taken candidates, six hex characters from a new GUID are appended, with no
        // further lookup.
        return basis + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
    }

    /// <summary>
    /// Checks run in order and the first failure is returned; null means the code is acceptable.
    /// char.IsLetterOrDigit also accepts non-ASCII Unicode letters and digits.
    /// </summary>
    private static Error? ValidateCodeShape(string code)
    {
        if (code.Length < 3)
            return Error.Validation("A referral code needs at least 3 characters.");
        if (code.Length > 20)
            return Error.Validation("A referral code can be at most 20 characters.");
        if (!code.All(char.IsLetterOrDigit))
            return Error.Validation("Use letters and numbers only — no spaces or symbols.");
        return null;
    }

    /// <summary>
    /// Bkash, Nagad and Rocket check only the digits, so "0171-234-5678" passes as 01712345678.
    /// Other methods need only a non-blank number and name.
    /// </summary>
    private static Error? ValidatePayoutAccount(PayoutMethod method, string? number, string? name)
    {
        if (string.IsNullOrWhiteSpace(number))
            return Error.Validation("Enter the account number to be paid into.");
        if (string.IsNullOrWhiteSpace(name))
            return Error.Validation("Enter the account holder's name.");

        if (method is PayoutMethod.Bkash or PayoutMethod.Nagad or PayoutMethod.Rocket)
        {
            var digits = new string(number.Where(char.IsDigit).ToArray());
            if (digits.Length != 11 || !digits.StartsWith("01"))
                return Error.Validation("Enter a valid Bangladeshi mobile wallet number (e.g. 01712345678).");
        }

        return null;
    }

    /// <summary>
    /// Returns null when the user has no affiliate profile.
    /// </summary>
    private Task<Guid?> AffiliateIdForUserAsync(Guid userId, CancellationToken ct)
    {
        return _db.Affiliates.AsNoTracking()
            .Where(a => a.UserId == userId)
            .Select(a => (Guid?)a.Id)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// The primary code is the affiliate's earliest-created coupon, whatever its active state; null
    /// if it has none.
    /// </summary>
    private Task<string?> PrimaryCodeAsync(Guid affiliateId, CancellationToken ct)
    {
        return _db.Coupons.AsNoTracking()
            .Where(c => c.AffiliateId == affiliateId)
            .OrderBy(c => c.CreatedAtUtc)
            .Select(c => c.Code)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Redemptions in every status except Reversed count as used.
    /// </summary>
    private Task<int> RedeemedCountAsync(Guid couponId, CancellationToken ct)
    {
        return _db.CouponRedemptions.CountAsync(
            r => r.CouponId == couponId && r.Status != CouponRedemptionStatus.Reversed, ct);
    }

    /// <summary>
    /// Currency is taken from the first plan by display order, or "BDT" when there are no plans.
    /// </summary>
    private async Task<string> CurrencyAsync(CancellationToken ct)
    {
        return await _db.Plans.AsNoTracking()
            .OrderBy(p => p.DisplayOrder)
            .Select(p => p.CurrencyCode)
            .FirstOrDefaultAsync(ct) ?? "BDT";
    }

    private static DateOnly TodayInBusinessZone() => PlatformClock.Today();

    private static DateOnly DayOf(DateTimeOffset instant) => PlatformClock.DayOf(instant);

    /// <summary>
    /// Bounds are inclusive: a value equal to min or max is returned as it is.
    /// </summary>
    private static decimal Clamp(decimal value, decimal min, decimal max)
    {
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    /// <summary>
    /// Writes up to four decimals with a culture-independent point and drops trailing zeros, so
    /// 12.50 becomes "12.5".
    /// </summary>
    private static string Str(decimal value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// A null code normalizes to an empty string rather than throwing.
    /// </summary>
    private static string Normalize(string? code) => (code ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Reports the normalized page and size so empty pages echo the same paging as filled ones.
    /// </summary>
    private static PagedResult<T> Empty<T>(PageRequest page) =>
        new(Array.Empty<T>(), 0, page.NormalizedPage, page.NormalizedSize);

    private static AffiliateDto Map(Affiliate a, string? primaryCode) => new(
        a.Id, a.UserId, a.Name, a.Email, a.Phone, a.Note, a.Status, a.StatusReason, a.ApprovedAtUtc,
        a.CommissionPercent, a.RecurringCommission, a.MinPayoutAmount, a.RecurringCommissionPercent,
        a.PayoutMethod, a.PayoutAccountNumber, a.PayoutAccountName, a.PayoutBankName, primaryCode, a.CreatedAtUtc);

    private static AffiliateCodeDto MapCode(Coupon c, int redeemed) => new(
        c.Id, c.Code, c.Description, c.Type, c.Value, c.AppliesToCycle, c.IsActive, c.ValidUntilUtc, redeemed, c.CreatedAtUtc);

    /// <summary>
    /// The matured flag is derived: Accrued with MaturesAtUtc at or before now. Passing now in lets
    /// one list judge every row against the same instant.
    /// </summary>
    private static AffiliateCommissionDto MapCommission(
        AffiliateCommission c, string? affiliateName, string? customerEmail, DateTimeOffset now) => new(
        c.Id, c.AffiliateId, affiliateName, c.SubscriptionPaymentId, c.CustomerUserId, customerEmail,
        c.BaseAmount, c.Percent, c.Amount, c.CurrencyCode, c.Status, c.MaturesAtUtc,
        c.Status == CommissionStatus.Accrued && c.MaturesAtUtc <= now, c.CreatedAtUtc, c.DesktopLicensePaymentId);

    private static AffiliatePayoutDto MapPayout(AffiliatePayout p, string? affiliateName) => new(
        p.Id, p.AffiliateId, affiliateName, p.Amount, p.CurrencyCode, p.Method, p.AccountNumber, p.AccountName,
        p.BankName, p.Status, p.RequestedAtUtc, p.ProcessedAtUtc, p.TrxId, p.Note, p.RejectionReason);

    private readonly record struct Totals(
        int Referrals, int Converted, decimal Lifetime, decimal Matured, decimal Withdrawn, decimal Paid, int Clicks);
}
