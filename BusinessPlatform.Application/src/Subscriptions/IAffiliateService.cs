using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>The licence-side affiliate program: referrals, commission and payouts.</summary>
public interface IAffiliateService
{
    // -- Program settings (platform admin) ---------------------------------
    Task<AffiliateProgramSettingsDto> GetSettingsAsync(CancellationToken ct);
    /// <summary>
    /// Settings are programme-wide; the other affiliate rules, such as whether a self-serve join is
    /// auto-approved and whether a code is permitted, are read from what this call stores.
    /// </summary>
    Task<AffiliateProgramSettingsDto> UpdateSettingsAsync(AffiliateProgramSettingsDto input, CancellationToken ct);

    // -- Affiliate (self-serve) --------------------------------------------
    /// <summary>The caller's affiliate account, or <c>IsAffiliate=false</c> when they have none.</summary>
    Task<AffiliateMeDto> GetMeAsync(Guid userId, string fallbackEmail, string fallbackName, CancellationToken ct);
    /// <summary>Enrol self-serve. Auto-approved when the programme is on.</summary>
    Task<Result<AffiliateDto>> JoinAsync(Guid userId, JoinAffiliateInput input, CancellationToken ct);
    /// <summary>
    /// The payout account is the caller's own; a failure comes back as a Result rather than an
    /// exception.
    /// </summary>
    Task<Result<AffiliateDto>> UpdatePayoutAccountAsync(Guid userId, UpdatePayoutAccountInput input, CancellationToken ct);
    /// <summary>
    /// A code created here is also judged by the programme settings that CheckCodeAsync applies.
    /// </summary>
    Task<Result<AffiliateCodeDto>> CreateMyCodeAsync(Guid userId, UpsertAffiliateCodeInput input, CancellationToken ct);
    /// <summary>Whether a code is free, valid and permitted by the programme settings.</summary>
    Task<AffiliateCodeAvailabilityDto> CheckCodeAsync(string code, CancellationToken ct);
    /// <summary>
    /// The coupon id names which of the caller's codes to change; a code belonging to another
    /// affiliate is outside the caller's reach.
    /// </summary>
    Task<Result<AffiliateCodeDto>> UpdateMyCodeAsync(Guid userId, Guid couponId, UpsertAffiliateCodeInput input, CancellationToken ct);
    /// <summary>
    /// Paged; only the caller's own referrals are listed.
    /// </summary>
    Task<PagedResult<AffiliateReferralDto>> ListMyReferralsAsync(Guid userId, PageRequest page, CancellationToken ct);
    Task<PagedResult<AffiliateCommissionDto>> ListMyCommissionsAsync(Guid userId, PageRequest page, CancellationToken ct);
    /// <summary>
    /// Not paged, unlike referrals and commissions, so every payout of the caller comes back in one
    /// list.
    /// </summary>
    Task<IReadOnlyList<AffiliatePayoutDto>> ListMyPayoutsAsync(Guid userId, CancellationToken ct);
    /// <summary>One point per day across the window, oldest first — zeros included.</summary>
    Task<IReadOnlyList<AffiliateTrendPointDto>> GetMyTrendAsync(Guid userId, int days, CancellationToken ct);
    /// <summary>
    /// The self-serve form of CreatePayoutForAsync; the admin form records the operator as well.
    /// </summary>
    Task<Result<AffiliatePayoutDto>> RequestPayoutAsync(Guid userId, RequestPayoutInput input, CancellationToken ct);

    // -- Admin --------------------------------------------------------------
    Task<PagedResult<AffiliateSummaryDto>> ListAsync(AffiliateFilter filter, PageRequest page, CancellationToken ct);
    /// <summary>
    /// Unlike the Result-returning writes, this read returns the summary directly.
    /// </summary>
    Task<AffiliateSummaryDto> GetAsync(Guid id, CancellationToken ct);
    Task<Result<AffiliateDto>> CreateAsync(UpsertAffiliateInput input, CancellationToken ct);
    Task<Result<AffiliateDto>> UpdateAsync(Guid id, UpsertAffiliateInput input, CancellationToken ct);
    /// <summary>
    /// The reviewer is recorded with the status change.
    /// </summary>
    Task<Result<AffiliateDto>> SetStatusAsync(Guid id, AffiliateStatusInput input, Guid reviewerUserId, CancellationToken ct);
    /// <summary>
    /// The admin counterpart of CreateMyCodeAsync, addressed by affiliate id rather than by the
    /// caller.
    /// </summary>
    Task<Result<AffiliateCodeDto>> CreateCodeAsync(Guid affiliateId, UpsertAffiliateCodeInput input, CancellationToken ct);
    /// <summary>Credit a referral onto an account the automatic match missed.</summary>
    Task<Result<AttributeReferralResultDto>> AttributeManuallyAsync(
        Guid affiliateId, Guid referredUserId, AttributeReferralInput input, CancellationToken ct);

    /// <summary>Who already holds each account an affiliate is about to import — with licence spend.</summary>
    Task<IReadOnlyList<AffiliateCustomerHitDto>> DescribeAccountsAsync(
        IReadOnlyList<AccountIdentityDto> accounts, CancellationToken ct);
    /// <summary>Delete one of an affiliate's referral codes.</summary>
    Task<Result> DeleteCodeAsync(Guid couponId, CancellationToken ct);

    /// <summary>Mobile-license replacement may transfer the linked affiliate code to the buyer only
    /// before that buyer has any sale, referral, coupon redemption or verified commission history.</summary>
    Task<AffiliateReleaseResultDto> ReleaseForUserAsync(Guid userId, CancellationToken ct);
    /// <summary>
    /// Admin view of every code one affiliate holds.
    /// </summary>
    Task<IReadOnlyList<AffiliateCodeDto>> ListCodesAsync(Guid affiliateId, CancellationToken ct);
    /// <summary>
    /// A null affiliate id lists across every affiliate.
    /// </summary>
    Task<PagedResult<AffiliateReferralDto>> ListReferralsAsync(Guid? affiliateId, PageRequest page, CancellationToken ct);
    /// <summary>
    /// A null affiliate id lists commissions across every affiliate.
    /// </summary>
    Task<PagedResult<AffiliateCommissionDto>> ListCommissionsAsync(Guid? affiliateId, PageRequest page, CancellationToken ct);
    /// <summary>
    /// Status and openOnly both narrow the list; openOnly is an optional trailing flag that
    /// defaults to false.
    /// </summary>
    Task<PagedResult<AffiliatePayoutDto>> ListPayoutsAsync(
        Guid? affiliateId, PayoutStatus? status, PageRequest page, CancellationToken ct, bool openOnly = false);
    /// <summary>
    /// Raises a payout on an affiliate's behalf; the operator is recorded against it.
    /// </summary>
    Task<Result<AffiliatePayoutDto>> CreatePayoutForAsync(Guid affiliateId, RequestPayoutInput input, Guid operatorUserId, CancellationToken ct);
    /// <summary>
    /// Moves a payout to the given status; the operator is recorded.
    /// </summary>
    Task<Result<AffiliatePayoutDto>> SettlePayoutAsync(Guid payoutId, PayoutStatus status, SettlePayoutInput input, Guid operatorUserId, CancellationToken ct);

    /// <summary>
    /// Programme-wide totals for the admin dashboard.
    /// </summary>
    Task<AffiliateOverviewDto> GetOverviewAsync(CancellationToken ct);

    // -- The referral contract (consumed by PlatformSubscription) -----------
    /// <summary>Resolve a referral code, optionally counting a click toward its affiliate.</summary>
    Task<ReferralResolveDto> ResolveAsync(string code, bool countClick, CancellationToken ct);

    /// <summary>Record where a brand-new account came from, at registration. A signature that
    /// resolves no code, or a code of an unapproved affiliate, is skipped silently — a bad RefId
    /// must never block sign-up.</summary>
    Task AttributeAsync(Guid referredUserId, string code, string? referredEmail, CancellationToken ct);

    /// <summary>A signed-up account's own referral code — what it shows on the upgrade screen, so
    /// a paying referral keeps the affiliate credited every renewal instead of redeeming its code
    /// away. Null when the account has no approved paying referral.</summary>
    Task<AffiliateCheckoutContextDto?> GetCheckoutContextAsync(Guid ownerUserId, CancellationToken ct);

    /// <summary>
    /// Accrues commission on a payment already verified; the net amount and currency are taken as
    /// given.
    /// </summary>
    Task AccrueForVerifiedPaymentAsync(Guid paymentId, Guid ownerUserId, decimal netAmount, string currency, CancellationToken ct);

    /// <summary>
    /// The inverse of AccrueForVerifiedPaymentAsync, keyed by the same payment id.
    /// </summary>
    Task ReverseForPaymentAsync(Guid paymentId, CancellationToken ct);

    /// <summary>Through a licence order, the same way a subscription payment accrues.</summary>
    Task AccrueForLicenceOrderAsync(Guid orderId, Guid affiliateId, decimal netAmount, string currency, CancellationToken ct);

    /// <summary>
    /// The inverse of AccrueForLicenceOrderAsync, keyed by the same order id.
    /// </summary>
    Task ReverseForLicenceOrderAsync(Guid orderId, CancellationToken ct);

    /// <summary>Use the wallet against a pending payment. Returns what was actually applied — it can be
    /// less than asked (payable, balance, or the per-transaction ceiling, whichever)
    /// and zero disables wallet use for this payment.</summary>
    Task<Result<decimal>> ReserveWalletCreditAsync(Guid userId, Guid paymentId, decimal requested, decimal payable, string currency, CancellationToken ct);

    /// <summary>
    /// Completes the reservation made by ReserveWalletCreditAsync for the same payment.
    /// </summary>
    Task SettleWalletCreditAsync(Guid paymentId, CancellationToken ct);
}
