/*
 * An authorized admin HTTP API for the hardware store. Each action binds route, query and body
 * values and hands them to the hardware service, except image uploads, which go to the media
 * service. Actions that return lists, summaries, plan options, reports or settings wrap the
 * service data in Ok directly. The others pass the service result through ApiResults.ToOk, which
 * turns it into the response. The current user's id is read only for confirm, cancel and reject,
 * and no state is kept between requests beyond the injected services.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hardware;
using BusinessPlatform.Application.Media;
using BusinessPlatform.Domain.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Hardware Store administration: products, bundles, image uploads, and
/// buyer orders.
/// </summary>
[ApiController]
[Authorize]
[Route("api/admin/billing/hardware")]
public sealed class HardwareAdminController : ControllerBase
{
    /// <summary>
    /// All product, bundle, order, warranty, claim and settings operations go through this service;
    /// the controller adds no logic of its own beyond binding and response shaping.
    /// </summary>
    private readonly IHardwareService _hardware;
    private readonly ICurrentUser _user;
    private readonly IMediaService _media;

    public HardwareAdminController(IHardwareService hardware, ICurrentUser user, IMediaService media)
    {
        _hardware = hardware;
        _user = user;
        _media = media;
    }

    [HttpGet("products")]
    public async Task<IActionResult> Products(
        [FromQuery] int page = 1, [FromQuery] int pageSize = 25, [FromQuery] string? search = null,
        [FromQuery] string? kind = null, [FromQuery] bool? active = null,
        [FromQuery] string? filter = null, [FromQuery] string? sort = null, CancellationToken ct = default)
    {
        // Search, filter and sort travel inside the PageRequest, while kind and active are passed
        // as separate arguments; any of them left out arrives as null.
        var data = await _hardware.ListProductsAsync(new PageRequest(page, pageSize, search, filter, sort), kind, active, ct);
        return Ok(data);
    }

    [HttpPost("products")]
    public async Task<IActionResult> CreateProduct([FromBody] SaveHardwareProductInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _hardware.SaveProductAsync(null, input, ct));

    [HttpPut("products/{id:guid}")]
    public async Task<IActionResult> UpdateProduct(Guid id, [FromBody] SaveHardwareProductInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _hardware.SaveProductAsync(id, input, ct));

    [HttpPost("products/{id:guid}/stock")]
    public async Task<IActionResult> Stock(Guid id, [FromBody] AdjustHardwareStockInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _hardware.AdjustStockAsync(id, input, ct));

    [HttpPost("products/{id:guid}/receive")]
    public async Task<IActionResult> Receive(Guid id, [FromBody] ReceiveHardwareStockInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _hardware.ReceiveStockAsync(id, input, ct));

    [HttpGet("products/{id:guid}/movements")]
    public async Task<IActionResult> Movements(Guid id, [FromQuery] int page = 1, [FromQuery] int pageSize = 25, CancellationToken ct = default)
    {
        // Movements are paged by page and size only, so this PageRequest carries no search, filter
        // or sort.
        var data = await _hardware.ListMovementsAsync(id, new PageRequest(page, pageSize), ct);
        return Ok(data);
    }

    [HttpGet("bundles")]
    public async Task<IActionResult> Bundles([FromQuery] int page = 1, [FromQuery] int pageSize = 25, [FromQuery] string? search = null,
        [FromQuery] string? sort = null, CancellationToken ct = default)
    {
        // The filter slot is passed as null because this endpoint accepts no filter parameter,
        // while search and sort are forwarded.
        var data = await _hardware.ListBundlesAsync(new PageRequest(page, pageSize, search, null, sort), ct);
        return Ok(data);
    }

    [HttpPost("bundles")]
    public async Task<IActionResult> CreateBundle([FromBody] SaveHardwareBundleInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _hardware.SaveBundleAsync(null, input, ct));

    [HttpPut("bundles/{id:guid}")]
    public async Task<IActionResult> UpdateBundle(Guid id, [FromBody] SaveHardwareBundleInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _hardware.SaveBundleAsync(id, input, ct));

    [HttpGet("plan-options")]
    public async Task<IActionResult> PlanOptions(CancellationToken ct)
    {
        var data = await _hardware.PlanOptionsAsync(ct);
        return Ok(data);
    }

    /// <summary>Upload a product/bundle image and return the stored media asset.</summary>
    [HttpPost("image")]
    [RequestSizeLimit(15 * 1024 * 1024)]
    public async Task<IActionResult> UploadImage([FromForm] PlatformUploadForm form, CancellationToken ct)
    {
        // A missing or zero-length file is rejected as a validation problem before any stream is
        // opened. The attribute above caps the request at 15 × 1024 × 1024 = 15,728,640 bytes.
        if (form.File is null || form.File.Length == 0) return ApiResults.Problem(Error.Validation("A file is required."));
        // await using disposes the upload stream once the media call finishes, whether it succeeds
        // or throws.
        await using var stream = form.File.OpenReadStream();
        // The client-supplied file name and content type are forwarded unchanged, along with the
        // fixed string "hardware" for every upload from this controller.
        var r = await _media.UploadPlatformImageAsync(stream, form.File.FileName, form.File.ContentType, "hardware", ct);
        return ApiResults.ToOk(r);
    }

    // ---- Buyer orders (review / confirm / ship the storefront checkout)
    [HttpGet("orders")]
    public async Task<IActionResult> Orders(
        [FromQuery] int page = 1, [FromQuery] int pageSize = 25, [FromQuery] string? search = null, [FromQuery] string? status = null, CancellationToken ct = default)
    {
        // The status value is forwarded as a raw string; the service decides how to interpret it.
        var data = await _hardware.ListOrdersAsync(new PageRequest(page, pageSize, search), status, ct);
        return Ok(data);
    }

    [HttpGet("orders/summary")]
    public async Task<IActionResult> Summary(CancellationToken ct)
    {
        var data = await _hardware.SummaryAsync(ct);
        return Ok(data);
    }

    [HttpGet("orders/{id:guid}")]
    public async Task<IActionResult> Order(Guid id, CancellationToken ct) =>
        ApiResults.ToOk(await _hardware.GetOrderAsync(id, ct));

    /// <summary>
    /// Confirm records which signed-in user performed it by passing _user.UserId along with the
    /// order id.
    /// </summary>
    [HttpPost("orders/{id:guid}/confirm")]
    public async Task<IActionResult> Confirm(Guid id, CancellationToken ct) =>
        ApiResults.ToOk(await _hardware.ConfirmAsync(id, _user.UserId, ct));

    [HttpPost("orders/{id:guid}/ship")]
    public async Task<IActionResult> Ship(Guid id, [FromBody] ShipHardwareOrderInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _hardware.ShipAsync(id, input, ct));

    /// <summary>Set (or change) the shipping cost of an order.</summary>
    [HttpPut("orders/{id:guid}/shipping-cost")]
    public async Task<IActionResult> ShippingCost(Guid id, [FromBody] SetHardwareShippingCostInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _hardware.SetShippingCostAsync(id, input.ShippingCost, ct));

    /// <summary>
    /// Deliver takes no body; only the order id reaches the service.
    /// </summary>
    [HttpPost("orders/{id:guid}/deliver")]
    public async Task<IActionResult> Deliver(Guid id, CancellationToken ct) =>
        ApiResults.ToOk(await _hardware.DeliverAsync(id, ct));

    /// <summary>
    /// Cancel and Reject below share the same input type and forward only its Reason, plus the
    /// acting user's id.
    /// </summary>
    [HttpPost("orders/{id:guid}/cancel")]
    public async Task<IActionResult> Cancel(Guid id, [FromBody] CloseHardwareOrderInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _hardware.CancelAsync(id, input.Reason, _user.UserId, ct));

    [HttpPost("orders/{id:guid}/reject")]
    public async Task<IActionResult> Reject(Guid id, [FromBody] CloseHardwareOrderInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _hardware.RejectAsync(id, input.Reason, _user.UserId, ct));

    [HttpGet("profit")]
    public async Task<IActionResult> Profit([FromQuery] DateOnly? from = default, [FromQuery] DateOnly? to = default, CancellationToken ct = default)
    {
        // Today is computed at a fixed +6 hour offset from UTC, with no daylight saving. For
        // example, at 20:00 UTC the clock here already reads 02:00 the next day, so that day
        // counts as today.
        var nowLocal = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(6));
        var today = DateOnly.FromDateTime(nowLocal.DateTime);
        // Each missing bound is filled separately. Without from, the range starts on the first day
        // of the current month at that offset; without to, it ends today. Sending both overrides
        // the defaults entirely.
        var data = await _hardware.ProfitReportAsync(from ?? new DateOnly(today.Year, today.Month, 1), to ?? today, ct);
        return Ok(data);
    }

    [HttpGet("warranties")]
    public async Task<IActionResult> Warranties(
        [FromQuery] int page = 1, [FromQuery] int pageSize = 25, [FromQuery] string? search = null, [FromQuery] string? state = null, CancellationToken ct = default)
    {
        // The state filter is forwarded as a raw string alongside the paging values.
        var data = await _hardware.ListWarrantiesAsync(new PageRequest(page, pageSize, search), state, ct);
        return Ok(data);
    }

    /// <summary>
    /// The route id here identifies a warranty, and only its serial number is taken from the body.
    /// </summary>
    [HttpPut("warranties/{id:guid}/serial")]
    public async Task<IActionResult> Serial(Guid id, [FromBody] SetHardwareSerialInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _hardware.SetSerialAsync(id, input.SerialNumber, ct));

    /// <summary>
    /// Opening a claim is keyed by warranty id, whereas the update route below is keyed by the
    /// claim's own id.
    /// </summary>
    [HttpPost("warranties/{id:guid}/claims")]
    public async Task<IActionResult> OpenClaim(Guid id, [FromBody] OpenHardwareClaimInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _hardware.OpenClaimAsync(id, input.Problem, ct));

    [HttpPut("claims/{id:guid}")]
    public async Task<IActionResult> UpdateClaim(Guid id, [FromBody] UpdateHardwareClaimInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _hardware.UpdateClaimAsync(id, input, ct));

    // ---- Store configuration ----
    [HttpGet("settings")]
    public async Task<IActionResult> GetSettings(CancellationToken ct)
    {
        var data = await _hardware.GetSettingsAsync(ct);
        return Ok(data);
    }

    [HttpPut("settings")]
    public async Task<IActionResult> SaveSettings([FromBody] HardwareSettingsDto input, CancellationToken ct)
    {
        // Unlike the other writes, the saved settings are returned through Ok directly rather than
        // through ApiResults.ToOk.
        var data = await _hardware.SaveSettingsAsync(input, ct);
        return Ok(data);
    }
}
