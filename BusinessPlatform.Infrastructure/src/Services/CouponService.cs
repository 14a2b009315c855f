/*
 * Manages discount codes: admin create, update and listing, public listings, and two checkout
 * paths. One path handles subscription plans by billing cycle; the other handles lifetime licences
 * by plan code and product. Each checkout path runs an Evaluate method that checks the code
 * against plan, validity window, scope, minimum purchase and usage limits, then ComputeDiscount
 * turns the coupon into a rounded absolute amount. The Redeem methods take a lock on the coupon,
 * evaluate again and add a Pending CouponRedemption to the shared context without saving. The
 * matching Settle method later moves that row to Confirmed or Cancelled, again without saving, so
 * persisting every change is left to whoever owns the context.
 */
using System.Linq.Expressions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Desktop;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Coupon/promo codes (SuperAdmin CRUD + customer redeem).
///
/// Redemptions are counted with <see cref="Holding"/>: a <em>confirmed</em> redemption and a pending plan
/// redemption always count, while a <em>pending</em> desktop-licence redemption counts only while
/// recent — so an abandoned checkout releases the seat. Redeeming also records the buyer's phone
/// (desktop licences) so the same person can't reuse a per-user code under a fresh name.
/// </summary>
public sealed class CouponService : ICouponService
{
    /// <summary>How long an unpaid pending desktop-licence redemption reserves a seat.</summary>
    private static readonly TimeSpan PendingLicenceHold = TimeSpan.FromHours(48);

    /// <summary>
    /// Shared with the caller: Redeem and Settle only stage changes here, so they persist only when
    /// the caller calls SaveChangesAsync.
    /// </summary>
    private readonly AppDbContext _db;

    public CouponService(AppDbContext db) => _db = db;

    /// <summary>Usage counts never include cancelled (unpaid) redemption attempts.</summary>
    private static Expression<Func<CouponRedemption, bool>> Holding(Guid couponId)
    {
        // The cutoff is computed once in C#, so the expression captures a constant. For example,
        // at 12:00 UTC, pending licence rows created at or after 12:00 UTC two days earlier still
        // hold a seat.
        var holdSince = DateTimeOffset.UtcNow - PendingLicenceHold;
        // A pending row with no licence order (a plan redemption) counts at any age, a pending
        // licence row counts only from holdSince on, and Cancelled rows never count. EF Core
        // translates the expression to SQL when it is passed to CountAsync.
        return r => r.CouponId == couponId
            && (r.Status == CouponRedemptionStatus.Confirmed
                || (r.Status == CouponRedemptionStatus.Pending
                    && (r.DesktopLicensePaymentId == null || r.CreatedAtUtc >= holdSince)));
    }

    /// <summary>Canonical 880-prefixed key for a buyer phone.</summary>
    private static string? BuyerKey(string? phone) => Msisdn.Normalize(phone);

    /// <summary>Active-window check shared by public previews and redemption.</summary>
    private static Error? WindowError(Coupon coupon, DateTimeOffset now)
    {
        // Both bounds are inclusive, so now equal to ValidFromUtc or ValidUntilUtc passes. A null
        // bound leaves that side open.
        if (coupon.ValidFromUtc is { } from && now < from) return Error.Validation("This coupon is not active yet.");
        if (coupon.ValidUntilUtc is { } until && now > until) return Error.Validation("This coupon has expired.");
        return null;
    }

    // ---------- admin CRUD ----------

    public async Task<IReadOnlyList<CouponDto>> ListAsync(CancellationToken ct)
    {
        // Newest first. CouponDto carries the Redeemed count, counted like Holding() does.
        var holdSince = DateTimeOffset.UtcNow - PendingLicenceHold;
        // One query returns each coupon with its plan name (from a correlated subquery) and its
        // Redeemed count (from the Redemptions navigation), so there is no round trip per coupon.
        // The count predicate is Holding's status and hold-window test written inline.
        var rows = await _db.Coupons
            .AsNoTracking()
            .OrderByDescending(c => c.CreatedAtUtc)
            .Select(c => new { Coupon = c, PlanName = c.AppliesToPlanId == null ? null : _db.Plans
                    .AsNoTracking().Where(p => p.Id == c.AppliesToPlanId).Select(p => p.Name).FirstOrDefault(),
                Redeemed = c.Redemptions.Count(r => r.Status == CouponRedemptionStatus.Confirmed
                    || (r.Status == CouponRedemptionStatus.Pending
                        && (r.DesktopLicensePaymentId == null || r.CreatedAtUtc >= holdSince))) })
            .ToListAsync(ct);

        // Mapping to CouponDto runs in memory on the rows already loaded.
        return rows
            .Select(r => Map(r.Coupon, r.PlanName, r.Redeemed))
            .ToList();
    }

    /// <summary>
    /// Public, non-affiliate coupons the buyer can pick during signup or an upgrade — the safe view
    /// (no usage data): every active public code that isn't fully redeemed. Cheap enough to fetch
    /// whole; the client filters to coupons the chosen plan/cycle actually accepts.
    /// </summary>
    public async Task<IReadOnlyList<PublicCouponDto>> ListPublicAsync(CancellationToken ct)
    {
        // Same cutoff as Holding, so pending licence redemptions older than 48 hours free their
        // seat in this list.
        var holdSince = DateTimeOffset.UtcNow - PendingLicenceHold;
        // Active, public and non-affiliate filters run in SQL, while the cap test below runs after
        // loading.
        var rows = await _db.Coupons
            .AsNoTracking()
            .Where(c => c.IsActive && c.IsPublic && c.AffiliateId == null)
            .OrderByDescending(c => c.CreatedAtUtc)
            .Select(c => new
            {
                Coupon = c,
                PlanName = c.AppliesToPlanId == null ? null : _db.Plans
                    .AsNoTracking().Where(p => p.Id == c.AppliesToPlanId).Select(p => p.Name).FirstOrDefault(),
                Redeemed = c.Redemptions.Count(r => r.Status == CouponRedemptionStatus.Confirmed
                    || (r.Status == CouponRedemptionStatus.Pending
                        && (r.DesktopLicensePaymentId == null || r.CreatedAtUtc >= holdSince))),
            })
            .ToListAsync(ct);

        // A null MaxRedemptions compares against int.MaxValue, so uncapped codes always stay. A
        // code with cap 10 and 10 holding redemptions is dropped, while one with 9 is kept.
        return rows
            .Where(r => r.Redeemed < (r.Coupon.MaxRedemptions ?? int.MaxValue))
            .Select(r => new PublicCouponDto(r.Coupon.Code, r.Coupon.Description, r.Coupon.Type, r.Coupon.Value,
                r.Coupon.MaxDiscountAmount, r.Coupon.MinPurchaseAmount, r.Coupon.AppliesToCycle,
                r.Coupon.AppliesToPlanId, r.PlanName, r.Coupon.ValidUntilUtc, r.Coupon.AutoApply, r.Coupon.AppliesTo))
            .ToList();
    }

    /// <summary>
    /// Validates the input, normalizes the code and rejects a duplicate code, then saves the new
    /// coupon and returns it with a zero Redeemed count.
    /// </summary>
    public async Task<Result<CouponDto>> CreateAsync(UpsertCouponInput input, CancellationToken ct)
    {
        // Validate returns only the first failing rule, and the Error becomes a failed Result
        // through the return type.
        if (Validate(input) is { } error) return error;

        // Codes are stored trimmed and uppercased, so " save10 " and "SAVE10" both become "SAVE10"
        // and clash.
        var code = Normalize(input.Code);
        // The duplicate test runs on the normalized code, so any case variant of an existing code
        // returns Conflict.
        if (await _db.Coupons.AnyAsync(c => c.Code == code, ct))
            return Error.Conflict($"A coupon with code '{code}' already exists.");

        var coupon = new Coupon { Code = code };
        Apply(coupon, input);
        _db.Coupons.Add(coupon);
        await _db.SaveChangesAsync(ct);

        // The plan name is read after saving, and Redeemed is 0 because a new coupon has no
        // redemptions.
        var planName = await PlanNameAsync(coupon.AppliesToPlanId, ct);
        return Result.Success(Map(coupon, planName, redeemed: 0));
    }

    public async Task<Result<CouponDto>> UpdateAsync(Guid id, UpsertCouponInput input, CancellationToken ct)
    {
        if (Validate(input) is { } error) return error;

        // Coupons with an AffiliateId are excluded, so editing one returns NotFound.
        var coupon = await _db.Coupons.FirstOrDefaultAsync(c => c.Id == id && c.AffiliateId == null, ct);
        if (coupon is null) return Error.NotFound("Coupon not found.");

        var code = Normalize(input.Code);
        // The uniqueness query runs only when the code actually changes, and it skips this
        // coupon's own row.
        if (coupon.Code != code && await _db.Coupons.AnyAsync(c => c.Code == code && c.Id != id, ct))
            return Error.Conflict($"A coupon with code '{code}' already exists.");

        coupon.Code = code;
        Apply(coupon, input);
        await _db.SaveChangesAsync(ct);

        // Here Redeemed counts every redemption whose status is not Cancelled, with no hold window
        // applied.
        var redeemed = await _db.CouponRedemptions.CountAsync(r => r.CouponId == id
            && r.Status != CouponRedemptionStatus.Cancelled, ct);
        var planName = await PlanNameAsync(coupon.AppliesToPlanId, ct);
        return Result.Success(Map(coupon, planName, redeemed));
    }

    /// <summary>
    /// Lists all redemptions of one coupon in every status, newest first. Email is "" when
    /// OwnerUserId is null (licence redemptions) or no profile row matches.
    /// </summary>
    public async Task<IReadOnlyList<CouponRedemptionDto>> ListRedemptionsAsync(Guid couponId, CancellationToken ct)
    {
        // Owner contact comes from a subquery (Identity ids aren't a mapped navigation).
        return await _db.CouponRedemptions.AsNoTracking()
            .Where(r => r.CouponId == couponId)
            .OrderByDescending(r => r.CreatedAtUtc)
            .Select(r => new CouponRedemptionDto(
                r.Id,
                r.CouponId,
                r.Coupon!.Code,
                r.OwnerUserId,
                r.OwnerUserId == null ? ""
                    : _db.AccountProfiles.Where(u => u.UserId == r.OwnerUserId)
                        .Select(u => u.Email).FirstOrDefault() ?? "",
                r.SubscriptionPaymentId,
                r.DiscountAmount,
                r.Status,
                r.CreatedAtUtc,
                r.DesktopLicensePaymentId,
                r.BuyerPhone))
            .ToListAsync(ct);
    }

    // ---------- plan checkout ----------

    public async Task<CouponPreviewDto> PreviewAsync(Guid ownerUserId, string? code, Guid planId,
        BillingCycle cycle, CancellationToken ct)
    {
        // A failure never throws; it returns a not-valid preview with the error message, a
        // discount of 0 and a final price equal to the base. The base is 0 when the plan was not
        // found.
        var (result, baseAmount) = await EvaluateAsync(ownerUserId, code, planId, cycle, ct);
        if (!result.IsSuccess)
            return new CouponPreviewDto(false, result.Error!.Message, Normalize(code ?? ""), baseAmount, 0, baseAmount);

        var coupon = result.Value!;
        // For example, a 10% code on a base of 1500 gives a discount of 150 and a final price of
        // 1350.
        var discount = ComputeDiscount(coupon, baseAmount);
        return new CouponPreviewDto(true, null, coupon.Code, baseAmount, discount, baseAmount - discount);
    }

    /// <summary>
    /// Locks the coupon, evaluates it again and stages a Pending redemption tied to the
    /// subscription payment, then returns the discount for the caller to apply.
    /// </summary>
    public async Task<Result<decimal>> RedeemAsync(Guid ownerUserId, string? code, Guid planId,
        BillingCycle cycle, Guid paymentId, CancellationToken ct)
    {
        // Serialize redemptions of the same code across owners: without this, concurrent checkouts
        // all pass EvaluateAsync's limit count before any of them inserts, and cap / per-user limits
        // silently overshoot. Only locks inside a transaction (the checkout path).
        var normalized = Normalize(code ?? "");
        // The id is read without tracking. An unknown code skips the lock and is then reported by
        // EvaluateAsync.
        var couponId = await _db.Coupons.AsNoTracking().Where(c => c.Code == normalized)
            .Select(c => (Guid?)c.Id).FirstOrDefaultAsync(ct);
        // The lock is taken only when a transaction is open; with no transaction, evaluation runs
        // without it.
        if (couponId is { } cid && _db.Database.CurrentTransaction is not null)
            await UnitOfWork.LockDocumentAsync(_db, "coupon", cid, ct);

        // Evaluation runs after the lock, so its counts include rows committed by a competing
        // checkout that held the lock first.
        var (result, baseAmount) = await EvaluateAsync(ownerUserId, code, planId, cycle, ct);
        if (!result.IsSuccess) return result.Error!;

        var coupon = result.Value!;
        var discount = ComputeDiscount(coupon, baseAmount);
        // This row is staged, not saved. With no DesktopLicensePaymentId, Holding counts it at any
        // age until it is settled.
        _db.CouponRedemptions.Add(new CouponRedemption
        {
            CouponId = coupon.Id,
            OwnerUserId = ownerUserId,
            SubscriptionPaymentId = paymentId,
            DiscountAmount = discount,
            Status = CouponRedemptionStatus.Pending,
        });
        return Result.Success(discount);
    }

    /// <summary>
    /// Does nothing when the payment has no Pending redemption (no coupon, or already settled), so
    /// calling it again is harmless. The status change is saved by the caller.
    /// </summary>
    public async Task SettleForPaymentAsync(Guid paymentId, bool confirmed, CancellationToken ct)
    {
        var redemption = await _db.CouponRedemptions
            .FirstOrDefaultAsync(r => r.SubscriptionPaymentId == paymentId && r.Status == CouponRedemptionStatus.Pending, ct);
        if (redemption is null) return;
        redemption.Status = confirmed ? CouponRedemptionStatus.Confirmed : CouponRedemptionStatus.Cancelled;
    }

    // ---------- desktop licence (delisted plan) ----------

    public async Task<CouponPreviewDto> PreviewLicenceAsync(string? code, string planCode, string product,
        CancellationToken ct)
    {
        // The quote path has no buyer phone or email, and forOrder false skips the per-user and
        // own-referral checks.
        var (result, baseAmount) = await EvaluateLicenceAsync(code, planCode, product, null, null, forOrder: false, ct);
        // A failure reports 0 for base, discount and final price, unlike PreviewAsync, which keeps
        // the base.
        if (!result.IsSuccess)
            return new CouponPreviewDto(false, result.Error!.Message, Normalize(code ?? ""), 0, 0, 0);
        // For example, a flat 500 code on a price of 4000 shows a discount of 500 and a final
        // price of 3500.
        var discount = ComputeDiscount(result.Value!, baseAmount);
        return new CouponPreviewDto(true, null, result.Value!.Code, baseAmount, discount, baseAmount - discount);
    }

    /// <summary>
    /// Locks the coupon, requires a valid mobile number, runs full order validation, then stages a
    /// Pending redemption keyed to the licence order and the buyer's normalized phone.
    /// </summary>
    public async Task<Result<LicenceCouponApplied>> RedeemLicenceAsync(string? code, string planCode,
        string product, string? buyerPhone, string? buyerEmail, Guid orderId, CancellationToken ct)
    {
        // Same concurrency guard as RedeemAsync: serialize redemptions of one code.
        var normalized = Normalize(code ?? "");
        var couponId = await _db.Coupons.AsNoTracking().Where(c => c.Code == normalized)
            .Select(c => (Guid?)c.Id).FirstOrDefaultAsync(ct);
        // This lock is taken whenever the code exists, with no check for an open transaction.
        if (couponId is { } cid)
            await UnitOfWork.LockDocumentAsync(_db, "coupon", cid, ct);

        // A lifetime-licence offer is claimed by the buyer themselves, so the phone number is required —
        // it both fingerprints the person (and enforces the per-user limit) and ties the discount to a
        // real buyer. (Monthly plans don't go through here, so this doesn't affect them.)
        if (!Msisdn.IsValidBdMobile(BuyerKey(buyerPhone)))
            return Error.Validation("Enter a valid mobile number (01XXXXXXXXX) to use an offer code.");

        // Both phone and email are passed so that the per-user and own-referral checks can run.
        var (result, baseAmount) = await EvaluateLicenceAsync(code, planCode, product, buyerPhone, buyerEmail,
            forOrder: true, ct);
        if (!result.IsSuccess) return result.Error!;

        var coupon = result.Value!;
        var discount = ComputeDiscount(coupon, baseAmount);
        // The normalized phone is stored, so later per-user counts match however the buyer formats
        // the number.
        _db.CouponRedemptions.Add(new CouponRedemption
        {
            CouponId = coupon.Id,
            DesktopLicensePaymentId = orderId,
            BuyerPhone = BuyerKey(buyerPhone),
            DiscountAmount = discount,
            Status = CouponRedemptionStatus.Pending,
        });
        // AffiliateId is returned alongside the discount; it is null for non-affiliate codes.
        return Result.Success(new LicenceCouponApplied(coupon.Id, coupon.Code, discount, coupon.AffiliateId));
    }

    /// <summary>
    /// Same pattern as SettleForPaymentAsync, matched on the licence order id instead of the
    /// subscription payment.
    /// </summary>
    public async Task SettleForLicenceOrderAsync(Guid orderId, bool confirmed, CancellationToken ct)
    {
        var redemption = await _db.CouponRedemptions
            .FirstOrDefaultAsync(r => r.DesktopLicensePaymentId == orderId && r.Status == CouponRedemptionStatus.Pending, ct);
        if (redemption is null) return;
        redemption.Status = confirmed ? CouponRedemptionStatus.Confirmed : CouponRedemptionStatus.Cancelled;
    }

    /// <summary>
    /// For each requested plan, finds the single best public offer per product and keys the lists
    /// by plan code.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<LicenceOfferDto>>> PublicLicenceOffersAsync(
        IReadOnlyCollection<Guid> planIds, CancellationToken ct)
    {
        var offers = new Dictionary<string, IReadOnlyList<LicenceOfferDto>>();
        // An empty input returns an empty dictionary without querying.
        if (planIds.Count == 0) return offers;

        var now = DateTimeOffset.UtcNow;
        var holdSince = now - PendingLicenceHold;

        // Only codes a licence buyer could still use: active, licence-scoped, non-affiliate, inside the
        // validity window, and (when capped) not fully redeemed — counted like Holding() does so a
        // cancelled/expired checkout releases the seat. Public, so this is the safe view (no usage data).
        var rows = await _db.Coupons.AsNoTracking()
            .Where(c => c.IsActive && c.IsPublic && c.AffiliateId == null
                && (c.AppliesTo & CouponScope.Licences) != 0
                && (c.ValidFromUtc == null || c.ValidFromUtc <= now)
                && (c.ValidUntilUtc == null || c.ValidUntilUtc >= now))
            .Select(c => new
            {
                Coupon = c,
                Redeemed = c.Redemptions.Count(r => r.Status == CouponRedemptionStatus.Confirmed
                    || (r.Status == CouponRedemptionStatus.Pending
                        && (r.DesktopLicensePaymentId == null || r.CreatedAtUtc >= holdSince))),
            })
            .ToListAsync(ct);

        // The cap filter runs in memory on the counts computed by the query.
        var coupons = rows.Where(c => c.Redeemed < (c.Coupon.MaxRedemptions ?? int.MaxValue))
            .Select(c => c.Coupon).ToList();
        // With no usable coupons there is nothing to advertise, so the plan query is skipped.
        if (coupons.Count == 0) return offers;

        // Ids with no matching plan row simply produce no entry.
        var plans = await _db.Plans.AsNoTracking().Where(p => planIds.Contains(p.Id)).ToListAsync(ct);

        foreach (var plan in plans)
        {
            var perProduct = new List<LicenceOfferDto>();
            // Each of the three product keys is priced separately for the plan.
            foreach (var product in new[] { "desktop", "mobile", "combo" })
            {
                var price = DesktopLicenseSalesService.PriceOf(plan, product);
                // A price of zero or less means the plan does not sell that product, so it gets no
                // offer.
                if (price <= 0) continue;

                // Biggest discount wins (tie → code order, deterministic). Only discounts that leave
                // something to pay are advertised, matching what EvaluateLicenceAsync accepts.
                var best = coupons
                    .Where(c => (c.AppliesToPlanId is null || c.AppliesToPlanId == plan.Id)
                        && (c.MinPurchaseAmount is null || price >= c.MinPurchaseAmount))
                    .Select(c => new { c.Code, c.ValidUntilUtc, Discount = ComputeDiscount(c, price) })
                    .Where(x => x.Discount > 0 && x.Discount < price)
                    .OrderByDescending(x => x.Discount)
                    .ThenBy(x => x.Code, StringComparer.Ordinal)
                    .FirstOrDefault();
                // The biggest-discount rule works like this: at a price of 1000, a 10% code capped
                // at 80 gives 80, while a flat 100 code gives 100 and wins. A flat 1000 code gives
                // a discount equal to the price and is excluded.
                if (best is null) continue;

                perProduct.Add(new LicenceOfferDto(product, best.Code, best.Discount, price - best.Discount,
                    best.ValidUntilUtc));
            }
            // Plans whose products all lack a qualifying offer are left out of the dictionary.
            if (perProduct.Count > 0) offers[plan.Code] = perProduct;
        }
        return offers;
    }

    /// <summary>
    /// Full validation for a licence coupon. <paramref name="forOrder"/> switches on the per-user and
    /// affiliate-conflict checks, which need the concrete buyer phone the order path supplies (the
    /// quote path has none) — <paramref name="buyerEmail"/> additionally catches the registered
    /// referrer typing their own email.
    /// </summary>
    private async Task<(Result<Coupon> Result, decimal BaseAmount)> EvaluateLicenceAsync(
        string? code, string planCode, string product, string? buyerPhone, string? buyerEmail,
        bool forOrder, CancellationToken ct)
    {
        // The plan is matched on the trimmed, lowercased code, and a null planCode becomes "".
        var wanted = (planCode ?? "").Trim().ToLowerInvariant();
        var plan = await _db.Plans.AsNoTracking().FirstOrDefaultAsync(
            p => p.Code == wanted && p.IsActive, ct);
        // A missing plan or an unknown product gives a price of 0, which the next check rejects.
        var price = (plan is not null && DesktopProducts.IsKnown(product))
            ? DesktopLicenseSalesService.PriceOf(plan, product)
            : 0m;
        if (plan is null || price <= 0)
            return (Error.Validation("This plan is not sold that way."), 0m);

        var normalized = Normalize(code ?? "");
        // A code that is blank after trimming fails here, before any coupon lookup.
        if (normalized.Length == 0)
            return (Error.Validation("Enter an offer code."), price);

        var coupon = await _db.Coupons.AsNoTracking().FirstOrDefaultAsync(c => c.Code == normalized, ct);
        // A coupon is rejected unless it exists, is active and has the Licences bit set in
        // AppliesTo.
        if (coupon is null || !coupon.IsActive || (coupon.AppliesTo & CouponScope.Licences) == 0)
            return (Error.NotFound("This offer code is not valid on a lifetime licence."), price);

        // Referral conflict: a registered affiliate may not use their own username as an offer code — by
        // phone, or by email.
        var buyer = BuyerKey(buyerPhone);
        // This check runs only on the order path and only for affiliate-owned codes.
        if (forOrder && coupon.AffiliateId is { } affiliateId)
        {
            var owner = await _db.Affiliates.AsNoTracking().Where(a => a.Id == affiliateId)
                .Select(a => new { a.Phone, a.Email }).FirstOrDefaultAsync(ct);
            var buyerEmailKey = buyerEmail?.Trim();
            // Phones are compared after normalization, and emails are compared trimmed and
            // case-insensitively. If the affiliate row is missing, the check is skipped.
            if (owner is not null &&
                ((buyer is not null && BuyerKey(owner.Phone) == buyer) ||
                 (!string.IsNullOrEmpty(buyerEmailKey) && string.Equals(owner.Email?.Trim(), buyerEmailKey, StringComparison.OrdinalIgnoreCase))))
                return (Error.Validation("You can't use your own referral code."), price);
        }

        // Same inclusive window as the plan path.
        if (WindowError(coupon, DateTimeOffset.UtcNow) is { } windowError)
            return (windowError, price);

        if (coupon.AppliesToPlanId is { } scopedPlan && scopedPlan != plan.Id)
            return (Error.Validation("This code does not apply to the selected plan."), price);

        if (coupon.MinPurchaseAmount is { } minPurchase && price < minPurchase)
            return (Error.Validation($"This code needs a minimum purchase of {minPurchase:0.##} {plan.CurrencyCode}."), price);

        // A discount that leaves nothing to pay (or gives nothing) is refused — an oversized offer
        // must not create a checkout that can never be paid.
        var discount = ComputeDiscount(coupon, price);
        // For example, a flat 1500 code on a 1500 licence is clamped to 1500, equal to the price,
        // and refused; a 0% result is refused too.
        if (discount >= price || discount <= 0)
            return (Error.Validation("This code cannot be used on this licence."), price);

        // The cap counts with Holding. For example, with cap 5, three confirmed rows, one pending
        // plan row and two pending licence rows of which one is three days old, the count is 3 + 1
        // + 1 = 5, so the code is full.
        if (coupon.MaxRedemptions is { } cap &&
            await _db.CouponRedemptions.CountAsync(Holding(coupon.Id), ct) >= cap)
            return (Error.Conflict("This offer code has been fully used.", null), price);

        // The per-user limit counts only Confirmed rows with this phone, so pending orders from
        // the same phone do not count toward it.
        if (forOrder && coupon.PerUserLimit is { } perUser && buyer is not null &&
            await _db.CouponRedemptions.CountAsync(r => r.CouponId == coupon.Id && r.BuyerPhone == buyer
                && r.Status == CouponRedemptionStatus.Confirmed, ct) >= perUser)
            return (Error.Conflict("This offer code has already been used with this phone number.", null), price);

        return (Result.Success(coupon), price);
    }

    // ---------- shared evaluation ----------

    private async Task<(Result<Coupon> Result, decimal BaseAmount)> EvaluateAsync(
        Guid ownerUserId, string? code, Guid planId, BillingCycle cycle, CancellationToken ct)
    {
        // An inactive plan is treated the same as a missing one, with a base amount of 0.
        var plan = await _db.Plans.AsNoTracking().FirstOrDefaultAsync(p => p.Id == planId && p.IsActive, ct);
        if (plan is null) return (Error.NotFound("Selected plan not found or is not available."), 0m);

        // The base price depends on the chosen billing cycle.
        var baseAmount = BillingCycles.PriceOf(plan, cycle);
        var normalized = Normalize(code ?? "");
        if (normalized.Length == 0)
            return (Error.Validation("Enter a coupon code."), baseAmount);

        var coupon = await _db.Coupons.AsNoTracking().FirstOrDefaultAsync(c => c.Code == normalized, ct);
        if (coupon is null || !coupon.IsActive)
            return (Error.NotFound("This coupon code is not valid."), baseAmount);

        // Referral conflict: an affiliate may not redeem their own code.
        if (coupon.AffiliateId is { } affiliateId &&
            await _db.Affiliates.AsNoTracking().AnyAsync(a => a.Id == affiliateId && a.UserId == ownerUserId, ct))
            return (Error.Validation("You can't use your own referral code."), baseAmount);

        // The scope check comes after the referral check, so an own-referral code reports that
        // message first.
        if ((coupon.AppliesTo & CouponScope.Plans) == 0)
            return (Error.Validation("This code is for lifetime licences, not monthly plans."), baseAmount);

        // The window is checked against the current UTC time.
        if (WindowError(coupon, DateTimeOffset.UtcNow) is { } windowError)
            return (windowError, baseAmount);

        // The error names the required cycle using its lowercased enum name.
        if (coupon.AppliesToCycle is { } scopedCycle && scopedCycle != cycle)
            return (Error.Validation($"This coupon applies to {scopedCycle.ToString().ToLowerInvariant()} billing only."), baseAmount);

        if (coupon.AppliesToPlanId is { } scopedPlan && scopedPlan != planId)
            return (Error.Validation("This coupon does not apply to the selected plan."), baseAmount);

        if (coupon.MinPurchaseAmount is { } minPurchase && baseAmount < minPurchase)
            return (Error.Validation($"This coupon needs a minimum purchase of {minPurchase:0.##} {plan.CurrencyCode}."), baseAmount);

        // The cap here counts every non-cancelled redemption, with no hold window applied.
        if (coupon.MaxRedemptions is { } cap &&
            await _db.CouponRedemptions.CountAsync(r => r.CouponId == coupon.Id
                && r.Status != CouponRedemptionStatus.Cancelled, ct) >= cap)
            return (Error.Conflict("This coupon has been fully redeemed.", null), baseAmount);

        // The per-user count is keyed on owner id and includes Pending rows, so an unsettled
        // checkout already uses up the user's allowance.
        if (coupon.PerUserLimit is { } perUser &&
            await _db.CouponRedemptions.CountAsync(r => r.CouponId == coupon.Id && r.OwnerUserId == ownerUserId
                && r.Status != CouponRedemptionStatus.Cancelled, ct) >= perUser)
            return (Error.Conflict("You have already used this coupon.", null), baseAmount);

        return (Result.Success(coupon), baseAmount);
    }

    /// <summary>Absolute discount for a base amount (percent codes clamp to the cap and the amount).</summary>
    private static decimal ComputeDiscount(Coupon coupon, decimal baseAmount)
    {
        // Percent codes scale the base amount, for example 15% of 2500 is 375; fixed codes use
        // Value as it stands.
        var discount = coupon.Type == CouponType.Percent
            ? baseAmount * coupon.Value / 100m
            : coupon.Value;

        // Apply clears MaxDiscountAmount for non-percent types, so in practice only percent codes
        // are capped.
        if (coupon.MaxDiscountAmount is { } cap && discount > cap) discount = cap;
        // A discount never exceeds the base amount: a flat 500 on a base of 300 gives 300.
        if (discount > baseAmount) discount = baseAmount;
        // A negative result becomes 0; otherwise it is rounded to whole units with midpoints away
        // from zero, so 15% of 999 = 149.85 becomes 150.
        return discount < 0 ? 0 : Math.Round(discount, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Checks run in order and the first failure is returned, so the order decides which message an
    /// admin sees.
    /// </summary>
    private static Error? Validate(UpsertCouponInput input)
    {
        if (string.IsNullOrWhiteSpace(input.Code)) return Error.Validation("Coupon code is required.");
        if (input.Value <= 0) return Error.Validation("Discount value must be greater than zero.");
        if (input.Type == CouponType.Percent && input.Value > 100m)
            return Error.Validation("Percent discount cannot exceed 100.");
        // The pattern matches only a non-null value, so a null cap (uncapped) passes.
        if (input.MaxDiscountAmount is <= 0) return Error.Validation("Capped amount must be greater than zero.");
        if (input.MinPurchaseAmount is < 0) return Error.Validation("Minimum purchase cannot be negative.");
        // Only the three named scope values pass; any other value is rejected.
        if (input.AppliesTo is not (CouponScope.Plans or CouponScope.Licences or CouponScope.Both))
            return Error.Validation("Choose what the coupon applies to: plans, lifetime licences, or both.");
        // A window whose end equals its start is rejected; a window with only one bound set is
        // accepted.
        if (input.ValidFromUtc is { } from && input.ValidUntilUtc is { } until && until <= from)
            return Error.Validation("Coupon expiry must be after its start date.");
        return null;
    }

    /// <summary>
    /// Calling this with null throws on Trim, which is why callers pass code ?? "".
    /// </summary>
    private static string Normalize(string code) => code.Trim().ToUpperInvariant();

    /// <summary>
    /// A null plan id returns null without querying.
    /// </summary>
    private async Task<string?> PlanNameAsync(Guid? planId, CancellationToken ct) => planId is null
        ? null
        : await _db.Plans.AsNoTracking().Where(p => p.Id == planId)
            .Select(p => p.Name).FirstOrDefaultAsync(ct);

    /// <summary>
    /// Copies editable fields only; Code is set by the callers, while Id, AffiliateId and
    /// redemptions are left untouched.
    /// </summary>
    private static void Apply(Coupon coupon, UpsertCouponInput input)
    {
        coupon.Description = input.Description;
        coupon.Type = input.Type;
        coupon.Value = input.Value;
        // Any cap sent with a fixed-amount type is dropped.
        coupon.MaxDiscountAmount = input.Type != CouponType.Percent ? null : input.MaxDiscountAmount;
        coupon.MinPurchaseAmount = input.MinPurchaseAmount;
        coupon.AppliesToCycle = input.AppliesToCycle;
        coupon.AppliesToPlanId = input.AppliesToPlanId;
        coupon.MaxRedemptions = input.MaxRedemptions;
        coupon.PerUserLimit = input.PerUserLimit;
        coupon.ValidFromUtc = input.ValidFromUtc;
        coupon.ValidUntilUtc = input.ValidUntilUtc;
        coupon.IsActive = input.IsActive;
        coupon.IsPublic = input.IsPublic;
        coupon.AutoApply = input.AutoApply;
        coupon.AppliesTo = input.AppliesTo;
    }

    /// <summary>
    /// Redeemed is supplied by the caller, since each caller counts it in its own way.
    /// </summary>
    private static CouponDto Map(Coupon c, string? planName, int redeemed) =>
        new(c.Id, c.Code, c.Description, c.Type, c.Value, c.MaxDiscountAmount, c.MinPurchaseAmount,
            c.AppliesToCycle, c.AppliesToPlanId, planName, c.MaxRedemptions, c.PerUserLimit,
            c.ValidFromUtc, c.ValidUntilUtc, c.IsActive, c.IsPublic, c.AutoApply, redeemed, c.AppliesTo);
}
