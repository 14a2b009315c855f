// Api/Controllers/FCommerceController.cs — F-Commerce (courier analytics) endpoints.
// Tenant-scoped, under the 'f_commerce' feature toggle.

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Courier;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// The controller is gated by the f_commerce feature and scoped through TenantControllerBase.
/// Courier data comes in through a batch workflow: start returns a batch, rows are posted in chunks
/// under that batch's id, and the batch is then finished or aborted. The analytics endpoints read
/// what has been imported; most of them take an optional date range.
/// </summary>
[ApiController]
[Route("api/f-commerce")]
[RequiresFeature("f_commerce")]
public sealed class FCommerceController : TenantControllerBase
{
    // Convention for the rollup endpoints: same default date span — start of the local month through today.
    private static DateOnly DefaultFrom() => LocalCalendar.MonthStart;
    /// <summary>
    /// Both defaults are read on every request, so an omitted bound follows the local calendar.
    /// Each bound defaults on its own: a request that gives only from gets today as to.
    /// </summary>
    private static DateOnly DefaultTo() => LocalCalendar.Today;

    /// <summary>
    /// Runs the import batch lifecycle: start, chunks, finish, abort, list, delete and wipe.
    /// </summary>
    private readonly ICourierImportService _import;
    /// <summary>
    /// Serves every read-only rollup plus the buyer conversion.
    /// </summary>
    private readonly IFCommerceAnalyticsService _analytics;

    public FCommerceController(ICourierImportService import, IFCommerceAnalyticsService analytics)
    {
        _import = import;
        _analytics = analytics;
    }

    [HttpPost("imports/start")]
    public async Task<IActionResult> StartImport([FromBody] StartCourierImport input, CancellationToken ct = default) =>
        ApiResults.ToOk(await _import.StartAsync(input, ct));

    /// <summary>
    /// A null body becomes an empty array, so the service always receives a non-null list, even
    /// when it is empty.
    /// </summary>
    [HttpPost("imports/{id:guid}/chunks")]
    public async Task<IActionResult> IngestChunk(Guid id, [FromBody] IReadOnlyList<CourierRowInput> rows, CancellationToken ct = default) =>
        ApiResults.ToOk(await _import.IngestChunkAsync(id, rows ?? Array.Empty<CourierRowInput>(), ct));

    /// <summary>
    /// Closes the batch named by id; the FinishCourierImport body goes to the service unchanged.
    /// </summary>
    [HttpPost("imports/{id:guid}/finish")]
    public async Task<IActionResult> FinishImport(Guid id, [FromBody] FinishCourierImport input, CancellationToken ct = default) =>
        ApiResults.ToOk(await _import.FinishAsync(id, input, ct));

    /// <summary>
    /// A missing body is replaced by an abort request with the reason "Aborted.", so the service
    /// never sees a null input.
    /// </summary>
    [HttpPost("imports/{id:guid}/abort")]
    public async Task<IActionResult> AbortImport(Guid id, [FromBody] AbortCourierImport input, CancellationToken ct = default) =>
        ApiResults.ToNoContent(await _import.AbortAsync(id, input ?? new AbortCourierImport("Aborted."), ct));

    /// <summary>
    /// take defaults to 20 and is passed as given; any bounds on it are left to the service.
    /// </summary>
    [HttpGet("imports")]
    public async Task<IActionResult> ListImports([FromQuery] int take = 20, CancellationToken ct = default) =>
        Ok(await _import.ListBatchesAsync(take, ct));

    [HttpDelete("imports/{id:guid}")]
    public async Task<IActionResult> DeleteImport(Guid id, CancellationToken ct = default) =>
        ApiResults.ToNoContent(await _import.DeleteBatchAsync(id, ct));

    /// <summary>
    /// Unlike the single-batch delete, a wipe returns the service result through ToOk rather than
    /// an empty response.
    /// </summary>
    [HttpDelete("imports")]
    public async Task<IActionResult> WipeImports(CancellationToken ct) =>
        ApiResults.ToOk(await _import.WipeAsync(ct));

    /// <summary>
    /// Takes no date range at all.
    /// </summary>
    [HttpGet("book-span")]
    public async Task<IActionResult> BookSpan(CancellationToken ct) =>
        Ok(await _analytics.BookSpanAsync(ct));

    /// <summary>
    /// A missing from or to is filled from DefaultFrom or DefaultTo before the call, so the service
    /// always gets both dates; the same holds for trend, funnel, districts, couriers, insights and
    /// timing.
    /// </summary>
    [HttpGet("summary")]
    public async Task<IActionResult> Summary([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default) =>
        Ok(await _analytics.SummaryAsync(from ?? DefaultFrom(), to ?? DefaultTo(), ct));

    [HttpGet("trend")]
    public async Task<IActionResult> Trend([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default) =>
        Ok(await _analytics.TrendAsync(from ?? DefaultFrom(), to ?? DefaultTo(), ct));

    [HttpGet("funnel")]
    public async Task<IActionResult> Funnel([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default) =>
        Ok(await _analytics.FunnelAsync(from ?? DefaultFrom(), to ?? DefaultTo(), ct));

    [HttpGet("districts")]
    public async Task<IActionResult> Districts([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default) =>
        Ok(await _analytics.DistrictsAsync(from ?? DefaultFrom(), to ?? DefaultTo(), ct));

    [HttpGet("couriers")]
    public async Task<IActionResult> Couriers([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default) =>
        Ok(await _analytics.CouriersAsync(from ?? DefaultFrom(), to ?? DefaultTo(), ct));

    /// <summary>
    /// Unlike the rollups, from and to are not defaulted here: nulls go straight into ParcelQuery.
    /// The filter slot is null and district fills the last position.
    /// </summary>
    [HttpGet("parcels")]
    public async Task<IActionResult> Parcels([FromQuery] int page = 1, [FromQuery] int pageSize = 25,
        [FromQuery] string? search = null, [FromQuery] string? courier = null, [FromQuery] string? outcome = null,
        [FromQuery] string? district = null, [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null,
        CancellationToken ct = default) =>
        Ok(await _analytics.ParcelsAsync(new ParcelQuery(page, pageSize, search, courier, outcome, from, to, null, district), ct));

    /// <summary>
    /// Reuses ParcelQuery with courier, outcome and district set to null; filter goes in the eighth
    /// position.
    /// </summary>
    [HttpGet("buyers")]
    public async Task<IActionResult> Buyers([FromQuery] int page = 1, [FromQuery] int pageSize = 25,
        [FromQuery] string? search = null, [FromQuery] string? filter = null,
        [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default) =>
        Ok(await _analytics.BuyersAsync(new ParcelQuery(page, pageSize, search, null, null, from, to, filter, null), ct));

    /// <summary>
    /// Segments and forecast take no date range.
    /// </summary>
    [HttpGet("segments")]
    public async Task<IActionResult> Segments(CancellationToken ct) =>
        Ok(await _analytics.SegmentsAsync(ct));

    /// <summary>
    /// A null body becomes a request with an empty identifier array, so the service never receives
    /// a null input.
    /// </summary>
    [HttpPost("buyers/convert")]
    public async Task<IActionResult> ConvertBuyers([FromBody] ConvertBuyersRequest input, CancellationToken ct = default) =>
        ApiResults.ToOk(await _analytics.ConvertBuyersAsync(input ?? new ConvertBuyersRequest(Array.Empty<string>()), ct));

    [HttpGet("forecast")]
    public async Task<IActionResult> Forecast(CancellationToken ct) =>
        Ok(await _analytics.ForecastAsync(ct));

    [HttpGet("insights")]
    public async Task<IActionResult> Insights([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default) =>
        Ok(await _analytics.InsightsAsync(from ?? DefaultFrom(), to ?? DefaultTo(), ct));

    /// <summary>
    /// Follows the same default-range pattern as summary.
    /// </summary>
    [HttpGet("timing")]
    public async Task<IActionResult> Timing([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default) =>
        Ok(await _analytics.TimingAsync(from ?? DefaultFrom(), to ?? DefaultTo(), ct));
}
