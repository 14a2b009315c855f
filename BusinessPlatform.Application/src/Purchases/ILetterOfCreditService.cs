using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;

namespace BusinessPlatform.Application.Purchases;

/// <summary>The LC's lifecycle (operator REVERSED): issuance creates nothing; the events are
/// the margin paid and those businesses-only purchase bills dispatching (each BILL holds ONE LC). The warehouse's goods-in stays the
/// ordinary purchase — it happens anyway when the delayed goods (ETA days/weeks later) arrive. Each event is one API call the
/// operator enters as it happens — a <b>default journal entry posted immediately</b>, connected to the bill's Inventory and
/// Accounts Payable accounts (operator: "first a default journal entry will be posted … then … using the corresponding
/// day end"). One margin payment per LC; so many di documents as needed; retire when the coverage is covered. Every
/// mutation is Accounting.Post-gated (UserPolicies.GuardedPermissionRequirements places the route).</summary>
public interface ILetterOfCreditService
{
    /// <summary>
    /// Paged list; status and supplier are optional filters, and null leaves that filter off.
    /// </summary>
    Task<PagedResult<LcListItem>> ListAsync(PageRequest page, LcStatus? status, Guid? supplierId, CancellationToken ct);
    /// <summary>
    /// One LC with its steps and linked bills; an unknown id comes back as a Result error, not an
    /// exception.
    /// </summary>
    Task<Result<LcDto>> GetAsync(Guid id, CancellationToken ct);

    /// <summary>Issue the LC: NO journal entry (no goods in — margin money in hand is not yet spent). Gated by
    /// <see cref="ILcReconciliation.LcLimitAsync"/> server-side when LimitCheckOnWrite is on (the guard the UI shows is advisory).</summary>
    Task<Result<LcDto>> OpenAsync(OpenLc input, CancellationToken ct);

    /// <summary>Edit master data (LC no, amount, margin ask, issue date, the operator's own supplier) — only on a StatusOfService
    /// or Issued LC (once a BILL holds it, the monetary fields are the journal's provenance).
    /// Free text aside, every reference goes through <c>RequireRefAsync</c> (business-first).</summary>
    Task<Result<LcDto>> UpdateAsync(Guid id, UpdateLc input, CancellationToken ct);

    /// <summary>Ship the goods: Issued → Shipped, date stamped (editable later via <see cref="UpdateAsync"/>'s UpdateChallan equivalent).
    /// No journal — the shipping date alone drives maturity tracking.</summary>
    Task<Result<LcDto>> ShipAsync(Guid id, DateOnly? on, CancellationToken ct);

    /// <summary>Pay the LC's own margin: Issued/Shipped → Paid (operator sequencing — the default first is now
    /// real money out, ON the LC's own settlement date (the LC issue date) so the statement's since-date totals can't go
    /// backwards even when this is recorded later): DR 2120 LC Margin Held / CR 1010 Cash (a [LC Margin] group entry).
    /// Once per LC; <see cref="PayLcMargin.Amount"/> defaults to the LC's own margin ask (margin-OUT knob).</summary>
    Task<Result<LcDto>> PayMarginAsync(Guid id, PayLcMargin input, CancellationToken ct);

    /// <summary>Retire the LC — Paid/Shipped → Retired, once the operator sees it has been fully de'd (finance's own LC book,
    /// the short-deposit/refund process). Refused while a BILL still holds an open maturity sub-lifecycle (operator, 2026-06-25) —
    /// a matured-but-unpaid LC isn't done being handled yet. Optional terminal note, sibling of the undo flows' own cancel reasons.</summary>
    Task<Result<LcDto>> RetireAsync(Guid id, RetireLc input, CancellationToken ct);

    /// <summary>Add ONE charge leg — another bank combine/process charge the LC's own head/debit receipt carries the
    /// tax on. Each call books cost → <c>LcProcessCharge</c> under the LC's OWN bill's vendor, keyed the stable X3010/X3020
    /// entity code (1→X3010, 2→X3010+X3020, 3+→X3010 again — 3+ NOT stacked, an operator entry permission, filed as a note — the F56/F57
    /// residency rule generalised one class up): ONE div per code for this LC+party, <see cref="UpdateLcDiv.Quantity"/> bumped on a repeat
    /// call (built what you billed once, not once per mistake — same rule as <c>IDiCompletion</c>). Cumulative per the operator's own FAQ
    /// (a second combine FEE on top, not a replacement) — nothing clamps a fee stacked past the margin ask, and like the margin
    /// itself the operator sees, it's still their own arrangement, not an arbitrary rule enforced here.</summary>
    Task<Result<LcDto>> ChargeAsync(Guid id, AddLcCharge input, CancellationToken ct);

    /// <summary>Cancel ONE LC step in isolation — operator (2026-06-26): "cancelling these steps is the
    /// only concern, interrupting the LC state or status or moving it back to the previous step should not be initiated by it".
    /// Valid only on a terminal step (StatusOfService/Cancelled) whose next step has already been cancelled, the way a bill's PR-chain
    /// line must already be 0/_/Cancelled before its own PO cancels; cancelling the root URC step alone also cancels every DI beneath it
    /// (a charge leg never holds one). Reverses this step's own posting exactly where one was made (PayMargin/Ship/Issue OR Retire) —
    /// Retire has none. A charge leg's mirror is a <see cref="IPurchaseReturnService"/> back to its div's own bill; a charge leg
    /// IN the middle of several legs on one LC reverses standalone, never re-deriving any later leg's own id afterwards.</summary>
    Task<Result<LcDto>> CancelStepAsync(Guid id, Guid stepId, CancelDocument input, CancellationToken ct);

    /// <summary>Cancel the LC entirely — every remaining step + every BILL link reversed at once (operator: allowed even after the
    /// margin was paid; any refund timing is their own future bank-side event, not this app's).</summary>
    Task<Result<LcDto>> CancelAsync(Guid id, CancelDocument input, CancellationToken ct);

    /// <summary>Link ONE operator-owned purchase BILL to this LC (operator's 2026-07-19 flow — issue with the URC + margin,
    /// create the BILLs later): the bill has no LC credit of its own until linked, so nobody is forced to name an LC at bill creation
    /// time. Re-links the bill's own inventory lines into <see cref="Domain.Purchases.Purchase.LcId"/> AND re-points every
    /// existing <see cref="Inventory.InventoryMovement"/> row for those lines (operator, 2026-07-23): every stock event from original
    /// receipt through any later challan/PO/RV — matched by product+variant+reference, the same composite identity <see cref="UnlinkBillAsync"/>
    /// reverses — to this LC, not just the original receipt row.
    /// Idempotent on the exact (LC, bill) pair already linked; 409 if the bill is deleted, or already holds a different LC.</summary>
    Task<Result<LcDto>> LinkBillAsync(Guid id, LinkLcBill input, CancellationToken ct);

    /// <summary>Reverse <see cref="LinkBillAsync"/>. 409 rather than touching a bill whose retirement has already matured
    /// (operator, 2026-06-25) — its invoice has been settled out of the LC's own credit already.</summary>
    Task<Result<LcDto>> UnlinkBillAsync(Guid id, Guid purchaseId, CancellationToken ct);
}
