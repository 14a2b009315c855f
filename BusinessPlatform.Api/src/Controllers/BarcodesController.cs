/*
 * Maps HTTP routes under api/barcodes onto IBarcodeService, with one service call per action,
 * inside a TenantControllerBase marked with RequiresFeature("barcode"). The map and products reads
 * hand the service value straight to Ok. Resolve, add, delete and generate-missing pass the
 * service result through ApiResults, which chooses the response.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Catalog;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

[ApiController]
[Route("api/barcodes")]
[RequiresFeature("barcode")]
public sealed class BarcodesController : TenantControllerBase
{
    private readonly IBarcodeService _barcodes;
    public BarcodesController(IBarcodeService barcodes) => _barcodes = barcodes;

    [HttpGet("map")]
    public async Task<IActionResult> Map(CancellationToken ct) => Ok(await _barcodes.MapAsync(ct));

    [HttpGet("resolve")]
    public async Task<IActionResult> Resolve([FromQuery] string code, CancellationToken ct) =>
        ApiResults.ToOk(await _barcodes.ResolveAsync(code, ct));

    [HttpGet("products")]
    public async Task<IActionResult> ListByProduct(CancellationToken ct) => Ok(await _barcodes.ListByProductAsync(ct));

    [HttpPost]
    public async Task<IActionResult> Add([FromBody] AddBarcodeInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _barcodes.AddAsync(input, ct));

    /// <summary>
    /// The guid route constraint means a request with a non-GUID id does not match this action at
    /// all.
    /// </summary>
    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct) =>
        ApiResults.ToNoContent(await _barcodes.DeleteAsync(id, ct));

    [HttpPost("generate-missing")]
    public async Task<IActionResult> GenerateMissing(CancellationToken ct) =>
        ApiResults.ToOk(await _barcodes.GenerateMissingAsync(ct));
}
