using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Accounting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>Thai VAT compliance: the monthly VAT cockpit (ภ.พ.30 — due
/// tracking across ม.77/ม.89/ม.86/ม.82), the VAT payment ledger (ชำระภาษี), and the books
/// backdate lock (ล็อกงบ).</summary>
[ApiController]
[Route("api/accounting")]
[RequiresFeature("report_vat_return")]
public sealed class VatController : TenantControllerBase
{
    /// <summary>
    /// Month rejects a month outside 1..12 with 400 before reaching the service. The year is passed
    /// through unchecked. The fy filter on the overview is optional and nullable.
    /// </summary>
    private readonly IVatService _vat;
    public VatController(IVatService vat) => _vat = vat;

    /// <summary>VAT cockpit — fiscal-year rows per month. Optional <c>?fy=2026-01-01</c>.</summary>
    [HttpGet("vat")]
    public async Task<IActionResult> Overview([FromQuery] DateOnly? fy, CancellationToken ct)
        => Ok(await _vat.OverviewAsync(fy, ct));

    /// <summary>One month's detail for the สรุป VAT report.</summary>
    [HttpGet("vat/{year:int}/{month:int}")]
    public async Task<IActionResult> Month(int year, int month, CancellationToken ct)
        => month is < 1 or > 12 ? BadRequest() : Ok(await _vat.MonthAsync(year, month, ct));

    /// <summary>Record a VAT payment (ชำระภาษี ภ.พ.30) — undo = cancel it.</summary>
    [HttpPost("vat/payments")]
    public async Task<IActionResult> Pay([FromBody] PayVat input, CancellationToken ct)
        => ApiResults.ToOk(await _vat.PayAsync(input, ct));

    /// <summary>Cancel a recorded VAT payment.</summary>
    [HttpPost("vat/payments/{id:guid}/cancel")]
    public async Task<IActionResult> CancelPayment(Guid id, CancellationToken ct)
        => ApiResults.ToNoContent(await _vat.CancelPaymentAsync(id, ct));

    /// <summary>Books lock (ล็อกงบ ม.87/2): documents dated on or before the cutoff cannot be
    /// changed.</summary>
    [HttpPut("books-lock")]
    public async Task<IActionResult> SetBooksLock([FromBody] SetBooksLock input, CancellationToken ct)
        => ApiResults.ToNoContent(await _vat.SetBooksLockAsync(input, ct));
}
