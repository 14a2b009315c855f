using BusinessPlatform.Api.Approvals;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Approvals;
using BusinessPlatform.Domain.Enums;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Every action reads or changes stock or serials, so the whole controller sits behind the
/// "inventory" feature switch; moving an action elsewhere drops that gate unless the new class
/// carries it too.
/// </summary>
[ApiController]
[Route("api/inventory")]
[RequiresFeature("inventory")]
public sealed class InventoryController(IInventoryAdjustmentService adjustments, IStockTransferService transfers,
    IStockExpiryService expiry, IStockShortfallService shortfalls, ISalesService sales,
    ISerialRegisterService register) : TenantControllerBase
{
    /// <summary>Available serials for a product, each from one in-stock layer — feeds the POS serial picker
    /// (with a variant, only that variant's serials). Scoped to where you're selling — the active store or the
    /// serial's own warehouse in a multi-store company — so a store can't sell another store's unit.</summary>
    [HttpGet("serials")]
    public async Task<IActionResult> Serials([FromQuery] Guid productId, [FromQuery] Guid? variantId, [FromQuery] Guid? warehouseId, CancellationToken ct) =>
        ApiResults.ToOk(await sales.SerialsAsync(productId, variantId, warehouseId, ct));

    /// <summary>Read-only live serial register — every current in-hand serial with its
    /// warranty / lifecycle status. Warranty is COMPUTED at read (no stored column, no sweeper). Bounded.</summary>
    [HttpGet("serials/register")]
    public async Task<IActionResult> SerialRegister([FromQuery] int page = 1, [FromQuery] int pageSize = 25,
        [FromQuery] string? search = null, [FromQuery] string? filter = null, CancellationToken ct = default) =>
        Ok(await register.ListAsync(new PageRequest(page, pageSize, search, filter), ct));

    /// <summary>Stock layers that carry an expiry date — counter-visible. Positive in-hand lots
    /// fan out per lot for the expiry screen (dated and empty); a negative head pins to the oldest lot. Product name joined.</summary>
    [HttpGet("expiry-layers")]
    public async Task<IActionResult> ExpiryLayers([FromQuery] Guid productId, CancellationToken ct) =>
        ApiResults.ToOk(await expiry.ListAsync(productId, ct));

    /// <summary>Set or clear a layer's expiry date, from the counter's expiry edit.</summary>
    [HttpPut("expiry-layers/{id:guid}")]
    public async Task<IActionResult> SetLayerExpiry(Guid id, [FromBody] SetLayerExpiry input, CancellationToken ct) =>
        ApiResults.ToOk(await expiry.SetAsync(id, input.ExpiryDate, ct));

    /// <summary>Non-sale stock changes newest-first — receipts with their reason, search on product/reference/reason, bounded.</summary>
    [HttpGet("adjustments")]
    public async Task<IActionResult> ListAdjustments([FromQuery] int page = 1, [FromQuery] int pageSize = 25, [FromQuery] string? search = null, [FromQuery] AdjustmentReason? reason = null, [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default) =>
        Ok(await adjustments.ListAsync(new PageRequest(page, pageSize, Search: search, From: from, To: to), ct, reason));

    /// <summary>Non-payroll wastage — the sum of Wastage-reason loss receipts in a date range (accounting-entry hook: debit Wastage/Loss Account, credit Inventory).</summary>
    [HttpGet("adjustments/wastage-total")]
    public async Task<IActionResult> WastageTotal([FromQuery] DateOnly from, [FromQuery] DateOnly to, CancellationToken ct = default) =>
        Ok(new { wastage = await adjustments.WastageTotalAsync(from, to, ct) });

    /// <summary>Reverses an adjustment — opposite-sign receipt, audited, unwind-blocked (issues sold-against-short on
    /// a younger layer). Step-up gated.</summary>
    [HttpPost("adjustments/{id:guid}/reverse")]
    [OwnerApproval(ApprovalKind.AdjustmentReversal)]
    public async Task<IActionResult> ReverseAdjustment(Guid id, CancellationToken ct) =>
        ApiResults.ToOk(await adjustments.ReverseAsync(id, ct));

    /// <summary>Reclassifies an in-hand adjustment lot as Opening Balance in place.</summary>
    [HttpPost("adjustments/{id:guid}/reclassify-opening")]
    [OwnerApproval(ApprovalKind.AdjustmentReversal)]
    public async Task<IActionResult> ReclassifyAdjustment(Guid id, CancellationToken ct) =>
        ApiResults.ToOk(await adjustments.ReclassifyAsOpeningAsync(id, ct));

    /// <summary>Stock adjustment — quantity change at the current average cost or a
    /// standalone revaluation; a repricing against remaining stock sets every in-hand layer of the
    /// warehouse+product — it is not where opening inventory is entered (use Opening balances).
    /// NOT a variance recorder: a shortfall against recorded stock is caught as a quarantined sale instead.</summary>
    [HttpPost("adjustments")]
    [OwnerApproval(ApprovalKind.StockAdjustment)]
    public async Task<IActionResult> Adjust([FromBody] CreateAdjustment input, CancellationToken ct) =>
        ApiResults.ToOk(await adjustments.CreateAsync(input, ct));

    /// <summary>Blanket repricing of unsold stock: every on-hand warehouse+product position gets ONE
    /// new WAC in a single transaction. Step-up gated (owner approval).</summary>
    [HttpPost("revalue")]
    [OwnerApproval(ApprovalKind.StockRevaluation)]
    public async Task<IActionResult> Revalue([FromBody] RevalueStock input, CancellationToken ct) =>
        ApiResults.ToNoContent(await adjustments.RevalueAsync(input, ct));

    /// <summary>The bulk adjustment / price-factor tool: persistent per-category factors
    /// and/or explicit per-product selections, worked out from current standing prices into one revaluation per
    /// matched product — same WAC at every position in that warehouse. Step-up gated (owner approval).</summary>
    [HttpPost("revalue-bulk")]
    [OwnerApproval(ApprovalKind.StockRevaluation)]
    public async Task<IActionResult> RevalueBulk([FromBody] RevalueStockBulk input, CancellationToken ct) =>
        ApiResults.ToOk(await adjustments.RevalueBulkAsync(input, ct));

    /// <summary>Live preview of the filtered product set — feeds the confirm screen's "this will revalue N
    /// products" before the step-up counter opens, so the approval screen isn't a blind count.</summary>
    [HttpPost("revalue-bulk/preview")]
    public async Task<IActionResult> PreviewRevalueBulk([FromBody] RevalueStockBulk input, CancellationToken ct) =>
        ApiResults.ToOk(await adjustments.PreviewRevalueBulkAsync(input, ct));

    /// <summary>Negative-stock cure list — shortfalls awaiting a genuine purchase. Bounded — filter + page; `open` defaults to true (the cure list), false opens the whole reviewed history too.</summary>
    [HttpGet("shortfalls")]
    public async Task<IActionResult> ListShortfalls([FromQuery] bool open = true, [FromQuery] Guid? warehouseId = null, [FromQuery] int page = 1, [FromQuery] int pageSize = 25, CancellationToken ct = default) =>
        Ok(await shortfalls.ListAsync(open, warehouseId, new PageRequest(page, pageSize), ct));

    /// <summary>The owner's one cure decision on a shortfall head.</summary>
    [HttpPost("shortfalls/{id:guid}/review")]
    public async Task<IActionResult> ReviewShortfall(Guid id, CancellationToken ct) =>
        ApiResults.ToNoContent(await shortfalls.ReviewAsync(id, ct));

    /// <summary>Transfer history — every transfer, newest-first, paged and filtered by date range.</summary>
    [HttpGet("transfers")]
    public async Task<IActionResult> ListTransfers([FromQuery] int page = 1, [FromQuery] int pageSize = 25, [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default) =>
        Ok(await transfers.ListAsync(new PageRequest(page, pageSize, From: from, To: to), ct));

    /// <summary>Warehouse transfer — out + in at the source's average cost; no product cost change.</summary>
    [HttpPost("transfers")]
    public async Task<IActionResult> Transfer([FromBody] CreateTransfer input, CancellationToken ct) =>
        ApiResults.ToOk(await transfers.CreateAsync(input, ct));

    /// <summary>How many in-transit transfers await receipt in the current store — the badge behind the handoff
    /// UI.</summary>
    [HttpGet("transfers/incoming-count")]
    public async Task<IActionResult> IncomingTransfers(CancellationToken ct) =>
        Ok(new { count = await transfers.IncomingCountAsync(ct) });

    /// <summary>Transfer detail — header plus line qty and shipped value.</summary>
    [HttpGet("transfers/{id:guid}")]
    public async Task<IActionResult> GetTransfer(Guid id, CancellationToken ct) =>
        ApiResults.ToOk(await transfers.GetAsync(id, ct));

    /// <summary>Receipt-side counting of an in-transit transfer: the arriving
    /// store declares what actually came per line; shipped-vs-received variances land on its reconciliation queue.</summary>
    [HttpPost("transfers/{id:guid}/receive")]
    public async Task<IActionResult> ReceiveTransfer(Guid id, [FromBody] ReceiveTransfer input, CancellationToken ct) =>
        ApiResults.ToOk(await transfers.ReceiveAsync(id, input, ct));

    /// <summary>Cancels an in-transit transfer back to the source store. Step-up gated
    /// — a cancel is a stock reversal; refuses once received.</summary>
    [HttpPost("transfers/{id:guid}/cancel")]
    [OwnerApproval(ApprovalKind.DocumentCancellation)]
    public async Task<IActionResult> CancelTransfer(Guid id, [FromBody] CancelDocument? input, CancellationToken ct) =>
        ApiResults.ToOk(await transfers.CancelAsync(id, input?.Reason, ct));
}
