using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>
/// Subscription coupons, plus licence counterparts that address plans by code and product.
/// </summary>
public interface ICouponService
{
    /// <summary>
    /// Admin list, codes and usage included, unlike ListPublicAsync.
    /// </summary>
    Task<IReadOnlyList<CouponDto>> ListAsync(CancellationToken ct);
    /// <summary>Live coupons shown on the public subscription-plans page — title, sale and image, no
    /// codes or usage. Global ones plus every affiliate promotion, so a campaign can be on the page.</summary>
    Task<IReadOnlyList<PublicCouponDto>> ListPublicAsync(CancellationToken ct);
    /// <summary>
    /// Validation failures come back as a Result.
    /// </summary>
    Task<Result<CouponDto>> CreateAsync(UpsertCouponInput input, CancellationToken ct);
    Task<Result<CouponDto>> UpdateAsync(Guid id, UpsertCouponInput input, CancellationToken ct);
    /// <summary>
    /// Every redemption of one coupon, for auditing its use.
    /// </summary>
    Task<IReadOnlyList<CouponRedemptionDto>> ListRedemptionsAsync(Guid couponId, CancellationToken ct);

    /// <summary>Validate and describe — shows the number who will pay, never changes a record.</summary>
    Task<CouponPreviewDto> PreviewAsync(Guid ownerUserId, string code, Guid planId, BillingCycle cycle, CancellationToken ct);

    /// <summary>At order creation. Returns the discount applied; zero when there is no code.</summary>
    Task<Result<decimal>> RedeemAsync(Guid ownerUserId, string code, Guid planId, BillingCycle cycle, Guid paymentId, CancellationToken ct);

    /// <summary>On the payment's terminal step: keep the redemption, or give the use back.</summary>
    Task SettleForPaymentAsync(Guid paymentId, bool confirmed, CancellationToken ct);

    // -- Licence counterparts -----------------------------------------------
    /// <summary>Validate a code against a licence plan and the named product, without burning a use.
    /// "" / WL / LS pick the surface performing the checks; kept out of the enum on purpose — the
    /// platform subscription menu reaches its own method and never walks this cross-reference.</summary>
    Task<CouponPreviewDto> PreviewLicenceAsync(string code, string planCode, string product, CancellationToken ct);

    /// <summary>Redeem at licence checkout — the buyer is identified by both phone and email, and only
    /// the order's payer is let through (the owner decision on the coupon system).</summary>
    Task<Result<LicenceCouponApplied>> RedeemLicenceAsync(
        string code, string planCode, string product, string? buyerPhone, string? buyerEmail,
        Guid orderId, CancellationToken ct);

    /// <summary>On the order's terminal step: keep the redemption, or give the use back.</summary>
    Task SettleForLicenceOrderAsync(Guid orderId, bool confirmed, CancellationToken ct);

    /// <summary>Live coupons for the named licence plans, for the public licence page — one query.
    /// Planless coupons apply to every plan, so the sweep loads them once and groups locally.</summary>
    Task<IReadOnlyDictionary<string, IReadOnlyList<LicenceOfferDto>>> PublicLicenceOffersAsync(
        IReadOnlyCollection<Guid> planIds, CancellationToken ct);
}
