using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Payments;

namespace BusinessPlatform.Application.Purchases;

/// <summary>
/// Single-step cash/credit purchase: create a purchase and stock
/// is received onto a storage location (main warehouse by default) immediately.
/// </summary>
public interface IPurchaseService
{
    /// <summary>Correct ONE line's received quantity/reference in place (implementation audit 2026-07-26): adjusts that line's own stock
    /// by the exact delta, re-prices the bill. Refused on a reconciled bill, a supplier return, an LC-linked bill, an inventory-consumption bill (F34), or zero <c>ExpandedPrice</c>.</summary>
    Task<Result<PurchaseDto>> CorrectAsync(Guid id, CorrectPurchase input, CancellationToken ct);
    /// <summary>
    /// Paged purchase register; SummaryAsync supplies the headline cards over the same purchases.
    /// </summary>
    Task<PagedResult<PurchaseListItem>> ListAsync(PageRequest page, CancellationToken ct);

    /// <summary>Cancel a purchase: reverse its own journal and put the received stock back out (two-leg offset) —
    /// the purchase-side twin of <see cref="ISalesService.CancelAsync"/>.
    /// For an inventory-consumption bill the reversal gives the consumed units back instead (its journal is DR
    /// operating account / CR sundry creditor, not stock/AP).</summary>
    Task<Result> CancelAsync(Guid id, CancelDocument input, CancellationToken ct);

    /// <summary>Headline cards for the single-step purchase register: purchase value this calendar month plus open
    /// dues from the supplier subledger (<c>Balance &gt; 0</c> — the positive balance the operator owes for received goods).</summary>
    Task<PurchaseSummaryDto> SummaryAsync(CancellationToken ct);

    /// <summary>A purchase header plus its ledger lines, or not found.</summary>
    Task<Result<PurchaseDto>> GetAsync(Guid id, CancellationToken ct);

    /// <summary>Create a purchase: stock is received onto the chosen
    /// storage location immediately (no separate "receive" step).</summary>
    Task<Result<PurchaseDto>> CreateAsync(CreatePurchase input, CancellationToken ct);

    /// <summary>Update an existing purchase: stock is re-COUNTED, not reversed and re-entered —
    /// a changed Received, or a changed timely/tardy War Zone split with only the delta between the
    /// old and new Timely amounts, or a changed UnitsReceived (F50), lands as ±delta one-leg
    /// lines (<c>Reference = "PURCHASE:&lt;id&gt;"</c>), and the journal is voided+recut only when its inputs
    /// (a changed cost or TotalAmount, or a changed item/variant on the SAME lifecycle doc — F58 residency) actually change.
    /// 409 if the purchase has already been through InventorySetting Challan, Purchase Reconciliation, any supplier return, or sits under a closed accounting month.</summary>
    Task<Result<PurchaseDto>> UpdateAsync(Guid id, UpdatePurchase input, CancellationToken ct);
}
