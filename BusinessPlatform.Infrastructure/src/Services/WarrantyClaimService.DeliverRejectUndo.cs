/*
 * Handles the later steps of a warranty claim: the vendor refusing, delivery to the customer,
 * outright rejection, and undoing earlier replace, vendor-receive and vendor-reject steps. Each
 * public entry point runs inside a transaction and locks the claim first. It then either returns
 * the unchanged claim when the step is already done, returns a conflict or validation error, or
 * posts journal entries and stock movements before updating claim fields and saving. Undo steps
 * must run in order: the vendor's answer is taken back before a stock replacement. Shared helpers
 * resolve control accounts, repoint the warranty record and append bounded notes.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Operations;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The claim as far as the customer cares. This service does not fix anything;
/// it keeps count of who holds what and what it is worth.
/// </summary>
internal sealed partial class WarrantyClaimService : IWarrantyClaimService
{
    /// <summary>
    /// Turns the vendor receivable into our own warranty cost. A repeat call returns the current
    /// claim unchanged. The voucher id is made before posting and kept as RejectVoucherId, so
    /// UndoVendorRejectAsync can later reverse exactly this entry.
    /// </summary>
    private async Task<Result<BusinessPlatform.Application.Sales.WarrantyClaimDto>> VendorRejectCoreAsync(
        Guid id, ClaimVendorRejected input, CancellationToken ct)
    {
        var c = await LockAsync(id, ct);
        if (c is null) return Error.NotFound("Claim not found.");
        // Already refused: returns the claim as it is, so a retried request does not post a second
        // write-off.
        if (c.VendorRejected) return Result.Success(await ToDtoAsync(c, ct));
        if (!VendorOpen(c) || c.Status is WarrantyClaimStatus.Received or WarrantyClaimStatus.Rejected)
            return Error.Conflict(
                "The vendor can refuse only a replacement already given from stock that it has not yet made good.");

        // The business clock's date is only the default; input.On, when given, sets the effective
        // date of the posting and of BackOn.
        var today = (await BusinessClock.TodayAsync(_db, ct)).Date;
        var on = input.On ?? today;
        var amount = c.ReceivableAmount;
        var voucherId = Guid.CreateVersion7();

        // The vendor will not pay, so what it owed becomes our own warranty cost.
        if (amount > 0m)
        {
            var expense = await ExpenseAsync(ct);
            var receivable = await ReceivableAsync(ct);
            // Two balanced lines: debit expense and credit the receivable, tagged with the vendor
            // party. For example, an amount of 120 gives a 120 debit to expense and a 120 credit
            // to the receivable.
            var posted = await _journal.PostAsync(on, JournalSource.Manual,
                AllocationTargetType.WarrantyClaimReject, voucherId,
                $"Warranty claim {c.Number}: vendor refused",
                [
                    new(expense, amount, 0m, null, "Vendor refused — warranty cost is ours"),
                    new(receivable, 0m, amount, c.VendorPartyId, "Claim on the vendor written off"),
                ], ct);
            // A posting failure returns before any claim field changes, so the claim is not marked
            // refused without its entry.
            if (posted.IsFailure) return posted.Error;
        }

        c.VendorRejected = true;
        // The voucher id is stored even when the amount is zero and nothing was posted; the undo
        // checks ReceivableAmount before reversing, so the two stay consistent.
        c.RejectVoucherId = voucherId;
        c.BackOn = on;
        if (!string.IsNullOrWhiteSpace(input.Note)) c.Notes = Append(c.Notes, input.Note);
        // Only SentToVendor advances to BackFromVendor. UndoVendorRejectAsync reverses this only
        // when no vendor unit was received.
        if (c.Status == WarrantyClaimStatus.SentToVendor) c.Status = WarrantyClaimStatus.BackFromVendor;

        return await SavedAsync(c, ct);
    }

    /// <summary>
    /// Closes the claim with the customer. For Replaced without a stock replacement, it also moves
    /// the warranty record to the vendor's returned unit. A repeat call on a delivered claim
    /// returns it unchanged.
    /// </summary>
    public Task<Result<BusinessPlatform.Application.Sales.WarrantyClaimDto>> DeliverAsync(
        Guid id, DeliverClaim input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, async token =>
        {
            var c = await LockAsync(id, token);
            if (c is null) return Error.NotFound("Claim not found.");
            if (c.Status == WarrantyClaimStatus.Delivered) return Result.Success(await ToDtoAsync(c, token));
            if (c.Status == WarrantyClaimStatus.Rejected) return Error.Conflict("This claim was rejected.");

            // If no stock replacement was given, the unit physically at the vendor has to be
            // recorded as back before it can be delivered.
            if (c.Status == WarrantyClaimStatus.SentToVendor && c.ReplacedFromStock is false)
                return Error.Conflict("The unit is still with the vendor. Record that it came back first.");

            // A blank serial becomes null. A null serial leaves the claim's and the warranty
            // record's serial untouched.
            var serial = string.IsNullOrWhiteSpace(input.ReplacementSerial)
                ? null : SerialLedger.Primary(input.ReplacementSerial);

            // REPLACED: either we gave one from stock, or the vendor's unit came back.
            if (input.Resolution == WarrantyResolution.Repaired)
            {
                // Repaired cannot be used once stock was handed out, because that stock
                // replacement is what the customer holds.
                if (c.ReplacedFromStock)
                    return Error.Validation(
                        "A replacement was already given from stock: deliver it as Replaced.");
            }
            else if (!c.ReplacedFromStock)
            {
                // Any resolution other than Repaired, without a stock replacement, means the
                // vendor's unit is what goes to the customer, so the claim must be BackFromVendor.
                if (c.Status != WarrantyClaimStatus.BackFromVendor)
                    return Error.Validation(
                        "Replaced needs either a replacement from stock or a unit back from the vendor.");

                if (serial is not null) c.ReplacementSerial = serial;
                // The warranty record keeps the claim's original product and variant and takes the
                // new serial only when one was given.
                await MoveWarrantyAsync(c, c.ProductId, c.VariantId, serial, token);
            }

            var today = (await BusinessClock.TodayAsync(_db, token)).Date;
            c.Resolution = input.Resolution;
            c.Status = WarrantyClaimStatus.Delivered;
            // Honoured, not silently today: a Saturday job closed on Monday is still
            // Saturday, and the whole rule is that the effective date is the one that counts.
            c.DeliveredOn = input.On ?? today;
            // The wall-clock moment is kept apart from DeliveredOn, which may be a backdated
            // effective date.
            c.DeliveredAtUtc = DateTimeOffset.UtcNow;
            if (!string.IsNullOrWhiteSpace(input.Notes)) c.Notes = Append(c.Notes, input.Notes);

            return await SavedAsync(c, token);
        }, ct);

    /// <summary>
    /// Refuses the claim outright without posting anything. It is blocked once stock was handed
    /// out, because that stock movement and its journal entry would otherwise stay in place with no
    /// claim to account for them.
    /// </summary>
    public Task<Result<BusinessPlatform.Application.Sales.WarrantyClaimDto>> RejectAsync(
        Guid id, RejectClaim input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, async token =>
        {
            var c = await LockAsync(id, token);
            if (c is null) return Error.NotFound("Claim not found.");
            if (c.Status == WarrantyClaimStatus.Rejected) return Result.Success(await ToDtoAsync(c, token));
            if (c.Status == WarrantyClaimStatus.Delivered)
                return Error.Conflict("The customer already has the unit back.");
            if (c.ReplacedFromStock)
                return Error.Conflict("A replacement was already given from stock. Undo that step first.");

            c.Status = WarrantyClaimStatus.Rejected;
            if (!string.IsNullOrWhiteSpace(input.Note)) c.Notes = Append(c.Notes, input.Note);
            return await SavedAsync(c, token);
        }, ct);

    /// <summary>
    /// Dispatches one undo by name. The name is trimmed and lowercased, so " Replace " matches
    /// "replace", and a null name becomes "" and falls to Unknown step. All undos share one
    /// effective date, which defaults to the business date.
    /// </summary>
    public Task<Result<BusinessPlatform.Application.Sales.WarrantyClaimDto>> UndoStepAsync(
        Guid id, UndoClaimStep input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, async token =>
        {
            var c = await LockAsync(id, token);
            if (c is null) return Error.NotFound("Claim not found.");

            var store = (await BusinessClock.TodayAsync(_db, token)).Date;
            var on = input.On ?? store;

            return (input.Step ?? "").Trim().ToLowerInvariant() switch
            {
                "replace" => await UndoReplaceAsync(c, on, token),
                "vendor-receive" => await UndoVendorReceiveAsync(c, on, token),
                "vendor-reject" => await UndoVendorRejectAsync(c, on, token),
                _ => Error.Validation("Unknown step."),
            };
        }, ct);

    // ──────────────────────────────────────────────── steps

    private async Task<Result<BusinessPlatform.Application.Sales.WarrantyClaimDto>> UndoReplaceAsync(
        WarrantyClaim c, DateOnly on, CancellationToken ct)
    {
        // Nothing to undo: the claim is returned unchanged, so repeats are harmless.
        if (!c.ReplacedFromStock) return Result.Success(await ToDtoAsync(c, ct));
        if (c.Status is WarrantyClaimStatus.Delivered or WarrantyClaimStatus.Rejected)
            return Error.Conflict(
                "The customer already has the replacement. It can't be taken back here.");
        // The vendor steps read WarehouseId and the replacement product fields that this method
        // clears, so their undo has to come first.
        if (c.VendorUnitReceived || c.VendorRejected)
            return Error.Conflict("Take back the vendor's answer first.");

        // The stock movement targets the replacement product when one was recorded, else the
        // claimed product and variant. For example, if ReplacementProductId is null, the claim's
        // ProductId and VariantId are used.
        var productId = c.ReplacementProductId ?? c.ProductId;
        var variantId = c.ReplacementProductId is null ? c.VariantId : c.ReplacementVariantId;
        // WarehouseId and ReplaceVoucherId are expected whenever ReplacedFromStock is true; .Value
        // throws if either is null.
        var wh = c.WarehouseId!.Value;
        var voucherId = c.ReplaceVoucherId!.Value;

        // STOCK comes back first.
        var applied = await _inventory.ApplyAsync(productId, variantId, wh, null!,
            StockMovementType.AdjustmentIn, 1m, c.ReplacementCost,
            AllocationTargetType.WarrantyClaimReplace, voucherId, null,
            on, ct);
        // If the stock cannot be returned, nothing else is reversed and the transaction returns
        // the error.
        if (applied.IsFailure) return applied.Error;

        // The journal reversal is attempted only when the replacement carried a cost.
        if (c.ReplacementCost > 0m)
        {
            var reversed = await _journal.ReverseAsync(AllocationTargetType.WarrantyClaimReplace,
                voucherId, on, $"Warranty claim {c.Number}: replacement taken back", null, ct);
            if (reversed.IsFailure) return reversed.Error;
        }

        // A serialised replacement is taken back from the customer into the same warehouse it
        // left.
        if (c.ReplacementSerial is { } repl)
            await SerialLedger.TakeBackFromCustomerAsync(_db, productId, repl, wh, ct);

        // The warranty record returns to the customer's original unit and serial.
        await MoveWarrantyAsync(c, c.ProductId, c.VariantId, c.Serial, ct);

        // Every replacement field is reset, ReceivableAmount included, so the claim looks as it
        // did before the replacement.
        c.ReplacedFromStock = false;
        c.ReplacedOn = null;
        c.ReplaceVoucherId = null;
        c.ReplacementProductId = null;
        c.ReplacementVariantId = null;
        c.WarehouseId = null;
        c.ReplacementCost = 0m;
        c.ReceivableAmount = 0m;
        c.ReplacementSerial = null;

        return await SavedAsync(c, ct);
    }

    private async Task<Result<BusinessPlatform.Application.Sales.WarrantyClaimDto>> UndoVendorReceiveAsync(
        WarrantyClaim c, DateOnly on, CancellationToken ct)
    {
        // Nothing received from the vendor: the claim is returned unchanged.
        if (!c.VendorUnitReceived) return Result.Success(await ToDtoAsync(c, ct));

        var productId = c.ReplacementProductId ?? c.ProductId;
        var variantId = c.ReplacementProductId is null ? c.VariantId : c.ReplacementVariantId;
        var wh = c.WarehouseId!.Value;
        var voucherId = c.VendorVoucherId!.Value;

        if (c.VendorUnitSerial is { } unitSerial)
        {
            // The serial is removed first; a failure stops before any stock moves.
            var taken = await SerialLedger.RemoveReceivedAsync(_db, productId, unitSerial, ct);
            if (taken.IsFailure) return taken.Error;
        }

        var value = c.VendorUnitValue;
        var applied = await _inventory.ApplyAsync(productId, variantId, wh, null!,
            StockMovementType.AdjustmentOut, -1m, 0m,
            AllocationTargetType.WarrantyClaimVendorReceive, voucherId, null,
            on, ct, undoReceiptValue: value);
        // The unit leaves stock as an adjustment out. undoReceiptValue passes the value it was
        // received at.
        if (applied.IsFailure) return applied.Error;

        // The actual cost of the removal is rounded to four places, away from zero, before it is
        // compared with the recorded value.
        var actualCost = Math.Round(applied.Value!.CostAmount, 4,
            MidpointRounding.AwayFromZero);

        // Taking it back out removes it at the COST IT WENT IN WITH. If stock has since
        // revalued the lot, that difference has to go somewhere, or the ledger quietly
        // stops agreeing with the stock.
        if (value > 0m)
        {
            // Example: recorded value 50 and actual cost 52.30 give a gap of 2.30, so expense is
            // debited and inventory credited by 2.30. An actual cost of 48 gives -2, so inventory
            // is debited and expense credited by 2. Gaps of 0.005 or less add no lines.
            var gap = Math.Round(actualCost - value, 4);
            List<JournalLineInput>? extra = null;
            if (Math.Abs(gap) > 0.005m)
            {
                var inv = await _journal.ResolveControlAccountAsync(
                    ControlAccountType.Inventory, ct);
                var expense = await ExpenseAsync(ct);
                extra = gap > 0m
                    ? [
                        new(expense, gap, 0m, null, "Cost difference on taking the vendor's unit back out"),
                        new(inv, 0m, gap, null, "Cost difference on taking the vendor's unit back out"),
                    ]
                    : [
                        new(inv, -gap, 0m, null, "Cost difference on taking the vendor's unit back out"),
                        new(expense, 0m, -gap, null, "Cost difference on taking the vendor's unit back out"),
                    ];
            }

            // The extra lines, if any, are posted together with the reversal of the receipt
            // voucher.
            var reversed = await _journal.ReverseAsync(AllocationTargetType.WarrantyClaimVendorReceive,
                voucherId, on, $"Warranty claim {c.Number}: vendor's unit taken back out", extra, ct);
            if (reversed.IsFailure) return reversed.Error;
        }

        // The received-unit fields are cleared so the vendor-receive step can be recorded again.
        c.VendorUnitReceived = false;
        c.VendorUnitValue = 0m;
        c.VendorUnitSerial = null;
        c.VendorVoucherId = null;

        return await SavedAsync(c, ct);
    }

    private async Task<Result<BusinessPlatform.Application.Sales.WarrantyClaimDto>> UndoVendorRejectAsync(
        WarrantyClaim c, DateOnly on, CancellationToken ct)
    {
        // Not refused: the claim is returned unchanged.
        if (!c.VendorRejected) return Result.Success(await ToDtoAsync(c, ct));

        var voucherId = c.RejectVoucherId!.Value;

        // The same condition as the posting in VendorRejectCoreAsync: a zero receivable posted
        // nothing, so there is nothing to reverse.
        if (c.ReceivableAmount > 0m)
        {
            var reversed = await _journal.ReverseAsync(AllocationTargetType.WarrantyClaimReject,
                voucherId, on, $"Warranty claim {c.Number}: vendor refusal withdrawn", null, ct);
            if (reversed.IsFailure) return reversed.Error;
        }

        c.VendorRejected = false;
        c.RejectVoucherId = null;
        // The unit only counted as back because of the refusal, so it is at the vendor again.
        if (c.Status == WarrantyClaimStatus.BackFromVendor && !c.VendorUnitReceived)
        {
            c.Status = WarrantyClaimStatus.SentToVendor;
            c.BackOn = null;
        }
        return await SavedAsync(c, ct);
    }

    // ──────────────────────────────────────────────── helpers

    private Task<Guid> ReceivableAsync(CancellationToken ct) =>
        _journal.EnsureControlAccountAsync(ControlAccountType.WarrantyClaimsReceivable,
            "1290", "Warranty claims receivable", AccountType.Asset, NormalBalance.Debit, ct);

    /// <summary>
    /// Returns the id of the warranty expense control account. The code, name, type and normal
    /// balance are passed to EnsureControlAccountAsync, and ReceivableAsync does the same for the
    /// receivable account.
    /// </summary>
    private Task<Guid> ExpenseAsync(CancellationToken ct) =>
        _journal.EnsureControlAccountAsync(ControlAccountType.WarrantyExpense,
            "6390", "Warranty expense", AccountType.Expense, NormalBalance.Debit, ct);

    /// <summary>
    /// Move the warranty record to the unit the shop stands behind NOW.
    /// The serial is changed only when one is given.
    /// </summary>
    private async Task MoveWarrantyAsync(
        WarrantyClaim c, Guid? productId, Guid? variantId, string? serial, CancellationToken ct)
    {
        // A claim with no linked warranty record, or a null product, is silently left as it is.
        if (c.WarrantyRecordId is not { } rid || productId is null) return;
        var record = await _db.WarrantyRecords.FirstOrDefaultAsync(w => w.Id == rid, ct);
        if (record is null) return;

        // The record is changed in the tracked context and is persisted only when the caller
        // saves.
        record.ProductId = productId.Value;
        record.VariantId = variantId;
        if (serial is not null) record.Serial = serial;
    }

    /// <summary>
    /// Adds a note to the claim's notes.
    /// Bounded because Notes is not unlimited and a long-running claim must not start
    /// failing to save.
    /// </summary>
    private static string Append(string? notes, string add)
    {
        // Entries are joined with " · ". For example, "Box damaged" plus " left at desk " gives
        // "Box damaged · left at desk".
        var s = string.IsNullOrWhiteSpace(notes) ? add.Trim() : $"{notes} · {add.Trim()}";
        // Past 1000 characters the tail is cut, so once the notes are full the newest text is the
        // part lost.
        return s.Length <= 1000 ? s : s[..1000];
    }
}
