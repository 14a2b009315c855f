using System;
using System.Collections.Generic;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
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
        UnitOfWork.InTransactionWithRaceRetryAsync(db, token => db.IdempotentAsync(input.ClientRef, "consignment.lot", t => ReceiveLotCoreAsync(input, t), token), ct);

    private async Task<Result<LotDto>> ReceiveLotCoreAsync(ReceiveLot input, CancellationToken ct)
    {
        var consignor = await db.Parties.FirstOrDefaultAsync(p => p.Id == input.ConsignorPartyId, ct);
        if (consignor is null) return Error.NotFound("Consignor not found.");
        // Walk-in and customer-only parties are refused as consignors. Suppliers, and parties that
        // are both customer and supplier, pass.
        if (ConsignorKindError(consignor) is { } badKind) return badKind;
        if (input.Lines is not { Count: > 0 } || input.Lines.Any(l => l.Qty <= 0))
            return Error.Validation("A lot must contain at least one item, each with a quantity above zero.");

        // The goods come into the warehouse named, or the default one of the user's branch; the lot
        // is stamped with that warehouse's branch, not the list filter branch.
        var access = await branch.GetAsync(ct);
        var warehouseId = input.WarehouseId ?? await branch.DefaultWarehouseIdAsync(access.PinnedBranchId, ct);
        if (warehouseId is null) return Error.Validation("Pick the warehouse the goods came into.");
        var branchId = await branch.ForWarehouseAsync(warehouseId.Value, ct);
        if (branchId.IsFailure) return branchId.Error;

        // A rate given on the request takes precedence over the business's default rate.
        var commission = input.CommissionPercent
            ?? (await settings.GetAsync(ct)).ConsignmentCommissionPercent ?? ConsignmentDefaults.CommissionPercent;
        if (commission is < 0 or > 100) return Error.Validation("Commission must be between 0 and 100%.");
        if (input.CommissionPerUnit is < 0) return Error.Validation("Commission per unit can't be negative.");
        var productIds = input.Lines.Select(l => l.ProductId).Distinct().ToList();
        if (await db.Products.CountAsync(p => productIds.Contains(p.Id), ct) != productIds.Count)
            return Error.Validation("An item on the lot was not found.");

        // The number is drawn inside the transaction, so a failure below rolls it back along with
        // the lot. A received lot books no accounting entry: the goods are the consignor's.
        var lot = new ConsignmentLot
        {
            Number = await numbering.NextAsync("LOT", input.Date, ct), ConsignorPartyId = consignor.Id,
            WarehouseId = warehouseId.Value, BranchId = branchId.Value, Date = input.Date,
            Status = ConsignmentLotStatus.Open, CommissionPercent = commission,
            CommissionPerUnit = input.CommissionPerUnit, Note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim(),
            ClientRef = input.ClientRef,
        };
        var lineNo = 1;
        foreach (var l in input.Lines)
            lot.Lines.Add(new ConsignmentLotLine
            {
                LineNo = lineNo++, ProductId = l.ProductId, VariantId = l.VariantId, QtyReceived = l.Qty,
                Note = string.IsNullOrWhiteSpace(l.Note) ? null : l.Note.Trim(),
            });
        db.ConsignmentLots.Add(lot);
        await db.SaveChangesAsync(ct);
        return Result.Success(await ToLotDtoAsync(lot, ct));
    }

    public Task<Result> CancelLotAsync(Guid id, CancelDocument input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(db, token => CancelLotCoreAsync(id, token), ct);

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
        UnitOfWork.InTransactionAsync(db, token => db.IdempotentAsync(input.ClientRef, "consignment.settle", t => SettleLotCoreAsync(lotId, input, t), token), ct);

    public Task<Result> CancelSettlementAsync(Guid id, CancelDocument input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(db, token => CancelSettlementCoreAsync(id, input, token), ct);

    public Task<Result<AdvanceDto>> RecordAdvanceAsync(RecordAdvance input, CancellationToken ct) =>
        UnitOfWork.InTransactionWithRaceRetryAsync(db, token => db.IdempotentAsync(input.ClientRef, "consignment.advance", t => RecordAdvanceCoreAsync(input, t), token), ct);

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

    /// <summary>
    /// The patti: the lot's sales less commission, charges and the dadon taken back. The consignor's
    /// payable is debited with everything taken out of it, against commission income, charges
    /// recovered, the account that paid charges on his behalf and the advance account; the net
    /// stays on the payable until he is paid.
    /// </summary>
    private async Task<Result<SettlementDto>> SettleLotCoreAsync(Guid lotId, SettleLot input, CancellationToken ct)
    {
        var owner = await db.ConsignmentLots.AsNoTracking().Where(l => l.Id == lotId)
            .Select(l => (Guid?)l.ConsignorPartyId).FirstOrDefaultAsync(ct);
        if (owner is null) return Error.NotFound("Lot not found.");
        // Party first, then the lot: the order a bill selling from the lot takes them in.
        await UnitOfWork.LockDocumentAsync(db, "party", owner.Value, ct);
        await UnitOfWork.LockDocumentAsync(db, "consignment-lot", lotId, ct);
        var lot = await db.ConsignmentLots.Include(l => l.Lines).FirstAsync(l => l.Id == lotId, ct);
        if (await branch.GuardDocumentAsync(lot.BranchId, ct) is not null) return Error.NotFound("Lot not found.");
        if (lot.Status != ConsignmentLotStatus.Open) return Error.Conflict("This lot is not open.");

        var worked = await WorkAsync(lot, input, ct);
        if (worked.IsFailure) return worked.Error;
        var f = worked.Value.Figures;
        FinancialAccount? paidFrom = null;
        if (f.ChargesPaidOn > 0)
        {
            paidFrom = input.PaidOnAccountId is { } accountId
                ? await db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == accountId, ct) : null;
            if (paidFrom is null) return Error.Validation("Pick the account the charges were paid from.");
        }

        var s = new ConsignmentSettlement
        {
            Number = await numbering.NextAsync("PATTI", input.Date, ct), ConsignmentLotId = lot.Id,
            ConsignorPartyId = lot.ConsignorPartyId, BranchId = lot.BranchId, Date = input.Date,
            GrossSales = f.GrossSales, QtySold = f.QtySold, CommissionPercent = f.CommissionPercent,
            CommissionPerUnit = f.CommissionPerUnit, CommissionAmount = f.CommissionAmount,
            ChargesKept = f.ChargesKept, ChargesPaidOn = f.ChargesPaidOn, AdvanceApplied = f.AdvanceApplied,
            NetPayable = f.NetPayable, PaidOnAccountId = paidFrom?.Id,
            Note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim(), ClientRef = input.ClientRef,
        };
        var no = 1;
        foreach (var c in worked.Value.Charges)
            s.Charges.Add(new ConsignmentSettlementCharge { LineNo = no++, Label = c.Label, RatePerUnit = c.RatePerUnit, Amount = c.Amount, KeptByArat = c.KeptByArat });
        foreach (var (advance, amount) in worked.Value.Allocations)
        {
            advance.AppliedAmount += amount;
            s.Advances.Add(new ConsignmentSettlementAdvance { ConsignmentAdvanceId = advance.Id, Amount = amount });
        }
        foreach (var line in lot.Lines)
            (line.QtyReturned, line.QtyWasted) = worked.Value.Lines[line.Id];
        lot.Status = ConsignmentLotStatus.Settled;
        db.ConsignmentSettlements.Add(s);

        // What the patti charged the consignor comes off what he is owed; the dadon only nets the
        // payable against the advance, so it leaves his balance as it is.
        var charged = f.CommissionAmount + f.ChargesKept + f.ChargesPaidOn;
        (await db.Parties.FirstAsync(p => p.Id == lot.ConsignorPartyId, ct)).Balance += charged;
        if (paidFrom is not null) paidFrom.CurrentBalance -= f.ChargesPaidOn;
        if (charged + f.AdvanceApplied > 0)
        {
            var lines = new List<JournalLineInput>
            {
                new(await ConsignmentLedger.PayableAsync(journal, ct), charged + f.AdvanceApplied, 0, lot.ConsignorPartyId, "Patti " + s.Number),
            };
            if (f.CommissionAmount > 0) lines.Add(new(await ConsignmentLedger.CommissionIncomeAsync(journal, ct), 0, f.CommissionAmount));
            if (f.ChargesKept > 0) lines.Add(new(await ConsignmentLedger.ChargesRecoveredAsync(journal, ct), 0, f.ChargesKept));
            if (paidFrom is not null) lines.Add(new(paidFrom.LedgerAccountId, 0, f.ChargesPaidOn));
            if (f.AdvanceApplied > 0) lines.Add(new(await ConsignmentLedger.AdvanceAsync(journal, ct), 0, f.AdvanceApplied, lot.ConsignorPartyId));
            branch.PostingBranchId = lot.BranchId;
            var posted = await journal.PostAsync(input.Date, JournalSource.Auto, AllocationTargetType.ConsignmentSettlement, s.Id,
                $"Patti {s.Number} — lot {lot.Number}", lines, ct);
            if (posted.IsFailure) return posted.Error;
        }
        await db.SaveChangesAsync(ct);
        return await GetSettlementAsync(s.Id, ct);
    }

    /// <summary>
    /// Dadon: money handed to a consignor ahead of his sales, out of a money account, as a payment
    /// out. It sits on the advance account until a patti or a repayment takes it back.
    /// </summary>
    private async Task<Result<AdvanceDto>> RecordAdvanceCoreAsync(RecordAdvance input, CancellationToken ct)
    {
        var amount = Poisha(input.Amount);
        if (amount <= 0) return Error.Validation("The dadon must be more than zero.");
        await UnitOfWork.LockDocumentAsync(db, "party", input.ConsignorPartyId, ct);
        var party = await db.Parties.FirstOrDefaultAsync(p => p.Id == input.ConsignorPartyId, ct);
        if (party is null) return Error.NotFound("Consignor not found.");
        // Without an account named, the money leaves the default cash account.
        var account = input.FinancialAccountId is { } accountId
            ? await db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == accountId, ct)
            : await db.FinancialAccounts.Where(a => a.IsActive && a.Type == FinancialAccountType.Cash)
                .OrderByDescending(a => a.IsDefault).ThenBy(a => a.Name).FirstOrDefaultAsync(ct);
        if (account is null) return Error.NotFound("Account not found.");
        if (!account.IsActive) return Error.Validation("This account is inactive.");
        var postBranch = await branch.PostThroughAccountAsync(account.Id, ct);
        if (postBranch.IsFailure) return postBranch.Error;

        var note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim();
        var payment = new Payment
        {
            BranchId = postBranch.Value, Number = await numbering.NextAsync("PAY", input.Date, ct),
            Direction = PaymentDirection.Out, PartyId = party.Id, FinancialAccountId = account.Id,
            Method = account.Type switch
            {
                FinancialAccountType.Bank => PaymentMethod.Bank, FinancialAccountType.Card => PaymentMethod.Card,
                FinancialAccountType.Cash => PaymentMethod.Cash, _ => PaymentMethod.MobileMoney,
            },
            Date = input.Date, Amount = amount, Note = note, ClientRef = input.ClientRef,
        };
        var advance = new ConsignmentAdvance
        {
            ConsignorPartyId = party.Id, BranchId = postBranch.Value, PaymentId = payment.Id,
            FinancialAccountId = account.Id, Date = input.Date, Amount = amount, Note = note,
            ClientRef = input.ClientRef, StorageLotId = input.StorageLotId,
        };
        db.Payments.Add(payment);
        db.ConsignmentAdvances.Add(advance);
        account.CurrentBalance -= amount;
        // The consignor now owes the dadon back; cancelling it takes this off again.
        party.Balance += amount;

        branch.PostingBranchId = postBranch.Value;
        var posted = await journal.PostAsync(input.Date, JournalSource.Auto, AllocationTargetType.ConsignmentAdvance, advance.Id,
            $"Dadon {payment.Number}",
            [new(await ConsignmentLedger.AdvanceAsync(journal, ct), amount, 0, party.Id), new(account.LedgerAccountId, 0, amount)], ct);
        if (posted.IsFailure) return posted.Error;
        await db.SaveChangesAsync(ct);
        return await AdvanceDtoAsync(advance.Id, ct);
    }

    private async Task<Dictionary<Guid, string>> PaymentNumbersAsync(IEnumerable<Guid> ids, CancellationToken ct)
    {
        var list = ids.Distinct().ToList();
        if (list.Count == 0) return new Dictionary<Guid, string>();
        return await db.Payments.AsNoTracking().Where(p => list.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Number, ct);
    }
}
