/*
 * Records goods sent back to a supplier. A retried request with the same client reference gets
 * back the return it already made. The client reference, the bill and the supplier are locked
 * before they are read. Each line is priced, capped against the bill when there is one, and then
 * either taken out of stock or counted as damaged. The return's worth is split into what the bill
 * still owed, a cash refund and supplier credit, posted as one journal, and saved under a
 * concurrency guard. Every failure returns before that save.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PurchaseReturnService
{
    /// <summary>
    /// Goods go back to the supplier. Against a bill, each line goes back at most at the rate the bill paid and no more
    /// than the bill bought less what earlier returns already sent back; what the return is worth first settles what the
    /// bill still owes, then comes back in cash (when an account is named), and the rest lowers what is owed to the
    /// supplier. The cancel in <see cref="CancelCoreAsync"/> undoes exactly these steps.
    /// </summary>
    private async Task<Result<PurchaseReturnDto>> CreateCoreAsync(CreatePurchaseReturn input, CancellationToken ct)
    {
        // A null or empty line list is rejected before any lock or read.
        if (input.Lines is null || input.Lines.Count == 0) return Error.Validation("A return needs at least one line.");
        if (input.ClientRef is { } clientRef)
        {
            // The lock is taken before the lookup, so a second request with the same reference
            // sees the first one's return instead of creating another.
            await UnitOfWork.LockDocumentAsync(_db, "client-ref", clientRef, ct);
            var recorded = await _db.PurchaseReturns.AsNoTracking().Where(r => r.ClientRef == clientRef)
                .Select(r => (Guid?)r.Id).FirstOrDefaultAsync(ct);
            if (recorded is { } recordedId) return await ReplayAsync(recordedId, ct);
        }
        var settings = await _settings.GetAsync(ct);

        Purchase? bill = null;
        if (input.PurchaseId is { } billId)
        {
            // The bill is locked before it is loaded, so its quantities and totals are read and
            // updated under the lock.
            await UnitOfWork.LockDocumentAsync(_db, "purchase", billId, ct);
            bill = await _db.Purchases.Include(p => p.Lines).FirstOrDefaultAsync(p => p.Id == billId, ct);
            if (bill is null) return Error.NotFound("Purchase not found.");
            if (await _branch.GuardDocumentAsync(bill.BranchId, ct) is { } denied) return denied;
            // Only a posted bill can take a return; drafts and cancelled bills are refused.
            if (bill.Status is DocumentStatus.Cancelled or DocumentStatus.Draft)
                return Error.Conflict($"Purchase {bill.Number} is not a posted bill, so nothing can go back against it.");
            if (input.PartyId is { } named && named != bill.PartyId)
                return Error.Validation("The return is for another supplier than the bill.");
            if (input.Date < bill.Date)
                return Error.Validation("A return can't be dated before the bill it goes back against.");
        }

        // The bill's supplier wins over the input. With no bill, PartyId must be given.
        var partyKey = bill?.PartyId ?? input.PartyId;
        if (partyKey is null) return Error.Validation("Choose the supplier the goods go back to.");
        // The party is locked because its balance changes further down.
        await UnitOfWork.LockDocumentAsync(_db, "party", partyKey.Value, ct);
        var party = await _db.Parties.FirstOrDefaultAsync(p => p.Id == partyKey.Value, ct);
        if (party is null) return Error.Validation("Supplier not found.");

        // The warehouse comes from the input, else from the bill. The posting branch then follows
        // from that warehouse and is set for the stock and journal postings below.
        var wh = await _branch.ResolvePostingWarehouseAsync(input.WarehouseId ?? bill?.WarehouseId, ct);
        if (wh.IsFailure) return wh.Error;
        var branch = await _branch.ForWarehouseAsync(wh.Value, ct);
        if (branch.IsFailure) return branch.Error;
        _branch.PostingBranchId = branch.Value;

        var productIds = input.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await _db.Products.Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        // Product ids were de-duplicated, so a smaller dictionary means at least one id was not
        // found.
        if (products.Count != productIds.Count) return Error.Validation("One or more products not found.");
        var units = await _db.ProductUnits.AsNoTracking().Where(u => productIds.Contains(u.ProductId)).ToListAsync(ct);
        var inclusive = settings.TaxComputation == TaxComputation.Inclusive;
        var rates = await VatMath.RatesAsync(_db, settings, input.TaxRate, products.Values, ct);

        // What earlier live returns already sent back against the same bill, per product and variant.
        var earlier = bill is null ? [] : await _db.PurchaseReturns.AsNoTracking()
            .Where(r => r.PurchaseId == bill.Id && r.Status != DocumentStatus.Cancelled)
            .SelectMany(r => r.Lines).Select(l => new { l.ProductId, l.VariantId, l.QtyBase }).ToListAsync(ct);

        // The PRN number is taken here, before the lines are checked.
        var ret = new PurchaseReturn
        {
            Number = await _numbering.NextAsync("PRN", input.Date, ct),
            ClientRef = input.ClientRef,
            BranchId = branch.Value,
            PartyId = party.Id,
            WarehouseId = wh.Value,
            PurchaseId = bill?.Id,
            Date = input.Date,
            Notes = string.IsNullOrWhiteSpace(input.Notes) ? null : input.Notes.Trim(),
            RefundAccountId = input.RefundAccountId,
        };

        // subTotal and taxTotal cover every line. damagedValue and issuedCost feed the inventory
        // and variance journal lines.
        decimal subTotal = 0, taxTotal = 0, damagedValue = 0, issuedCost = 0;
        var lineNo = 1;
        // Quantity already claimed by earlier lines of this same request, per item, so two lines
        // for one product together cannot exceed what is left on the bill.
        var taking = new Dictionary<ReturnItem, decimal>();
        foreach (var l in input.Lines)
        {
            var product = products[l.ProductId];
            if (l.Qty <= 0) return Error.Validation($"Quantity must be positive for '{product.Name}'.");
            if (l.Rate < 0) return Error.Validation($"The price can't be negative for '{product.Name}'.");
            if (UnitConversion.Resolve(product, units, l.UnitId) is not { } conv)
                return Error.Validation($"Unit not configured for product '{product.Name}'.");
            // The quantity in base units, used for the bill limits, serials and stock issue.
            var qtyBase = conv.ToBase(l.Qty);
            var key = new ReturnItem(product.Id, l.VariantId);
            var taxRate = rates.For(product);
            // Without a bill the line goes back at the rate given, or else at the product's own cost.
            var rate = l.Rate ?? product.CostPrice * (qtyBase / l.Qty);
            if (bill is not null)
            {
                var bought = bill.Lines.Where(x => x.ProductId == product.Id && x.VariantId == l.VariantId).ToList();
                if (bought.Count == 0) return Error.Validation($"'{product.Name}' was not bought on purchase {bill.Number}.");
                var boughtBase = bought.Sum(x => x.QtyBase);
                // Example: bought 10, earlier returns sent back 3, and an earlier line here took
                // 2, so 5 are left; asking for 6 is refused.
                var left = boughtBase - earlier.Where(e => e.ProductId == product.Id && e.VariantId == l.VariantId).Sum(e => e.QtyBase)
                           - taking.GetValueOrDefault(key);
                // The small tolerance lets base-unit conversion leftovers pass.
                if (qtyBase > left + 0.000001m)
                    return Error.Validation($"Only {Math.Max(0m, left):0.##} of '{product.Name}' is left to send back on purchase {bill.Number}.");
                taking[key] = taking.GetValueOrDefault(key) + qtyBase;
                // Never more back than the bill paid for the unit: what the bill's lines cost per base unit, scaled to
                // the unit this line is counted in.
                var paid = boughtBase > 0 ? bought.Sum(x => x.LineTotal - x.TaxAmount) / boughtBase * (qtyBase / l.Qty) : 0m;
                // A missing rate, or one more than half a paisa above what was paid, becomes the
                // paid rate rounded to 4 places. A lower rate that was given is kept.
                if (l.Rate is null || rate > paid + 0.005m) rate = Math.Round(paid, 4, MidpointRounding.AwayFromZero);
                // A line against a bill uses the tax rate of the first matching bill line, not the
                // rate from settings.
                taxRate = bought[0].TaxRate;
            }

            var value = Math.Round(l.Qty * rate, 2, MidpointRounding.AwayFromZero);
            var r = taxRate / 100m;
            // Inclusive: tax is taken out of the value, so 115 at 15% gives 15. Exclusive: it is
            // added on top, so 100 at 15% gives 15. A zero or negative rate gives no tax.
            var tax = r <= 0 ? 0m : inclusive
                ? Math.Round(value - value / (1 + r), 4, MidpointRounding.AwayFromZero)
                : Math.Round(value * r, 4, MidpointRounding.AwayFromZero);
            var line = new PurchaseReturnLine
            {
                ProductId = product.Id, VariantId = l.VariantId, UnitId = l.UnitId,
                BatchNo = string.IsNullOrWhiteSpace(l.BatchNo) ? null : l.BatchNo.Trim(),
                Qty = l.Qty, QtyBase = qtyBase, Rate = rate, TaxRate = taxRate, TaxAmount = tax,
                LineTotal = inclusive ? value : value + tax, LineNo = lineNo++,
                ContainerQty = l.ContainerQty,
            };
            ret.Lines.Add(line);
            // net is the value without tax, whichever mode is in use.
            var net = inclusive ? value - tax : value;
            subTotal += net;
            taxTotal += tax;

            // Services count in the totals but move no stock.
            if (product.IsService) continue;
            // Damaged goods were already written off the shelf; sending them back recovers the loss instead of stock.
            if (l.Damaged) { damagedValue += net; continue; }
            if (product.IsSerialTracked)
            {
                // Serials given on the line are normalized; with none given, the empty list is
                // passed.
                var named = l.Serials is { Count: > 0 } given ? given.Select(SerialLedger.Norm).ToList() : new List<string>();
                var serials = await SerialLedger.ReturnToSupplierAsync(_db, product.Id, l.VariantId, wh.Value, named, qtyBase, ret.Id, product.Name, ct);
                if (serials.IsFailure) return serials.Error;
            }
            // The goods leave from the lot named on the line, or first-in-first-out when none is named.
            var off = await _inventory.IssueLotsAsync(product.Id, l.VariantId, wh.Value, qtyBase, LotFilter.For(l.LotId, l.BatchNo),
                StockMovementType.PurchaseReturn, AllocationTargetType.PurchaseReturn, ret.Id, line.Id, input.Date, ct);
            if (off.IsFailure) return off.Error;
            // Issued cost is summed as a positive amount, for the variance line further down.
            issuedCost += Math.Abs(off.Value.CostAmount);
            // When the stock came from a single batch, that batch number replaces the one typed on
            // the line.
            line.BatchNo = off.Value.SingleBatchNo ?? line.BatchNo;
        }

        var grand = Math.Round(subTotal + taxTotal, 2, MidpointRounding.AwayFromZero);
        ret.SubTotal = subTotal;
        ret.TaxTotal = taxTotal;
        ret.GrandTotal = grand;

        // What the bill still owes is settled first; the cash refund comes out of the rest.
        var settled = bill is null ? 0m : Math.Min(grand, Math.Max(0m, bill.OpenDue));
        // An explicit refund amount wins. Otherwise, naming an account refunds everything beyond
        // what was settled, and naming none refunds nothing.
        var cash = input.RefundAmount is { } asked ? Money.ToPoisha(asked) : input.RefundAccountId is null ? 0m : grand - settled;
        // The refund must lie between zero and the unsettled part, with half a paisa of slack.
        if (cash < 0 || cash > grand - settled + 0.005m)
            return Error.Validation("The refund can't be more than what the return is worth beyond what the bill still owes.");
        FinancialAccount? refund = null;
        // A refund of half a paisa or less needs no account.
        if (cash > 0.005m)
        {
            refund = input.RefundAccountId is { } refundId
                ? await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == refundId, ct)
                : null;
            if (refund is null) return Error.Validation("Select the account the supplier's refund is paid into.");
            // The refund account must pass the same branch check as the documents.
            if (await _branch.ForAccountAsync(refund.Id, ct) is { IsFailure: true } gate) return gate.Error;
            ret.RefundAccountId = refund.Id;
        }
        // Stored even when zero, so ToDto and a cancel can read it directly.
        ret.CashRefunded = cash;
        ret.SettledOnBill = settled;
        _db.PurchaseReturns.Add(ret);

        // The bill's returned and settled totals grow first, then its status is recomputed from
        // them.
        if (bill is not null)
        {
            bill.ReturnedTotal += grand;
            bill.ReturnSettled += settled;
            bill.RecomputeStatus();
            bill.UpdatedAtUtc = DateTimeOffset.UtcNow;
        }
        // What the supplier keeps as credit lowers what is owed to them.
        party.Balance += grand - cash;

        // The journal debits are the non-refunded part (to payables) plus the cash refund, which
        // together make the grand total. The credits are inventory, damage, input tax and
        // round-off, which together also make the grand total. The variance lines come on top of
        // these.
        var lines = new List<JournalLineInput>();
        var ap = await _journal.ResolveControlAccountAsync(ControlAccountType.AccountsPayable, ct);
        // The supplier keeps grand minus cash as credit, shown on payables as a debit note.
        if (grand - cash > 0.005m) lines.Add(new JournalLineInput(ap, grand - cash, 0, party.Id, "Debit note"));
        if (cash > 0.005m && refund is not null)
        {
            // The cash lands on the refund account's ledger, and its running balance rises by the
            // same amount.
            lines.Add(new JournalLineInput(refund.LedgerAccountId, cash, 0, null, "Refund received"));
            refund.CurrentBalance += cash;
            // The payment method follows the account type; any type not listed counts as cash.
            var pay = new Payment
            {
                Number = await _numbering.NextAsync("PAY", input.Date, ct),
                Direction = PaymentDirection.In, PartyId = party.Id, FinancialAccountId = refund.Id,
                Method = refund.Type switch { FinancialAccountType.Bank => PaymentMethod.Bank, FinancialAccountType.MobileWallet => PaymentMethod.MobileMoney, FinancialAccountType.Card => PaymentMethod.Card, _ => PaymentMethod.Cash },
                Date = input.Date, Amount = cash, AllocatedAmount = cash, Status = DocumentStatus.Confirmed,
                OriginDocumentId = ret.Id, BranchId = branch.Value, Note = "Refund for purchase return " + ret.Number,
            };
            // The whole payment is allocated to this return.
            pay.Allocations.Add(new PaymentAllocation { TargetType = AllocationTargetType.PurchaseReturn, TargetDocumentId = ret.Id, AllocatedAmount = cash });
            _db.Payments.Add(pay);
        }
        // Inventory is credited with the non-damaged value at the return price; the variance line
        // brings it back to the issued cost.
        if (subTotal - damagedValue > 0.00005m)
            lines.Add(new JournalLineInput(await _journal.ResolveControlAccountAsync(ControlAccountType.Inventory, ct), 0, subTotal - damagedValue, null, "Goods sent back"));
        // The stock left at its issued cost: inventory keeps that, and the gap to the debit note's value is a
        // gain (sent back above its cost) or a loss, on the shrinkage account as the container exchange posts it.
        lines.AddRange(await ReturnUnwind.VarianceLinesAsync(_journal, subTotal - damagedValue - issuedCost, ct,
            ControlAccountType.Shrinkage, "Cost difference on purchase return"));
        // The damaged value goes to the inventory-damage account, since that stock had already
        // left the shelf.
        if (damagedValue > 0.00005m)
            lines.Add(new JournalLineInput(await _journal.ResolveControlAccountAsync(ControlAccountType.InventoryDamage, ct), 0, damagedValue, null, "Damaged goods sent back"));
        // The input tax claimed on the bill is reversed.
        if (taxTotal > 0.00005m)
            lines.Add(new JournalLineInput(await _journal.ResolveControlAccountAsync(ControlAccountType.InputTax, ct), 0, taxTotal, null, "Input VAT reversed"));
        // Example: a subTotal plus taxTotal of 100.0049 rounds to 100.00. The round of -0.0049 is
        // then debited, and a positive round is credited.
        if (grand - subTotal - taxTotal is var round and not 0)
            lines.Add(new JournalLineInput(await _journal.EnsureControlAccountAsync(ControlAccountType.RoundOff, "6900", "Rounding Difference",
                AccountType.Expense, NormalBalance.Debit, ct), round < 0 ? -round : 0, round > 0 ? round : 0, null, "Round off"));
        // The journal is posted before the save, so a posting failure leaves nothing saved.
        var posted = await _journal.PostAsync(input.Date, JournalSource.Auto, AllocationTargetType.PurchaseReturn, ret.Id,
            "Purchase return " + ret.Number + (bill is null ? "" : " against " + bill.Number), lines, ct);
        if (posted.IsFailure) return posted.Error;

        // The save fails cleanly, with the message shown, if the bill or the supplier was changed
        // concurrently.
        var saved = await ConcurrencySafeSave.SaveGuardedAsync(_db,
            "This bill or supplier was changed by someone else while the return was being saved. Reload it and try again.", ct);
        if (saved.IsFailure) return saved.Error;
        return Result.Success(ToDto(ret, party.Name));
    }

    /// <summary>A retried request with a recorded client reference gets the return it already made.</summary>
    private async Task<Result<PurchaseReturnDto>> ReplayAsync(Guid id, CancellationToken ct)
    {
        // Loads the return and its lines without tracking, for the DTO only.
        var ret = await _db.PurchaseReturns.AsNoTracking().Include(r => r.Lines).FirstAsync(r => r.Id == id, ct);
        // When no party name is found, it falls back to an empty name.
        var name = await _db.PartiesForDocuments.AsNoTracking().Where(p => p.Id == ret.PartyId).Select(p => p.Name).FirstOrDefaultAsync(ct) ?? "";
        return Result.Success(ToDto(ret, name));
    }

    /// <summary>
    /// The open amount is the grand total less the cash refunded, with a null refund counted as
    /// zero.
    /// </summary>
    private static PurchaseReturnDto ToDto(PurchaseReturn ret, string partyName) => new(
        ret.Id, ret.Number, ret.PartyId, partyName, ret.Date, ret.SubTotal, ret.TaxTotal, ret.GrandTotal,
        ret.Lines.Sum(l => l.ContainerValue), ret.Lines.Sum(l => l.ContainerQty),
        ret.CashRefunded ?? 0m, ret.GrandTotal - (ret.CashRefunded ?? 0m), ret.Status);
}
