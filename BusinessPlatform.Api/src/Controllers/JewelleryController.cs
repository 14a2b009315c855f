using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Jewellery;
using BusinessPlatform.Application.Sales;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>Daily weight-based gold rates + the weighed/bulk gold sale.</summary>
[ApiController]
[Route("api/jewellery")]
[RequiresFeature("pos")]
public sealed class JewelleryController(IJewelleryService jewellery) : TenantControllerBase
{
    /// <summary>Today → yesterday → configured baselines; the unset part of a live snapshot falls back to the standing rates.</summary>
    [HttpGet("rates")]
    public async Task<IActionResult> Rates([FromQuery] DateOnly? date, CancellationToken ct) =>
        ApiResults.ToOk(await jewellery.RatesAsync(date, ct));

    /// <summary>Upserts the day's 24K and/or 22K rate; only the given karat's standing peso rate is recomputed.</summary>
    [HttpPut("rates")]
    public async Task<IActionResult> SetRate([FromBody] SetGoldRate input, CancellationToken ct) =>
        ApiResults.ToOk(await jewellery.SetRateAsync(input, ct));

    /// <summary>The gold sellable list — by carat + design category, optional search.</summary>
    [HttpGet("products")]
    public async Task<IActionResult> Products([FromQuery] string? search, CancellationToken ct) =>
        ApiResults.ToOk(await jewellery.ProductsAsync(search, ct));

    /// <summary>Sets a gold product's karat, category, and making charge — the marking screen.</summary>
    [HttpPut("products/{id:guid}")]
    public async Task<IActionResult> SetProduct(Guid id, [FromBody] SetGoldProduct input, CancellationToken ct) =>
        ApiResults.ToOk(await jewellery.SetProductAsync(id, input, ct));

    /// <summary>A product's serial pieces — powers the hallmark serial picker; in hand only by default.</summary>
    [HttpGet("products/{id:guid}/pieces")]
    public async Task<IActionResult> Pieces(Guid id, [FromQuery] bool inStockOnly = true, CancellationToken ct = default) =>
        ApiResults.ToOk(await jewellery.PiecesAsync(id, inStockOnly, ct));

    /// <summary>Scans a serial/ID tag and returns the matching gold piece — the POS weighed-scan pre-fill;
    /// in hand only, globally unique per company. No match → 404 (ProductNotFound).</summary>
    [HttpGet("pieces/find")]
    public async Task<IActionResult> FindPiece([FromQuery] string serial, CancellationToken ct) =>
        ApiResults.ToOk(await jewellery.FindPieceAsync(serial, ct));

    /// <summary>Sets a single gold piece's details — gross weight, making-charge override, purity test, stone weight.</summary>
    [HttpPut("pieces/{id:guid}")]
    public async Task<IActionResult> SetPiece(Guid id, [FromBody] SetPiece input, CancellationToken ct) =>
        ApiResults.ToOk(await jewellery.SetPieceAsync(id, input, ct));

    /// <summary>A non-committing price quote for one weighed/serial line — the live new-item charge preview; reconciles exactly with <c>sell</c>.</summary>
    [HttpPost("quote")]
    public async Task<IActionResult> Quote([FromBody] GoldQuoteInput input, CancellationToken ct) =>
        ApiResults.ToOk(await jewellery.QuoteAsync(input, ct));

    /// <summary>A non-committing net+tax quote for old-gold intakes — the live exchange credit; reconciles with <c>sell</c>'s oldGoldTotal/oldGoldTax.</summary>
    [HttpPost("old-gold/quote")]
    public async Task<IActionResult> QuoteOldGold([FromBody] List<OldGoldInput> input, CancellationToken ct) =>
        ApiResults.ToOk(await jewellery.QuoteOldGoldAsync(input, ct));

    /// <summary>Cash gold sale with optional old-gold exchange — posts the unified invoice and the rate snapshot
    /// new-item VAT on the sale charge only, never on the old-gold credit.</summary>
    [HttpPost("bills")]
    public async Task<IActionResult> Sell([FromBody] JewelleryBillInput input, CancellationToken ct) =>
        ApiResults.ToOk(await jewellery.SellAsync(input, ct));

    /// <summary>Permanently corrects a posted gold bill: reverses the sale and unwinds the old-gold
    /// intake as a rate-locked reversal.</summary>
    [HttpPost("bills/{id:guid}/cancel")]
    public async Task<IActionResult> CancelBill(Guid id, [FromBody] CancelDocument input, CancellationToken ct) =>
        ApiResults.ToNoContent(await jewellery.CancelBillAsync(id, input, ct));

    /// <summary>Daily gold report — units/grams/amount sold and old-gold reception over a date
    /// range (gold Sales/Purchase invoices only), from the same bill weight fields the purity and grams-in-hand logic reads. Bounded at 366 days.</summary>
    [HttpGet("report")]
    public async Task<IActionResult> Report([FromQuery] DateOnly from, [FromQuery] DateOnly to, CancellationToken ct) =>
        ApiResults.ToOk(await jewellery.ReportAsync(from, to, ct));
}
