/*
 * Serves the platform billing admin API under api/admin/billing: the manual payment review queue,
 * plan and coupon editing, platform payment details, manual-pay methods and billing image upload.
 * Each action forwards to one injected service, and verify and reject also pass the signed-in
 * user's id from ICurrentUser. Reads are wrapped directly in Ok, while most writes go through
 * ApiResults so the service's result decides the response.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.ManualPay;
using BusinessPlatform.Application.Media;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Only a plain Authorize attribute is applied, with no role or policy named, and unlike the tenant
/// controllers this class derives straight from ControllerBase.
/// </summary>
[ApiController]
[Authorize]
[Route("api/admin/billing")]
public sealed class BillingAdminController : ControllerBase
{
    /// <summary>
    /// Source of the user id handed to VerifyAsync and RejectAsync as the reviewer.
    /// </summary>
    private readonly ICurrentUser _user;
    private readonly ISubscriptionPaymentService _payments;
    private readonly IPlanService _plans;
    private readonly IPlatformSettingsService _settings;
    private readonly ICouponService _coupons;
    private readonly IMediaService _media;

    public BillingAdminController(ICurrentUser user, ISubscriptionPaymentService payments, IPlanService plans,
        IPlatformSettingsService settings, ICouponService coupons, IMediaService media)
    {
        _user = user; _payments = payments; _plans = plans; _settings = settings;
        _coupons = coupons; _media = media;
    }

    // ── payment review queue ────────────────────────────────────────────
    [HttpGet("payments/pending")]
    public async Task<IActionResult> Pending([FromQuery] int page = 1, [FromQuery] int pageSize = 25, CancellationToken ct = default) =>
        Ok(await _payments.ListPendingAsync(new PageRequest(page, pageSize), ct));

    // Paginated history of reviewed payments, optionally by status.
    [HttpGet("payments/reviewed")]
    public async Task<IActionResult> Reviewed([FromQuery] PaymentVerificationStatus? status = null,
        [FromQuery] int page = 1, [FromQuery] int pageSize = 25, CancellationToken ct = default) =>
        Ok(await _payments.ListReviewedAsync(status, new PageRequest(page, pageSize), ct));

    /// <summary>
    /// acceptAmount is false unless the query sets it, and it is passed after the token as the
    /// service's trailing argument.
    /// </summary>
    [HttpPost("payments/{id:guid}/verify")]
    public async Task<IActionResult> Verify(Guid id, [FromQuery] bool acceptAmount = false, CancellationToken ct = default) =>
        ApiResults.ToOk(await _payments.VerifyAsync(id, _user.UserId, ct, acceptAmount));

    /// <summary>
    /// Reason is nullable, so a body without it still binds and the service receives null.
    /// </summary>
    [HttpPost("payments/{id:guid}/reject")]
    public async Task<IActionResult> Reject(Guid id, [FromBody] RejectPaymentRequest input, CancellationToken ct) =>
        ApiResults.ToOk(await _payments.RejectAsync(id, _user.UserId, input.Reason, ct));

    // ── plans CRUD ──────────────────────────────────────────────────────
    [HttpGet("plans")]
    public async Task<IActionResult> Plans(CancellationToken ct) => Ok(await _plans.ListAsync(true, ct));

    [HttpPost("plans")]
    public async Task<IActionResult> CreatePlan([FromBody] UpsertPlanInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _plans.CreateAsync(input, ct));

    /// <summary>
    /// Create and update share UpsertPlanInput, and here the plan id comes from the route rather
    /// than the body.
    /// </summary>
    [HttpPut("plans/{id:guid}")]
    public async Task<IActionResult> UpdatePlan(Guid id, [FromBody] UpsertPlanInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _plans.UpdateAsync(id, input, ct));

    // ── coupons CRUD (create / update / read redemption history) ──
    [HttpGet("coupons")]
    public async Task<IActionResult> Coupons(CancellationToken ct) => Ok(await _coupons.ListAsync(ct));

    [HttpPost("coupons")]
    public async Task<IActionResult> CreateCoupon([FromBody] UpsertCouponInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _coupons.CreateAsync(input, ct));

    [HttpPut("coupons/{id:guid}")]
    public async Task<IActionResult> UpdateCoupon(Guid id, [FromBody] UpsertCouponInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _coupons.UpdateAsync(id, input, ct));

    [HttpGet("coupons/{id:guid}/redemptions")]
    public async Task<IActionResult> CouponRedemptions(Guid id, CancellationToken ct) =>
        Ok(await _coupons.ListRedemptionsAsync(id, ct));

    // ── platform payment info ───────────────────────────────────────────
    [HttpGet("payment-settings")]
    public async Task<IActionResult> GetPaymentSettings(CancellationToken ct) =>
        Ok(await _settings.GetPaymentInfoAsync(ct));

    /// <summary>
    /// Unlike most writes here, the service's return value goes straight into Ok instead of through
    /// ApiResults.
    /// </summary>
    [HttpPut("payment-settings")]
    public async Task<IActionResult> UpdatePaymentSettings([FromBody] PlatformPaymentInfoDto input, CancellationToken ct) =>
        Ok(await _settings.UpdatePaymentInfoAsync(input, ct));

    // ── platform manual-pay methods ─────────────────────────────────────
    [HttpGet("payment-methods")]
    public async Task<IActionResult> GetPaymentMethods([FromServices] IManualPayMethodStore methods, CancellationToken ct) =>
        Ok(await methods.ListAsync(false, ct));

    /// <summary>
    /// The store is resolved per request through FromServices rather than the constructor, and the
    /// whole method list arrives in one body, while the matching read calls ListAsync with false.
    /// </summary>
    [HttpPut("payment-methods")]
    public async Task<IActionResult> SavePaymentMethods([FromBody] List<ManualPayMethod> input,
        [FromServices] IManualPayMethodStore methods, CancellationToken ct) =>
        ApiResults.ToOk(await methods.SaveAsync(input, ct));

    /// <summary>
    /// The limit is 15 * 1024 * 1024 = 15,728,640 bytes for the whole request.
    /// </summary>
    [HttpPost("payment-settings/image")]
    [RequestSizeLimit(15 * 1024 * 1024)]
    public async Task<IActionResult> UploadPaymentImage([FromForm] PlatformUploadForm form, CancellationToken ct)
    {
        // A missing file part or an empty file is rejected with a validation problem before any
        // stream is opened.
        if (form.File is null || form.File.Length == 0) return ApiResults.Problem(Error.Validation("A file is required."));
        // await using disposes the upload stream once the media service call has completed.
        await using var stream = form.File.OpenReadStream();
        var r = await _media.UploadPlatformImageAsync(stream, form.File.FileName, form.File.ContentType, "billing", ct);
        return ApiResults.ToOk(r);
    }
}

/// <summary>
/// Multipart form model that the blog image upload also uses, and File is nullable so an absent
/// part binds to null and is caught by the null-or-empty check.
/// </summary>
public sealed class PlatformUploadForm { public IFormFile? File { get; set; } }

public sealed record RejectPaymentRequest(string? Reason);
