using System;
using System.Collections.Generic;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Journal;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Numbering;
using BusinessPlatform.Application.Payments;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Bepari consignment — stock received and sold on an agreed commission.
///
/// A received lot books no accounting entry: the borrowed stock is the
/// consignor's, not ours. Stock LEAVES only when a sale settles, and then it
/// moves through the one sanctioned consignment route — a non-stocking "issued
/// to party" line in the normal sales service — so a settled sale prices out to
/// prime cost and a cancelled one restores the lot, via the cost rules already
/// in place, not parallel logic.
///
/// A settlement is then balanced by a journal entry DIRECTLY (rupees, no stock
/// account): Sales for gross, Cash for what the buyer paid, the consignor's
/// share to their economic account (Accounts Payable when credit), the take to
/// Commission Income. Unsold stock is recovered at true cost as a write-off.
/// Without the direct post the gross would have landed in Sales a second time —
/// the entry the issued sale itself already made.
///
/// Late settlements fold in through a Many-to-Complete: each settlement is
/// allocated specific lots, and sold goods from several settlements configure
/// one lot — the grower is paid the whole lot's net, the take whatever the
/// individual settlements earned.
/// </summary>
public sealed partial class ConsignmentService(
    AppDbContext db,
    INumberingService numbering,
    IJournalService journal,
    ISettingsService settings,
    IBranchAccess branch) : IConsignmentService
{
    /// <summary>
    /// Formats an amount for messages with the taka sign, thousands separators and at most two
    /// decimals, so 1234.5 shows as ৳1,234.5.
    /// </summary>
    private static string Tk(decimal amount) => $"৳{amount:#,##0.##}";

    /// <summary>
    /// Totals are rounded to the poisha BEFORE they are compared or posted —
    /// otherwise a true register and the rounded display drift by the last
    /// paisa, and the settlement refuses itself for being one paisa out.
    /// </summary>
    private static decimal Poisha(decimal amount) =>
        Math.Round(amount, 2, MidpointRounding.AwayFromZero);

    // ------------------------------------------------------------------ register

    public async Task<PagedResult<LotListItem>> ListLotsAsync(PageRequest page, ConsignmentLotStatus? status,
        Guid? consignorId, CancellationToken ct)
    {
        // Filters stack in order: status, then consignor, then branch. A null filter branch means
        // the user sees every branch.
        var q = db.ConsignmentLots.AsNoTracking();
        if (status is not null) q = q.Where(l => l.Status == status);
        if (consignorId is not null) q = q.Where(l => l.ConsignorPartyId == consignorId);

        var filter = await branch.GetAsync(ct);
        if (filter.FilterBranchId is { } bId) q = q.Where(l => l.BranchId == bId);

        var rows = await q
            .OrderByDescending(l => l.ReceivedOn).ThenByDescending(l => l.CreatedAtUtc)
            .Skip(page.Skip).Take(page.Clamped())
            .Select(l => new
            {
                l.Id, l.LotNumber, l.ConsignorPartyId,
                ConsignorName = l.ConsignorParty.Name, l.ReceivedOn,
                l.Quantity, Remaining = l.Quantity, l.Status, l.CommissionPercent,
            })
            .ToListAsync(ct);
        // The count runs on the filtered query without paging, so it is the full match count for
        // the pager.
        var total = await q.CountAsync(ct);

        return new PagedResult<LotListItem>([.. rows.Select(r => new LotListItem(
            r.Id, r.LotNumber, r.ConsignorPartyId, r.ConsignorName, r.ReceivedOn,
            r.Quantity, r.Remaining, r.Status, r.CommissionPercent))], total, page.Page, page.Clamped());
    }

    public async Task<Result<LotDto>> GetLotAsync(Guid id, CancellationToken ct)
    {
        var lot = await db.ConsignmentLots.AsNoTracking().Include(l => l.Lines)
            .FirstOrDefaultAsync(l => l.Id == id, ct);
        // A lot from a branch the user cannot reach is reported as not found, so its existence is
        // not revealed.
        if (lot is not null && (await branch.GuardDocumentAsync(lot.BranchId, ct)) is not null)
            lot = null;
        return lot is null ? Error.NotFound("Lot not found.") : Result.Success(await ToLotDtoAsync(lot, ct));
    }

    /// <summary>
    /// Receiving allocates the lot number from the SAME sequence a GRN
    /// self-allocates its Number from — so a concurrent GRN and lot receive
    /// can draw the same value, and the loser dies on the
    /// (business, document type, Number) uniqueness index at save. That
    /// exception carries the recorded-row constraint inside, which the retry
    /// helper maps to a Validation failure ("New receipt and take one more
    /// attempt") — the one true statement for this race. Rolling the shared
    /// sequence row back refunds the number; the retry then allocates afresh.
    /// </summary>
    public Task<Result<LotDto>> ReceiveLotAsync(ReceiveLot input, CancellationToken ct) =>
        UnitOfWork.InTransactionWithRaceRetryAsync(db, token => ReceiveLotCoreAsync(input, token), ct);

    private async Task<Result<LotDto>> ReceiveLotCoreAsync(ReceiveLot input, CancellationToken ct)
    {
        // A new lot is stamped with the active branch, not the list filter branch.
        var access = await branch.GetAsync(ct);
        var branchId = access.ActiveBranchId;
        var consignor = await db.Parties.FirstOrDefaultAsync(p => p.Id == input.ConsignorPartyId, ct);
        if (consignor is null) return Error.NotFound("Consignor not found.");
        // Walk-in and customer-only parties are refused as consignors. Suppliers, and parties that
        // are both customer and supplier, pass.
        if (ConsignorKindError(consignor) is { } badKind) return badKind;

        // The flow's whole point: a commodity and a graded one live on two
        // legs, and a lot belongs to exactly one. "Grading" reports for the
        // payout receipt; "Quote and You Grade" prices both legs from the
        // range the supplier quotes. Empty means "you decide at settlement".
        var type = input.LotType?.Trim()
            ?? throw new ArgumentException("LotType is required.");
        // The value is trimmed before the check, so padded input passes. A null type throws before
        // any lookup that depends on it.
        if (type is not (ConsignmentLotType.Graded or ConsignmentLotType.Commodity or ConsignmentLotType.QuoteAndYouGrade))
            throw new ArgumentException("LotType must be Graded, Commodity or QuoteAndYouGrade.");

        // A source bill is OPTIONAL (doctrine 21): a lot may be captured from
        // a stock count long before the bepari's bill arrives. When one IS
        // cited it still has to be the bepari's own un-voided bill, never
        // over-assigned — one source bill must not spawn two lots.
        if (input.SourceGrn?.GrnId is { } grnId)
        {
            var grn = await db.GoodsReceipts.Include(g => g.Lines)
                .FirstOrDefaultAsync(g => g.Id == grnId, ct);
            if (grn is null)
                throw new ArgumentException("Goods receipt not found.");
            if (grn.LifecycleStatus == RecordLifecycleStatus.Cancelled)
                throw new InvalidOperationException("A voided goods receipt carries no stock to make into a lot.");
            if (grn.ConsignorPartyId != input.ConsignorPartyId)
                throw new InvalidOperationException("That bill belongs to a different bepari.");
            // Only lines of the cited origin count toward the cap, so each origin of one bill is
            // capped separately.
            var sourceQty = grn.Lines.Where(l => l.LineOrigin == input.SourceGrn.LineOrigin)
                .Sum(l => l.Quantity);
            var receiving = input.Lines.Sum(l => l.Quantity);
            if (receiving > sourceQty)
                throw new ArgumentException("A lot's quantity can never exceed the goods receipt line it is taken from.");
            // This counts what earlier lots already drew from the same bill line. The nullable
            // cast turns "no rows" into 0 instead of a failed sum. With 100 on the bill, 60
            // already taken and 50 arriving, 110 exceeds 100 and the receive is refused.
            var taken = await db.ConsignmentLotLines
                .Where(l => l.SourceGrnId == grnId && l.SourceGrnLineOrigin == input.SourceGrn.LineOrigin)
                .SumAsync(l => (decimal?)l.Quantity, ct) ?? 0m;
            if (taken + receiving > sourceQty)
                throw new InvalidOperationException("That receipt line is already assigned to lots.");

            // #34 — the bill's OWN value, visible when composing. A lot may be
            // BOUGHT for more than the bill says (bilti near-tripled a lot), so
            // the bill is shown as information and never caps the lot.
            if (input.SourceGrn.LineOrigin == GoodsReceiptLineOrigin.AsGiven)
            {
                var billValue = grn.Lines.Where(l => l.LineOrigin == GoodsReceiptLineOrigin.AsGiven)
                    .Sum(l => l.Cost);
                var billQty = grn.Lines.Where(l => l.LineOrigin == GoodsReceiptLineOrigin.AsGiven)
                    .Sum(l => l.Quantity);
                // The bill-value note is traced only when this lot takes the whole line, because a
                // partial lot's value cannot be compared with the bill.
                if (receiving == sourceQty && billValue > 0m)
                    Capture(PosTrace.Step(
                        $"Bill {grn.Number}: {billQty:0.##} kg for {billValue:#,0.##} on the bill — " +
                        $"as bought {input.UnitCost:0.##}/kg. A lot follows what you paid; the bill never caps it."));
            }
        }

        // STAMP, do not summarise: a settlement must replay the gross as it
        // waited at receipt, so a rate change between receipt and settlement
        // can never touch a held lot. An unknown type is refused — there is no
        // honest formula for it, and silence here would price it as Graded.
        var settlementType = settings.ConsignorSettlementType(type) ?? throw new ArgumentException(
            $"Lot type '{type}' has no settlement formula.");
        // A rate given on the request takes precedence over the configured default for the
        // settlement kind.
        var commission = input.CommissionPercent
            ?? settings.ConsignmentCommissionPercent(settlementType);
        // Magnitude forms must agree with the stamped kind: applied to full GST
        // they would invent far more documentary value than was deposited — an
        // over-settlement the chain could settle "gross square" while the
        // consignor was shortchanged. Commission is not validated here:
        // arrival-only standing deals carry NO agreed percentage by design, and
        // the settling bill supplies whatever the deal settled at.
        if (settlementType is SettlementType.MinusTax or SettlementType.PlusTax)
            throw new ArgumentException(
                $"A '{type}' lot cannot carry settlement kind '{settlementType}'.");
        // A magnitude deduction must stay BELOW full price — 1.00 would
        // configure gross to zero and let "settling" deposit nothing while
        // clearing stock and books. Only the commission arm admits 1.
        if (commission is null || commission < 0m ||
            (settlementType == SettlementType.CommissionOnProductPrice ? commission > 1m : commission >= 1m))
            throw new ArgumentException("The commission rate must be zero or more and below 100%.");

        // The number is drawn inside the transaction, so any throw below rolls it back along with
        // the lot.
        using var no = await numbering.AllocateAsync(BranchId.FromDomain(branchId), DocumentType.ConsignmentLot, ct);
        var lotNo = no.Number;

        decimal total = 0;
        int qty = 0;
        var lines = new List<ConsignmentLotLine>();
        foreach (var l in input.Lines)
        {
            // Each line is rounded to the poisha before it is summed, so the lot total always
            // equals the sum of the line totals it stores. For example, 3 × 33.335 = 100.005
            // becomes 100.01 on that line.
            var lineTotal = Poisha(l.Quantity * l.UnitCost);
            total += lineTotal;
            qty += l.Quantity;
            lines.Add(new ConsignmentLotLine(l.ProductId, l.VariantId, l.Quantity, l.UnitCost, lineTotal,
                input.SourceGrn?.GrnId, input.SourceGrn?.LineOrigin));
        }
        // This check runs after the loop, so an empty line list or all-zero quantities is refused.
        // The throw rolls back the number just drawn.
        if (qty <= 0) throw new ArgumentException("A lot must contain at least one unit.");

        // Gross is figured over the lot's whole quantity, so adding quantities of different units
        // would be meaningless.
        ThrowIfMixedUnits(await LinesMixUnitsAsync(lines.Select(l => l.ProductId), ct),
            "A lot holds goods of one unit — the lot's gross is computed across all its quantity.");

        var lot = new ConsignmentLot(lotNo, consignor.Id, input.ReceivedOn, qty,
            type, settlementType, commission, total, branchId, input.Note);
        lines.ForEach(l => lot.Lines.Add(l));
        db.ConsignmentLots.Add(lot);

        // The source receipt's attention is consumed only when a bill was cited. It happens in the
        // same save as the lot.
        if (input.SourceGrn is { } source)
            await ConsumeSourceAttentionAsync(source.GrnId,
                $"BUSINESS ACTION: Bepari lot {lotNo} was registered from this receipt. A lot is valuation — it moved no further stock.",
                ct);

        // The save must come first so the outbox can stage events for rows that now exist.
        await db.SaveChangesAsync(ct);
        await db.StageOutboxAsync(ct);

        // At receipt nothing is sold yet, so remaining equals the quantity received.
        return Result.Success(new LotDto(lot.Id, lotNo, consignor.Id, consignor.Name, input.ReceivedOn,
            qty, qty, ConsignmentLotStatus.Open, commission, Trace(),
            [.. lines.Select(l => new LotLineDto(l.ProductId, l.VariantId, l.Quantity, l.Quantity,
                l.UnitCost, l.UnitCost, l.TotalCost))],
            qty, input.LotType?.Trim(), SettlementType: settlementType));
    }

    public Task<Result> CancelLotAsync(Guid id, CancelDocument input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(db, token => CancelLotCoreAsync(id, token), ct);

    private async Task<Result> CancelLotCoreAsync(Guid id, CancellationToken ct)
    {
        var lot = await db.ConsignmentLots.Include(l => l.Lines).FirstOrDefaultAsync(l => l.Id == id, ct);
        if (lot is null) return Error.NotFound("Lot not found.");
        if (await branch.GuardDocumentAsync(lot.BranchId, ct) is { } denied)
            return denied;
        // Only an open lot can be cancelled; any other status has already moved on.
        if (lot.Status != ConsignmentLotStatus.Open)
            return Error.Conflict("A lot that has already sold something cannot be cancelled.");
        // A lame duck can never hold Remaining = 0 (only Cancel flips it, and
        // any settlement line refuses a cancelled lot), but that reasoning
        // lives far away — pin it here so the invariant is local and cannot
        // silently rot: a lot with nothing left to sell has sold something.
        if (lot.Remaining <= 0m)
            return Error.Conflict("A lot with nothing left to sell has sold something.");
        // An open no-receipt lot carries a deferred settlement promise.
        // Cancelling the lot would orphan it: the source bill must settle
        // against a LIVE lot, so the promise could never come due.
        if ((await SourceForNoReceiptLotAsync(id, ct)).SettlementPromiseLive)
            return Error.Conflict(
                "This lot carries a live settlement promise — resolve its " +
                "facts (reopen or correct the source bill first) before " +
                "cancelling the lot.");

        // The compensating moves are numbered from the stock-receipt sequence, not the lot's own
        // sequence.
        var receipt = await numbering.AllocateAsync(BranchId.FromDomain(lot.BranchId),
            DocumentType.StockReceipt, ct);
        const string reason = "Lot cancelled — undone stock receipt.";
        // Lines without a product carry no stock, so they are left out of the unit check.
        var linesWithProduct = await db.ConsignmentLotLines.AsNoTracking()
            .Where(l => l.ConsignmentLotId == lot.Id && l.ProductId != null)
            .Select(l => new { l.ProductId, l.VariantId, l.Quantity, l.TotalCost })
            .ToListAsync(ct);
        ThrowIfMixedUnits(await LinesMixUnitsAsync(linesWithProduct.Select(l => l.ProductId), ct),
            "A lot holds goods of one unit — its inverse line must be a single, valid unit move.");
        // Project the WHOLE lot first, before one line mutates: per-line guards
        // throw partway through the loop and would leave the lot half-reversed
        // when the caller opens its own (nested) transaction.
        InventoryService.ThrowIfOutcomesOutOfOrder(lot.Lines.Select(cl => new InventoryService.LineOutcome(
            InventoryDirection.Out, cl.ProductId, cl.VariantId,
            cl.Quantity, cl.TotalCost, cl.Quantity, cl.TotalCost)));

        // Movement line numbers start at 1 and advance only for lines that actually produce a
        // reversal.
        int i = 1;
        foreach (var line in lot.Lines)
        {
            // A line with nothing sold directly needs no stock move. It is only marked cancelled,
            // with no movement linked.
            if (line.QuantitySoldDirect == 0m)
            {
                line.MarkCancelled();
                continue;
            }
            // The frame form keeps an even live class riding on an odd
            // residual into the branch that now holds it — a bare quantity is
            // stranded against an empty classes-only opening there.
            var inverse = new InventoryMovement(InventoryDirection.Out, line.ProductId, line.VariantId,
                line.QuantitySoldDirect, line.TotalCost, MovementReason.CompensatingReversal, lot.BranchId,
                receipt.Number, new MovementSource(SourceDocumentType.ConsignmentLot, lot.Id, SourceLineId: line.Id),
                lineNumber: i++, reason: reason,
                serial: line.FrameClassQuantity > 0m
                    ? new MovementSerial(null, line.FrameClassQuantity)
                    : null);
            // The movement is linked back to its lot line through the source, so the reversal can
            // be traced per line.
            db.InventoryMovements.Add(inverse);
            line.MarkCancelled(inverse.Id);
        }

        // The lot flips to cancelled only after every line is handled. The checks above ran first,
        // so the loop never fails partway through.
        lot.Cancel();
        // Balances are applied after the save, so they follow the movements that were persisted.
        // Outbox staging comes last.
        await db.SaveChangesAsync(ct);
        // Every product line yields a delta, including lines with zero quantity sold directly.
        await db.ApplyBalanceBatchAsync(
            lot.Lines.Where(l => l.ProductId != null).Select(l => new InventoryService.BalanceDelta(
                InventoryDirection.Out, lot.BranchId, l.ProductId!.Value, l.VariantId, l.QuantitySoldDirect,
                l.TotalCost, $"{DocumentType.ConsignmentLot.Code()}:{lot.Id}")), ct);
        await db.StageOutboxAsync(ct);
        return Result.Success();
    }

    // ---------------------------------------------------------------- settlement

    public async Task<Result<SettlementFigures>> PreviewSettlementAsync(Guid lotId, SettleLot input,
        CancellationToken ct)
    {
        var lot = await db.ConsignmentLots.AsNoTracking().Include(l => l.Lines)
            .FirstOrDefaultAsync(l => l.Id == lotId, ct);
        if (lot is null || await branch.GuardDocumentAsync(lot.BranchId, ct) is not null)
            return Error.NotFound("Lot not found.");
        // The preview refuses the same non-open lots that settlement would refuse, so a preview
        // never shows figures that cannot be recorded.
        if (lot.Status != ConsignmentLotStatus.Open)
            return Error.Conflict("This lot is not open.");

        // The preview runs the same working as settlement on an untracked lot, and nothing is
        // saved.
        var worked = await WorkAsync(lot, input, ct);
        return worked.IsFailure ? worked.Error : Result.Success(worked.Value.Figures);
    }

    public Task<Result<SettlementDto>> SettleLotAsync(Guid lotId, SettleLot input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(db, token => SettleLotCoreAsync(lotId, input, token), ct);

    public Task<Result> CancelSettlementAsync(Guid id, CancelDocument input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(db, token => CancelSettlementCoreAsync(id, input, token), ct);

    public Task<Result<AdvanceDto>> RecordAdvanceAsync(RecordAdvance input, CancellationToken ct) =>
        UnitOfWork.InTransactionWithRaceRetryAsync(db, token => RecordAdvanceCoreAsync(input, token), ct);

    public async Task<IReadOnlyList<AdvanceDto>> ListAdvancesAsync(Guid? consignorId, CancellationToken ct)
    {
        var access = await branch.GetAsync(ct);
        var filterBranch = access.FilterBranchId;
        // Returns at most 200 advances, newest date first, with creation time breaking ties. A
        // null branch or consignor means no filter on that field.
        var rows = await db.ConsignmentAdvances.AsNoTracking()
            .Where(a => (filterBranch == null || a.BranchId == filterBranch)
                && (consignorId == null || a.ConsignorPartyId == consignorId))
            .OrderByDescending(a => a.Date).ThenByDescending(a => a.CreatedAtUtc)
            .Take(200)
            .ToListAsync(ct);

        // Names and payment numbers are fetched in one batch each. Anything missing shows as an
        // empty string.
        var names = await PartyNamesAsync(rows.Select(r => r.ConsignorPartyId), ct);
        var numbers = await PaymentNumbersAsync(rows.Select(r => r.PaymentId), ct);

        // The outstanding amount is the advance minus what has been applied. For example, 5,000
        // with 1,200 applied leaves 3,800.
        return rows.Select(a => new AdvanceDto(a.Id, numbers.GetValueOrDefault(a.PaymentId, ""),
            a.ConsignorPartyId, names.GetValueOrDefault(a.ConsignorPartyId, ""), a.Date,
            a.Amount, a.AppliedAmount, a.Amount - a.AppliedAmount, a.Status, a.Note)).ToList();
    }

    private async Task<Result<AdvanceDto>> AdvanceDtoAsync(Guid id, CancellationToken ct)
    {
        var a = await db.ConsignmentAdvances.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (a is null) return Error.NotFound("Dadon not found.");

        var names = await PartyNamesAsync([a.ConsignorPartyId], ct);
        var numbers = await PaymentNumbersAsync([a.PaymentId], ct);

        return Result.Success(new AdvanceDto(a.Id, numbers.GetValueOrDefault(a.PaymentId, ""),
            a.ConsignorPartyId, names.GetValueOrDefault(a.ConsignorPartyId, ""), a.Date,
            a.Amount, a.AppliedAmount, a.Amount - a.AppliedAmount, a.Status, a.Note));
    }

    public Task<Result> CancelAdvanceAsync(Guid id, CancelDocument input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(db, token => CancelAdvanceCoreAsync(id, input, token), ct);

    private static Error? ConsignorKindError(Party consignor)
    {
        // A null return means the party is acceptable as a consignor.
        if (!consignor.IsSystemWalkIn && consignor.Kind != PartyKind.Customer)
            return null;
        return Error.Validation(
            "A consignor must be a supplier (or a customer and supplier) in your party list. Add the bepari as a supplier first.");
    }

    private async Task<Dictionary<Guid, string>> PartyNamesAsync(IEnumerable<Guid> ids, CancellationToken ct)
    {
        var list = ids.Distinct().ToList();
        // An empty id list returns at once and skips the query.
        if (list.Count == 0) return new Dictionary<Guid, string>();
        // Global query filters are bypassed so names still resolve for parties those filters would
        // hide. The explicit business condition keeps the lookup inside the current business.
        return await db.Parties.AsNoTracking().IgnoreQueryFilters()
            .Where(p => p.BusinessId == db.CurrentBusinessId && list.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
    }
}
