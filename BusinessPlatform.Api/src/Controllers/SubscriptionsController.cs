using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Application.ManualPay;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using static BusinessPlatform.Api.Common.ApiResults;

namespace BusinessPlatform.Api.Controllers;

/// <summary>The signed-in account's subscription, entitlement and affiliate checkout context.</summary>
public sealed record SubscriptionMeDto(
    SubscriptionDto Subscription,
    EntitlementDto Entitlement,
    AffiliateCheckoutContextDto? Affiliate);

/// <summary>
/// Every route needs a signed-in caller unless it opts out; the plan and coupon lists opt out so
/// prospects can browse.
/// </summary>
[ApiController]
[Authorize]
[Route("api/subscription")]
public sealed class SubscriptionsController : ControllerBase
{
    private readonly ICurrentUser _user;
    private readonly IPlanService _plans;
    private readonly ISubscriptionService _subscriptions;
    private readonly ISubscriptionPaymentService _payments;
    private readonly IEntitlementService _entitlements;
    private readonly IPlatformSettingsService _settings;
    private readonly ICouponService _coupons;
    private readonly IAffiliateService _affiliates;
    private readonly IDesktopLicenseSalesService _licenceSales;

    public SubscriptionsController(
        ICurrentUser user,
        IPlanService plans,
        ISubscriptionService subscriptions,
        ISubscriptionPaymentService payments,
        IEntitlementService entitlements,
        IPlatformSettingsService settings,
        ICouponService coupons,
        IAffiliateService affiliates,
        IDesktopLicenseSalesService licenceSales)
    {
        _user = user;
        _plans = plans;
        _subscriptions = subscriptions;
        _payments = payments;
        _entitlements = entitlements;
        _settings = settings;
        _coupons = coupons;
        _affiliates = affiliates;
        _licenceSales = licenceSales;
    }

    /// <summary>The plans, for the signup and pay-first screens. Anonymous: a
    /// prospect must be able to decide before they sign up.</summary>
    [HttpGet("plans")]
    [AllowAnonymous]
    [EnableRateLimiting("public-read")]
    public async Task<IActionResult> Plans(CancellationToken ct)
        => Ok(await _plans.ListAsync(false, ct));

    /// <summary>Public coupon inventory for the pricing page.</summary>
    [HttpGet("coupons/public")]
    [AllowAnonymous]
    [EnableRateLimiting("public-read")]
    public async Task<IActionResult> PublicCoupons(CancellationToken ct)
        => Ok(await _coupons.ListPublicAsync(ct));

    [HttpGet("me")]
    [Security.AnyMember("the account's own plan, entitlement and payment history")]
    public async Task<IActionResult> Me(CancellationToken ct)
    {
        // Billing data belongs to the account owner, so a member's id is mapped to the owner
        // before any read; the entitlement below is still read for the caller themself.
        var ownerId = await _entitlements.ResolveAccountOwnerAsync(_user.UserId, ct);
        var sub = await _subscriptions.GetForOwnerAsync(ownerId, ct);
        var entitlement = await _entitlements.GetForUserAsync(_user.UserId, ct);
        var affiliate = await _affiliates.GetCheckoutContextAsync(ownerId, ct);
        return Ok(new SubscriptionMeDto(sub, entitlement, affiliate));
    }

    /// <summary>The signed-in account's own record rollup — headline totals only, for the
    /// account home. No detail rows, no other account's data.</summary>
    /// <remarks>It resolves the authenticated account's own id and reads nothing else — no
    /// client-supplied tenant. An account is its own business, so the account's id and its
    /// business's id are the same value.</remarks>
    [HttpGet("record-summary")]
    [Security.AnyMember("the account's own plan, entitlement and payment history")]
    public async Task<IActionResult> RecordSummary(
        [FromServices] BusinessPlatform.Application.Marketing.IAccountRecordSummary summary,
        CancellationToken ct)
    {
        var ownerId = await _entitlements.ResolveAccountOwnerAsync(_user.UserId, ct);
        // A manager resolves to a different owner id, so only a caller who is their own owner has
        // a business to summarise; everyone else gets an all-zero rollup instead of an error.
        if (ownerId != _user.UserId)
        {
            // Only an owner's own account is itself a business; a manager's account has
            // no business of its own, so there is no rollup to show.
            return Ok(new AccountRecordSummaryDto(0, 0, 0, 0));
        }

        // Here ownerId equals the caller's id, and the account id doubles as the business id, so
        // the rollup is read for that one business.
        var dto = await summary.GetAsync(ownerId, ct);
        return Ok(dto);
    }

    [HttpGet("entitlement")]
    [Security.AnyMember("the account's own plan, entitlement and payment history")]
    public async Task<IActionResult> Entitlement(CancellationToken ct)
        => Ok(await _entitlements.GetForUserAsync(_user.UserId, ct));

    /// <summary>Read-only payment methods for the subscription portal screen.</summary>
    [HttpGet("payment-methods")]
    [Security.AnyMember("the account's own plan, entitlement and payment history")]
    public async Task<IActionResult> PaymentMethods(
        [FromServices] IManualPayMethodStore methods, CancellationToken ct)
        => Ok(await methods.ListAsync(enabledOnly: true, ct));

    /// <summary>Read-only platform transfer details for the subscription portal screen.</summary>
    [HttpGet("payment-info")]
    [Security.AnyMember("the account's own plan, entitlement and payment history")]
    public async Task<IActionResult> PaymentInfo(CancellationToken ct)
        => Ok(await _settings.GetPaymentInfoAsync(ct));

    /// <summary>
    /// This route carries only the controller-level sign-in requirement, not the member attribute
    /// used by the read routes.
    /// </summary>
    [HttpPost("select-plan")]
    public async Task<IActionResult> SelectPlan([FromBody] SelectPlanInput input, CancellationToken ct)
    {
        // Same resolution as every billing route: a member acts on their own account's plan.
        var ownerId = await _entitlements.ResolveAccountOwnerAsync(_user.UserId, ct);
        return (await _subscriptions.SelectPlanAsync(ownerId, input, ct)).ToOk();
    }

    [HttpGet("coupon-preview")]
    public async Task<IActionResult> CouponPreview([FromQuery] string code, [FromQuery] Guid planId, [FromQuery] BillingCycle cycle, CancellationToken ct)
    {
        var ownerId = await _entitlements.ResolveAccountOwnerAsync(_user.UserId, ct);
        // A missing code query value is passed on as an empty string rather than null.
        return Ok(await _coupons.PreviewAsync(ownerId, code ?? string.Empty, planId, cycle, ct));
    }

    [HttpGet("upgrade-preview")]
    public async Task<IActionResult> UpgradePreview([FromQuery] Guid planId, [FromQuery] BillingCycle cycle, CancellationToken ct)
    {
        var ownerId = await _entitlements.ResolveAccountOwnerAsync(_user.UserId, ct);
        return (await _subscriptions.PreviewPlanChangeAsync(ownerId, planId, cycle, ct)).ToOk();
    }

    [HttpPost("payments")]
    public async Task<IActionResult> SubmitPayment([FromBody] SubmitPaymentInput input, CancellationToken ct)
    {
        // Payments are recorded against the owner, so any member's submission lands on the shared
        // account history.
        var ownerId = await _entitlements.ResolveAccountOwnerAsync(_user.UserId, ct);
        return (await _payments.SubmitAsync(ownerId, input, ct)).ToOk();
    }

    /// <summary>The account's lifetime licence details (cloud-sync add-on).
    /// 204 when they don't hold one.</summary>
    [HttpGet("lifetime")]
    public async Task<IActionResult> Lifetime(CancellationToken ct)
    {
        var owner = await _entitlements.ResolveAccountOwnerAsync(_user.UserId, ct);
        var details = await _licenceSales.MyCloudSyncAsync(owner, ct);
        // No lifetime licence means 204 with no body, never a 404.
        return details is null ? NoContent() : Ok(details);
    }

    /// <summary>Buy the cloud-sync add-on for a held lifetime licence (manual payment).</summary>
    [HttpPost("lifetime/cloud-sync")]
    [EnableRateLimiting("public-checkout")]
    public async Task<IActionResult> OrderCloudSync([FromBody] CloudSyncOrderInput input, CancellationToken ct)
    {
        // The order is placed against the owner, so a member buying the add-on buys it for the
        // owner's account.
        var owner = await _entitlements.ResolveAccountOwnerAsync(_user.UserId, ct);
        return (await _licenceSales.PlaceCloudSyncOrderAsync(owner, input, ct)).ToOk();
    }

    [HttpGet("payments/mine")]
    [Security.AnyMember("the account's own plan, entitlement and payment history")]
    public async Task<IActionResult> MyPayments(CancellationToken ct)
    {
        var ownerId = await _entitlements.ResolveAccountOwnerAsync(_user.UserId, ct);
        return Ok(await _payments.ListForOwnerAsync(ownerId, ct));
    }
}
