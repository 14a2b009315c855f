/*
 * Records customer returns of sold goods, cancels them, and reads one back for display.
 * CreateAsync runs CreateCoreAsync inside a transaction through a race-retry helper.
 * CreateCoreAsync checks the bill and locks the client-ref, bill and party keys. It prices each
 * line no higher than the bill charged and restocks it through the inventory service. It then
 * splits the return's worth into three parts: settlement of what the bill still owes, a cash
 * refund, and customer credit. Finally it posts one journal and saves once. CancelCoreAsync undoes
 * the same effects and reverses the journal. Both methods set the branch access's PostingBranchId
 * before any stock or journal work.
 */
using BusinessPlatform.Application;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SalesReturnService : ISalesReturnService
{
    /// <summary>
    /// Every entity loaded or added during a call is tracked here, and the single guarded save at
    /// the end of create or cancel writes them together.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly INumberingService _numbering;
    private readonly IInventoryService _inventory;
    private readonly IJournalService _journal;
    private readonly ISettingsService _settings;
    /// <summary>
    /// Guards document and account access by branch. Its PostingBranchId is also set by create and
    /// cancel before stock and journal posting starts.
    /// </summary>
    private readonly IBranchAccess _branch;
    private readonly ICurrentUser _currentUser;

    public SalesReturnService(AppDbContext db, INumberingService numbering, IInventoryService inventory,
        IJournalService journal, ISettingsService settings, IBranchAccess branch, ICurrentUser currentUser)
    {
        _db = db;
        _numbering = numbering;
        _inventory = inventory;
        _journal = journal;
        _settings = settings;
        _branch = branch;
        _currentUser = currentUser;
    }

    /// <summary>
    /// The create, with its locks and number allocation, runs as one transaction through the
    /// race-retry helper, which is given a count of 3.
    /// </summary>
    public Task<Result<SalesReturnDto>> CreateAsync(CreateSalesReturn input, CancellationToken ct) =>
        UnitOfWork.InTransactionWithRaceRetryAsync(_db, token => CreateCoreAsync(input, token), ct, 3);

    /// <summary>
    /// Cancelling uses a plain transaction with no race retry.
    /// </summary>
    public Task<Result> CancelAsync(Guid id, CancelDocument input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token => CancelCoreAsync(id, input, token), ct);

    /// <summary>
    /// Goods come back from the customer. Against a bill, each line is priced at most at what the bill charged and
    /// restocked at the cost the bill took it out at; what the return is worth first settles what the bill still owes,
    /// then goes back in cash (when an account is named) and the rest stays with the customer as credit.
    /// </summary>
    private async Task<Result<SalesReturnDto>> CreateCoreAsync(CreateSalesReturn input, CancellationToken ct)
    {
        // A null or empty line list is rejected before any lock is taken or any data is read.
        if (input.Lines is null || input.Lines.Count == 0) return Error.Validation("A return needs at least one line.");
        // The lock on the client-ref key makes two submissions with the same ref wait on each
        // other. If an earlier return already carries the ref, its stored figures are replayed and
        // no second return is created.
        if (input.ClientRef is { } clientRef)
        {
            await UnitOfWork.LockDocumentAsync(_db, "client-ref", clientRef, ct);
            var recorded = await _db.SalesReturns.AsNoTracking().Where(r => r.ClientRef == clientRef)
                .Select(r => (Guid?)r.Id).FirstOrDefaultAsync(ct);
            if (recorded is { } recordedId) return await ReplayAsync(recordedId, ct);
        }
        var settings = await _settings.GetAsync(ct);

        // Stays null for a return taken without a bill; every later step that depends on a bill
        // checks for that.
        SalesInvoice? invoice = null;
        if (input.SalesInvoiceId is { } invoiceId)
        {
            // The bill is locked before it is loaded, so concurrent returns against it see each
            // other's changes to its return totals. Its lines are included because the quantity
            // limits, prices and costs below come from them.
            await UnitOfWork.LockDocumentAsync(_db, "sales-invoice", invoiceId, ct);
            invoice = await _db.SalesInvoices.Include(i => i.Lines).FirstOrDefaultAsync(i => i.Id == invoiceId, ct);
            if (invoice is null) return Error.NotFound("Invoice not found.");
            if (await _branch.GuardDocumentAsync(invoice.BranchId, ct) is { } denied) return denied;
            // Only a posted bill can take goods back; a draft or cancelled bill is refused.
            if (invoice.Status is DocumentStatus.Cancelled or DocumentStatus.Draft)
                return Error.Conflict($"Invoice {invoice.Number} is not a posted sale, so nothing can come back against it.");
            if (invoice.AwaitingDelivery)
                return Error.Conflict("This sale is still out for delivery. Mark the parcel returned instead.");
            // A customer named on the input must be the bill's customer; with no customer named,
            // the bill's customer is used.
            if (input.PartyId is { } named && named != invoice.PartyId)
                return Error.Validation("The return is for another customer than the bill.");
            // The window is measured from the bill's date and creation time, using the return days
            // the bill itself promised.
            var window = await ChangeWindow.StateAsync(_db, invoice.Date, invoice.CreatedAtUtc, ct, null, invoice.ReturnDaysPromised);
            if (!window.ReturnOpen)
                return Error.Conflict($"Invoice {invoice.Number} is past its return window of {window.ReturnDays} days.");
        }
        else if (settings.RequireBillForReturns == true)
            return Error.Validation("Returns are taken against a bill. Pick the invoice the goods were sold on.");

        // The bill's customer takes precedence over the input's. The party is locked when known
        // because its balance changes below. With neither, the system walk-in party is loaded and
        // no party lock is taken.
        var partyKey = invoice?.PartyId ?? input.PartyId;
        if (partyKey is { } lockParty) await UnitOfWork.LockDocumentAsync(_db, "party", lockParty, ct);
        var party = partyKey is { } pid
            ? await _db.Parties.FirstOrDefaultAsync(p => p.Id == pid, ct)
            : await _db.Parties.FirstOrDefaultAsync(p => p.IsSystemWalkIn, ct);
        if (party is null) return Error.Validation("Customer not found (and no walk-in party provisioned).");

        // The warehouse is the input's, else the bill's. The warehouse's branch then becomes the
        // posting branch for all stock and journal work that follows.
        var wh = await _branch.ResolvePostingWarehouseAsync(input.WarehouseId ?? invoice?.WarehouseId, ct);
        if (wh.IsFailure) return wh.Error;
        var branch = await _branch.ForWarehouseAsync(wh.Value, ct);
        if (branch.IsFailure) return branch.Error;
        _branch.PostingBranchId = branch.Value;

        // Ids are made distinct so that several lines for one product do not throw off the count
        // check, which fails if any id is unknown.
        var productIds = input.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await _db.Products.Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        if (products.Count != productIds.Count) return Error.Validation("One or more products not found.");
        // Units are loaded for every product in the return, so each line's entered unit can be
        // converted to base quantity.
        var units = await _db.ProductUnits.AsNoTracking().Where(u => productIds.Contains(u.ProductId)).ToListAsync(ct);
        var inclusive = settings.TaxComputation == TaxComputation.Inclusive;
        // These configured rates are used as-is only when there is no bill; a bill's own line rate
        // replaces them.
        var rates = await VatMath.RatesAsync(_db, settings, input.TaxRate, products.Values, ct);

        // What the bill sold and what earlier returns already took back, per product and variant.
        var perBase = invoice is null ? new Dictionary<ReturnItem, decimal>() : ReturnValuation.PerBaseUnit(invoice);
        // Quantities already taken back by earlier returns that are not cancelled, in base units.
        // A cancelled return's quantity is free to come back again.
        var earlier = invoice is null ? [] : await _db.SalesReturns.AsNoTracking()
            .Where(r => r.SalesInvoiceId == invoice.Id && r.Status != DocumentStatus.Cancelled)
            .SelectMany(r => r.Lines).Select(l => new { l.ProductId, l.VariantId, l.QtyBase }).ToListAsync(ct);

        // The return is built before the lines so that its id can tag each stock movement. Notes
        // that are blank or whitespace are stored as null.
        var ret = new SalesReturn
        {
            Number = await _numbering.NextAsync("SRN", input.Date, ct),
            ClientRef = input.ClientRef,
            BranchId = branch.Value,
            PartyId = party.Id,
            WarehouseId = wh.Value,
            SalesInvoiceId = invoice?.Id,
            SalesPersonId = invoice?.SalesPersonId,
            Date = input.Date,
            Notes = string.IsNullOrWhiteSpace(input.Notes) ? null : input.Notes.Trim(),
            RefundAccountId = input.RefundAccountId,
        };
        // A return dated before its bill is refused.
        if (invoice is not null && input.Date < invoice.Date)
            return Error.Validation("A return can't be dated before the bill it comes back against.");

        // subTotal is kept net of tax. restockCost is the cost the inventory service reports for
        // goods put back. damagedCost is the cost of damaged lines, which never enter stock.
        decimal subTotal = 0, taxTotal = 0, restockCost = 0, damagedCost = 0;
        List<ComboParts.ComboIssue>? issuedParts = null; // what the bill's service lines issued, read once when a service comes back
        var lineNo = 1;
        // Collects serial-tracked lines against a bill; their serials are marked unsold once the
        // loop has finished.
        var serialBack = new List<(Product Product, Guid? VariantId, decimal Qty, List<string> Serials, bool WarrantyReplacement)>();
        // Collects every line against a bill, serial-tracked or not, so the bill's warranties for
        // them can be cancelled after the loop.
        var warrantyBack = new List<(Product Product, Guid? VariantId, decimal QtyBase, string? Serial)>();
        // Base quantity this return has already claimed per product and variant, so several lines
        // for the same item share one remaining limit.
        var taking = new Dictionary<ReturnItem, decimal>();
        foreach (var l in input.Lines)
        {
            var product = products[l.ProductId];
            // Quantity must be above zero and price must not be negative; either failure stops the
            // whole return.
            if (l.Qty <= 0) return Error.Validation($"Quantity must be positive for '{product.Name}'.");
            if (l.Rate < 0) return Error.Validation($"The price can't be negative for '{product.Name}'.");
            // Fails when the entered unit is not configured for the product. Otherwise the
            // conversion turns the entered quantity into base units.
            if (UnitConversion.Resolve(product, units, l.UnitId) is not { } conv)
                return Error.Validation($"Unit not configured for product '{product.Name}'.");
            var qtyBase = conv.ToBase(l.Qty);
            var key = new ReturnItem(product.Id, l.VariantId);
            var rate = l.Rate;
            var taxRate = rates.For(product);
            decimal unitCost;
            if (invoice is not null)
            {
                // Bill lines for the same product and variant. A null variant matches only bill
                // lines whose variant is also null.
                var sold = invoice.Lines.Where(x => x.ProductId == product.Id && x.VariantId == l.VariantId).ToList();
                if (sold.Count == 0) return Error.Validation($"'{product.Name}' was not sold on invoice {invoice.Number}.");
                // Example: the bill sold 10 base units, earlier returns took 4, and an earlier
                // line of this return took 3, so 3 are left. Asking for 4 then fails with "Only
                // 3".
                var left = sold.Sum(x => x.QtyBase) - earlier.Where(e => e.ProductId == product.Id && e.VariantId == l.VariantId).Sum(e => e.QtyBase)
                           - taking.GetValueOrDefault(key);
                // The tiny tolerance absorbs rounding from unit conversion.
                if (qtyBase > left + 0.000001m)
                    return Error.Validation($"Only {Math.Max(0m, left):0.##} of '{product.Name}' is left to return on invoice {invoice.Number}.");
                taking[key] = taking.GetValueOrDefault(key) + qtyBase;
                // Never more back than the bill charged for the unit.
                var charged = perBase.GetValueOrDefault(key) * (qtyBase / l.Qty);
                if (rate > charged + 0.005m) rate = Math.Round(charged, 4, MidpointRounding.AwayFromZero);
                // Tax follows the first sold line's rate, so the return reverses tax at the rate
                // the bill charged.
                taxRate = sold[0].TaxRate;
                var soldBase = sold.Sum(x => x.QtyBase);
                // Average COGS per base unit across the sold lines. Example: 4 units sold with
                // COGS of 200 gives 50. When nothing is left in base units, the cost is 0.
                unitCost = soldBase > 0 ? sold.Sum(x => x.CogsAmount) / soldBase : 0m;
                // A line carries at most one serial, normalised the same way the serial ledger
                // stores it.
                var serials = string.IsNullOrWhiteSpace(l.Serial) ? new List<string>() : [SerialLedger.Norm(l.Serial)];
                if (product.IsSerialTracked)
                {
                    // Exact serial cost replaces the average only when the serial records can
                    // price it; a null result keeps the average.
                    if (await SerialRestockCostAsync(invoice.Id, product.Id, l.VariantId, serials, qtyBase, ct) is { } serialCost)
                        unitCost = serialCost;
                    serialBack.Add((product, l.VariantId, qtyBase, serials, false));
                }
                warrantyBack.Add((product, l.VariantId, qtyBase, serials.FirstOrDefault()));
            }
            else
                unitCost = product.CostPrice;

            // Example, inclusive at 15%: a value of 115 holds a tax of 115 − 115/1.15 = 15, and
            // the line total stays 115. Exclusive at 15%: a value of 100 gives a tax of 15 and a
            // line total of 115.
            var value = Math.Round(l.Qty * rate, 2, MidpointRounding.AwayFromZero);
            var r = taxRate / 100m;
            var tax = r <= 0 ? 0m : inclusive
                ? Math.Round(value - value / (1 + r), 4, MidpointRounding.AwayFromZero)
                : Math.Round(value * r, 4, MidpointRounding.AwayFromZero);
            // Cost is kept to 4 places; it feeds the damaged total and the line's CogsAmount.
            var cost = Math.Round(unitCost * qtyBase, 4, MidpointRounding.AwayFromZero);
            var line = new SalesReturnLine
            {
                ProductId = product.Id, VariantId = l.VariantId, UnitId = l.UnitId,
                BatchNo = string.IsNullOrWhiteSpace(l.BatchNo) ? null : l.BatchNo.Trim(),
                Qty = l.Qty, QtyBase = qtyBase, Rate = rate, TaxRate = taxRate, TaxAmount = tax,
                LineTotal = inclusive ? value : value + tax, CogsAmount = cost, LineNo = lineNo++,
            };
            // subTotal is kept net of tax in both tax modes, so that subTotal plus taxTotal
            // rebuilds the gross amount.
            ret.Lines.Add(line);
            subTotal += inclusive ? value - tax : value;
            taxTotal += tax;

            // A service is never restocked itself. Against a bill, only the consumables the bill
            // issued for it come back; without a bill nothing moves. Either way, continue skips
            // the damaged and restock steps.
            if (product.IsService)
            {
                // A service's consumables go back in the share of the service returned, at the cost the bill issued them at.
                if (invoice is not null)
                {
                    var soldLines = invoice.Lines.Where(x => x.ProductId == product.Id && x.VariantId == l.VariantId).ToList();
                    var soldBase = soldLines.Sum(x => x.QtyBase);
                    // Issued parts are read once for the whole return through ??=. They are
                    // filtered to parts issued for this product's bill lines and returned in
                    // proportion to the service returned. Example: 2 sold with 6 parts issued,
                    // returning 1, gives 3 parts.
                    foreach (var used in (issuedParts ??= await ComboParts.IssuedAsync(_db, invoice.Id, ct)).Where(u => soldLines.Any(x => x.Id == u.LineId)))
                    {
                        var part = await _inventory.ApplyAsync(used.ProductId, used.VariantId, wh.Value, null, StockMovementType.SaleReturn,
                            used.Qty * qtyBase / soldBase, used.Value, AllocationTargetType.SalesReturn, ret.Id, line.Id, input.Date, ct);
                        if (part.IsFailure) return part.Error;
                        // Math.Abs takes the size of the cost the inventory service reports,
                        // whatever its sign.
                        restockCost += Math.Abs(part.Value.CostAmount);
                    }
                }
                continue;
            }
            // A damaged line's cost is booked to the damage account; no stock movement is made for
            // it.
            if (l.Damaged) { damagedCost += cost; continue; }
            // Restocked into the resolved warehouse under the line's batch, at the unit cost
            // chosen above, and tagged with the return and line ids.
            var back = await _inventory.ApplyAsync(product.Id, l.VariantId, wh.Value, line.BatchNo, StockMovementType.SaleReturn,
                qtyBase, unitCost, AllocationTargetType.SalesReturn, ret.Id, line.Id, input.Date, ct);
            if (back.IsFailure) return back.Error;
            restockCost += Math.Abs(back.Value.CostAmount);
        }

        // The grand total is rounded to 2 places. For this document GoodsTotal equals the grand
        // total.
        var grand = Math.Round(subTotal + taxTotal, 2, MidpointRounding.AwayFromZero);
        ret.SubTotal = subTotal;
        ret.TaxTotal = taxTotal;
        ret.GrandTotal = grand;
        ret.GoodsTotal = grand;
        // The cost of goods coming back counts both restocked and damaged goods.
        ret.CogsTotal = restockCost + damagedCost;

        // What the bill still owes is settled first; the cash refund comes out of the rest.
        var settled = invoice is null ? 0m : Math.Min(grand, Math.Max(0m, invoice.OpenDue));
        // An explicit refund amount goes through Money.ToPoisha. Otherwise, naming an account
        // refunds the whole remainder, and naming none refunds 0. Example: worth 500 with 300
        // settled and an account named gives 200.
        var cash = input.RefundAmount is { } asked ? Money.ToPoisha(asked) : input.RefundAccountId is null ? 0m : grand - settled;
        // The refund must not be negative and must not exceed what is left after settlement,
        // within half a cent.
        if (cash < 0 || cash > grand - settled + 0.005m)
            return Error.Validation("The refund can't be more than what the return is worth beyond what the bill still owes.");
        // A walk-in customer keeps no credit, so what isn't settled on the bill goes back in cash.
        if (party.IsSystemWalkIn && cash < grand - settled - 0.005m)
            return Error.Validation("A walk-in customer is refunded in full. Select the account the refund is paid from.");
        // The default account comes from how the sale was paid. An account named on the input
        // replaces it.
        var refund = cash > 0.005m ? await ResolveSalesOriginAccountAsync(invoice?.Id, ct, invoice) : null;
        if (cash > 0.005m && input.RefundAccountId is { } refundId)
            refund = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == refundId, ct);
        if (cash > 0.005m)
        {
            if (refund is null) return Error.Validation("Select the account the refund is paid from.");
            // The refund account must be usable from the current branch.
            if (await _branch.ForAccountAsync(refund.Id, ct) is { IsFailure: true } gate) return gate.Error;
            // Unless negative cash is allowed, a cash account must hold the refund; bank and other
            // account types are not checked.
            if (settings.AllowNegativeCash != true && refund.Type == FinancialAccountType.Cash && cash > refund.CurrentBalance + 0.005m)
                return Error.Validation($"{refund.Name} only holds {refund.CurrentBalance:0.##}, less than the {cash:0.##} refund.");
            ret.RefundAccountId = refund.Id;
        }
        // The credit-note total records only the part that settled the bill; credit kept by the
        // customer is derived later by ReturnBreakdown.CustomerCredit.
        ret.CreditNoteTotal = settled;
        ret.CashRefunded = cash;
        // No reward is restored by this path, matching the 0 passed to ReverseInvoiceRewardsAsync
        // below.
        ret.RewardRestored = 0m;
        _db.SalesReturns.Add(ret);

        if (invoice is not null)
        {
            // The bill's return totals grow first, so RecomputeStatus sees them when it runs.
            invoice.ReturnedTotal += grand;
            invoice.ReturnSettled += settled;
            invoice.ReturnRefunded += cash;
            invoice.RecomputeStatus();
            if (serialBack.Count > 0)
            {
                // Serials coming back are moved off the bill's sold state into the return's
                // warehouse.
                var unsold = await UnsellReturnedSerialsAsync(invoice.Id, serialBack, ret.Id, wh.Value, new HashSet<string>(), ct);
                if (unsold.IsFailure) return unsold.Error;
            }
            // The warranty cancellation runs for every bill line returned, even when the serial
            // list is empty.
            var warranties = await CancelSeriesWarrantiesAsync(invoice.Id, warrantyBack, ct);
            if (warranties.IsFailure) return warranties.Error;
            // The bill's rewards are reversed with 0 restored, matching RewardRestored above.
            await ReverseInvoiceRewardsAsync(invoice, ret, party, input.Date, 0m, ct);
        }
        // The customer's balance falls by the part not paid out in cash. Example: worth 500 with
        // 200 refunded lowers it by 300.
        party.Balance -= grand - cash;

        // Debits go to sales, output tax and any positive rounding. Credits go to receivables and
        // the refund account. These balance because subTotal + taxTotal + round = grand = (grand −
        // cash) + cash.
        var lines = new List<JournalLineInput>();
        var ar = await _journal.ResolveControlAccountAsync(ControlAccountType.AccountsReceivable, ct);
        lines.Add(new JournalLineInput(await _journal.ResolveControlAccountAsync(ControlAccountType.Sales, ct), subTotal, 0, null, "Sales return"));
        if (taxTotal > 0.00005m)
            lines.Add(new JournalLineInput(await _journal.ResolveControlAccountAsync(ControlAccountType.OutputTax, ct), taxTotal, 0, null, "Output VAT reversed"));
        // Example: 10.33 exclusive at 7.5% gives a tax of 0.7748 and a sum of 11.1048 against a
        // grand total of 11.10. That leaves a round of −0.0048, which is booked as a credit.
        if (grand - subTotal - taxTotal is var round and not 0)
            lines.Add(new JournalLineInput(await _journal.EnsureControlAccountAsync(ControlAccountType.RoundOff, "6900", "Rounding Difference",
                AccountType.Expense, NormalBalance.Debit, ct), round > 0 ? round : 0, round < 0 ? -round : 0, null, "Round off"));
        // The credit to receivables is tagged with the party, so it shows on the customer's
        // account; amounts of half a cent or less are skipped.
        if (grand - cash > 0.005m) lines.Add(new JournalLineInput(ar, 0, grand - cash, party.Id, "Credit note"));
        if (cash > 0.005m && refund is not null)
        {
            lines.Add(new JournalLineInput(refund.LedgerAccountId, 0, cash, null, "Refund paid"));
            // The refund account's balance falls, and an outgoing payment is recorded, fully
            // allocated to this return. That allocation is what cancellation later finds and
            // undoes. Bank, mobile wallet and card accounts map to their own payment methods; all
            // other account types map to cash.
            refund.CurrentBalance -= cash;
            var pay = new Payment
            {
                Number = await _numbering.NextAsync("PAY", input.Date, ct),
                Direction = PaymentDirection.Out, PartyId = party.Id, FinancialAccountId = refund.Id,
                Method = refund.Type switch { FinancialAccountType.Bank => PaymentMethod.Bank, FinancialAccountType.MobileWallet => PaymentMethod.MobileMoney, FinancialAccountType.Card => PaymentMethod.Card, _ => PaymentMethod.Cash },
                Date = input.Date, Amount = cash, AllocatedAmount = cash, Status = DocumentStatus.Confirmed,
                OriginDocumentId = ret.Id, BranchId = branch.Value, Note = "Refund for return " + ret.Number,
            };
            pay.Allocations.Add(new PaymentAllocation { TargetType = AllocationTargetType.SalesReturn, TargetDocumentId = ret.Id, AllocatedAmount = cash });
            _db.Payments.Add(pay);
        }
        // The cost lines move value back out of cost of goods: a debit to inventory for restocked
        // goods and to damage for damaged ones, against one combined credit to COGS.
        if (restockCost + damagedCost > 0.00005m)
        {
            var cogs = await _journal.ResolveControlAccountAsync(ControlAccountType.Cogs, ct);
            if (restockCost > 0) lines.Add(new JournalLineInput(await _journal.ResolveControlAccountAsync(ControlAccountType.Inventory, ct), restockCost, 0, null, "Goods back in stock"));
            if (damagedCost > 0) lines.Add(new JournalLineInput(await _journal.ResolveControlAccountAsync(ControlAccountType.InventoryDamage, ct), damagedCost, 0, null, "Came back damaged"));
            lines.Add(new JournalLineInput(cogs, 0, restockCost + damagedCost, null, "Cost of goods returned"));
        }
        // The journal is tagged with the return's id, so CancelCoreAsync can reverse it by that
        // id.
        var posted = await _journal.PostAsync(input.Date, JournalSource.Auto, AllocationTargetType.SalesReturn, ret.Id,
            "Sales return " + ret.Number + (invoice is null ? "" : " against " + invoice.Number), lines, ct);
        if (posted.IsFailure) return posted.Error;

        // A single save writes the return, bill, party, account, payment and journal together. A
        // concurrency clash fails the whole return with the message given.
        var saved = await ConcurrencySafeSave.SaveGuardedAsync(_db,
            "This bill or customer was changed by someone else while the return was being saved. Reload it and try again.", ct);
        if (saved.IsFailure) return saved.Error;
        return Result.Success(new SalesReturnDto(ret.Id, ret.Number, ret.PartyId, party.Name, ret.Date, ret.SubTotal, ret.TaxTotal,
            ret.GrandTotal, ret.CogsTotal, ret.CreditNoteTotal, ret.CashRefunded, ret.RewardRestored,
            ReturnBreakdown.CustomerCredit(ret.GrandTotal, ret.CreditNoteTotal, ret.CashRefunded, ret.RewardRestored),
            Status: ret.Status));
    }

    /// <summary>
    /// Builds the display view of one return, from untracked reads only, with names, unit symbols,
    /// refund account, return window and any exchange bill.
    /// </summary>
    public async Task<Result<SalesReturnDetailDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var r = await _db.SalesReturns.AsNoTracking().Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct);
        // A return in a branch the user may not see is reported as not found, the same as a
        // missing one.
        if (r is null || await _branch.GuardDocumentAsync(r.BranchId, ct) is not null)
            return Error.NotFound("Sales return not found.");
        var party = await _db.PartiesForDocuments.AsNoTracking().Where(p => p.Id == r.PartyId)
            .Select(p => new { p.Name, p.Phone, p.AddressLine, p.City }).FirstOrDefaultAsync(ct);
        var invoice = r.SalesInvoiceId is { } iid
            ? await _db.SalesInvoices.AsNoTracking().Where(i => i.Id == iid).Select(i => new { i.Number, i.Date, i.CreatedAtUtc, i.ReturnDaysPromised }).FirstOrDefaultAsync(ct)
            : null;
        var productIds = r.Lines.Select(l => l.ProductId).Distinct().ToList();
        // Query filters are bypassed so names still resolve for products the default filters would
        // hide, while the business check keeps the lookup to this business.
        var names = await _db.Products.AsNoTracking().IgnoreQueryFilters()
            .Where(p => p.BusinessId == _db.CurrentBusinessId && productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var variantNames = await VariantLineNames.LoadAsync(_db, r.Lines.Select(l => l.VariantId), ct);
        var symbols = await UnitSymbolLookup.LoadAsync(_db, r.Lines.Select(l => l.UnitId), ct);
        // Lines that produced a stock movement for this return, used below to tell restocked lines
        // from damaged ones.
        var restocked = await _db.StockMovements.AsNoTracking()
            .Where(m => m.SourceDocumentType == AllocationTargetType.SalesReturn && m.SourceDocumentId == id && m.SourceLineId != null)
            .Select(m => m.SourceLineId!.Value).Distinct().ToListAsync(ct);
        var refundName = r.RefundAccountId is { } acc
            ? await _db.FinancialAccounts.AsNoTracking().IgnoreQueryFilters().Where(a => a.Id == acc).Select(a => a.Name).FirstOrDefaultAsync(ct)
            : null;
        var (containers, cans) = ReturnBreakdown.Containers(r.Lines.Select(l => (l.ContainerQty, l.ContainerValue)));
        // A line is shown as damaged when it carries a cost but produced no stock movement of its
        // own.
        var lines = r.Lines.OrderBy(l => l.LineNo).Select(l => new SalesReturnLineDto(l.ProductId,
            VariantLineNames.Compose(names.GetValueOrDefault(l.ProductId, ""), l.VariantId, variantNames), l.Qty, l.Rate, l.TaxAmount,
            l.LineTotal, symbols.GetValueOrDefault(l.UnitId, ""), l.ContainerQty, l.ContainerValue, null,
            Damaged: l.CogsAmount > 0 && !restocked.Contains(l.Id))).ToList();
        return Result.Success(new SalesReturnDetailDto(r.Id, r.Number, r.PartyId, party?.Name ?? "", r.Date, r.SalesInvoiceId,
            invoice?.Number ?? "", r.SubTotal, r.TaxTotal, r.GrandTotal, r.Notes, lines, r.CreatedAtUtc,
            ReturnBreakdown.Goods(r.GrandTotal, r.GoodsTotal, containers, lines.Sum(l => l.LineTotal)), containers, cans,
            ReturnBreakdown.Compensation(r.GrandTotal, r.GoodsTotal, containers),
            r.CreditNoteTotal, r.CashRefunded, r.RewardRestored,
            ReturnBreakdown.CustomerCredit(r.GrandTotal, r.CreditNoteTotal, r.CashRefunded, r.RewardRestored), refundName, r.Status)
        {
            // The window is recomputed from the bill's date, creation time and promised days, as
            // create does.
            Window = invoice is null ? null : await ChangeWindow.StateAsync(_db, invoice.Date, invoice.CreatedAtUtc, ct, null, invoice.ReturnDaysPromised),
            ExchangeInvoice = r.ExchangeInvoiceId is { } ex
                ? await _db.SalesInvoices.AsNoTracking().Where(i => i.Id == ex).Select(i => new DocumentLink(i.Id, i.Number)).FirstOrDefaultAsync(ct)
                : null,
            PartyPhone = party?.Phone,
            PartyAddress = BusinessPlatform.Application.Parties.PartyContact.Address(party?.AddressLine, party?.City),
        });
    }

    /// <summary>
    /// Cancels a return by undoing it in reverse: the bill's return figures, the stock it put back, the refund it
    /// paid, the customer's balance, its journal and the serials it shelved, then saves once.
    /// </summary>
    private async Task<Result> CancelCoreAsync(Guid id, CancelDocument input, CancellationToken ct)
    {
        // The reason length is checked before anything is read or locked.
        if (input.Reason is { Length: > ReturnUnwind.ReasonMax })
            return Result.Failure(Error.Validation($"Keep the reason under {ReturnUnwind.ReasonMax} characters."));
        // The party id is read untracked first, so the party lock, the same key create uses, is
        // taken before the return itself is loaded.
        var partyId = await _db.SalesReturns.AsNoTracking().Where(r => r.Id == id).Select(r => (Guid?)r.PartyId).FirstOrDefaultAsync(ct);
        if (partyId is { } lockParty) await UnitOfWork.LockDocumentAsync(_db, "party", lockParty, ct);
        var ret = await _db.SalesReturns.FirstOrDefaultAsync(r => r.Id == id, ct);
        if (ret is null) return Result.Failure(Error.NotFound("Sales return not found."));
        if (await _branch.GuardDocumentAsync(ret.BranchId, ct) is { } denied) return Result.Failure(denied);
        if (ret.Status == DocumentStatus.Cancelled) return Result.Failure(Error.Conflict("This return is already cancelled."));
        // An exchange return can only be cancelled while an exchange cancellation scope is open.
        if (ret.ExchangeInvoiceId is not null && !ExchangeCancelScope.IsOpen)
            return Result.Failure(Error.Conflict("This return is part of an exchange. Cancel the exchange instead."));
        // A return outside its change window is refused with the window's own error.
        if (await ChangeWindow.CheckAsync(_db, ret.Date, ret.CreatedAtUtc, "return " + ret.Number, "cancelled", ct) is { } window)
            return Result.Failure(window);

        // Unwind postings go to the return's own branch, not to the user's current one.
        _branch.PostingBranchId = ret.BranchId;
        // The date all unwind postings use comes from ReturnUnwind. Null totals are treated as 0.
        var on = await ReturnUnwind.DateAsync(_db, ret.BusinessId, ret.Date, ct);
        var cash = ret.CashRefunded ?? 0m;
        var settled = ret.CreditNoteTotal ?? 0m;
        if (ret.SalesInvoiceId is { } invoiceId)
        {
            var invoice = await _db.SalesInvoices.FirstOrDefaultAsync(i => i.Id == invoiceId, ct);
            if (invoice is not null && invoice.Status != DocumentStatus.Cancelled)
            {
                // If the bill's return totals are already below this return's figures, the unwind
                // stops rather than driving them negative.
                if (ret.GrandTotal > invoice.ReturnedTotal + 0.005m || settled > invoice.ReturnSettled + 0.005m)
                    return Result.Failure(Error.Conflict($"Invoice {invoice.Number} no longer carries this return's figures, so it can't be unwound safely."));
                // Subtractions are clamped at zero. A cancelled bill keeps its figures, but its
                // serials are still undone.
                invoice.ReturnedTotal = Math.Max(0m, invoice.ReturnedTotal - ret.GrandTotal);
                invoice.ReturnSettled = Math.Max(0m, invoice.ReturnSettled - settled);
                invoice.ReturnRefunded = Math.Max(0m, invoice.ReturnRefunded - cash);
                invoice.RecomputeStatus();
            }
            var serials = await SerialLedger.UndoReturnAsync(_db, ret.Id, invoiceId, ret.WarehouseId, ct);
            if (serials.IsFailure) return serials;
        }

        // The goods go back out of the lots the return put them into, at the value they still hold there.
        var stock = await ReturnUnwind.StockAsync(_db, _inventory, AllocationTargetType.SalesReturn, ret.Id, on,
            StockMovementType.Sale, StockMovementType.SaleReturn, ct, undoAtRestockCost: true);
        if (stock.IsFailure) return Result.Failure(stock.Error);

        // Every payment made for this return is cancelled and its amount put back into its
        // account. Its allocations are removed.
        var own = await OwnPayments.ForDocumentAsync(_db, AllocationTargetType.SalesReturn, ret.Id, "return", ct);
        if (own.IsFailure) return Result.Failure(own.Error);
        foreach (var pay in own.Value.Payments)
        {
            // FirstAsync throws if the payment's account no longer exists.
            var acc = await _db.FinancialAccounts.FirstAsync(a => a.Id == pay.FinancialAccountId, ct);
            acc.CurrentBalance += pay.Amount;
            pay.Status = DocumentStatus.Cancelled;
            pay.CancelledAtUtc = DateTimeOffset.UtcNow;
            pay.CancelledByUserId = _currentUser.UserId;
        }
        _db.PaymentAllocations.RemoveRange(own.Value.Allocations);

        var party = await _db.Parties.FirstAsync(p => p.Id == ret.PartyId, ct);
        // Mirrors create: the balance rises by the part that was not refunded in cash.
        party.Balance += ret.GrandTotal - cash;

        var reason = string.IsNullOrWhiteSpace(input.Reason) ? null : input.Reason.Trim();
        // Reverses the journal posted under this return's id, adds the stock variance lines, and
        // appends the reason to the description.
        var journal = await _journal.ReverseAsync(AllocationTargetType.SalesReturn, ret.Id, on,
            "Cancelled sales return " + ret.Number + (reason is null ? "" : " — " + reason),
            await ReturnUnwind.VarianceLinesAsync(_journal, stock.Value, ct), ct);
        if (journal.IsFailure) return journal;

        // The status changes only after every unwind step has succeeded; an early failure leaves
        // the return unchanged in memory.
        ret.Status = DocumentStatus.Cancelled;
        ret.CancelledAtUtc = DateTimeOffset.UtcNow;
        ret.CancelledByUserId = _currentUser.UserId;
        ret.Notes = ReturnUnwind.Note(ret.Notes ?? "", reason ?? "");
        // A single guarded save writes every unwind; on a concurrency clash nothing is recorded.
        return await ConcurrencySafeSave.SaveGuardedAsync(_db,
            "This return, its bill or the customer's account was changed by someone else while it was being cancelled, " +
            "so nothing was recorded. Reload it and try again.", ct);
    }

    /// <summary>Recorded COGS over the invoice's serial records for the lines. Named
    /// serials resolve exactly (all on the invoice via one flat query); an unnamed return
    /// is allowed only when it restocks EVERY serial the invoice sold. Null ⇒ not enough
    /// saved serial detail to price safely.</summary>
    private async Task<decimal?> SerialRestockCostAsync(
        Guid invoiceId, Guid productId, Guid? variantId, List<string> named,
        decimal qtyBase, CancellationToken ct)
    {
        // One flat query, then the serials are matched in memory.
        decimal units = Math.Floor(qtyBase);
        // A fractional quantity such as 2.5 gives null, as does anything under 1.
        if (units < 1m || Math.Abs(units - qtyBase) > 0.000001m) return null;  // serial ⇒ whole units

        // Serials with no variant are also matched, so products whose serials were recorded
        // without a variant still price.
        var sold = await _db.ProductSerials.AsNoTracking()
            .Where(x => x.SalesInvoiceId == invoiceId && x.Status == SerialStatus.Sold
                && x.ProductId == productId && (x.VariantId == variantId || x.VariantId == null))
            .ToListAsync(ct);

        List<ProductSerial> back;
        if (named.Count > 0)
        {
            // The number of named serials must equal the whole-unit quantity returned.
            if (named.Count != (int)units) return null;
            // Duplicate names collapse to one key after normalising, so the count check below
            // fails and the method returns null.
            var keys = named.Select(SerialLedger.Norm).ToHashSet(StringComparer.Ordinal);
            back = sold.Where(x => keys.Contains(SerialLedger.Norm(x.Serial))).ToList();
            // Every named serial must match a sold serial on this invoice. Any unknown name means
            // nothing gets priced.
            if (back.Count != named.Count) return null;
        }
        else
        {
            if (sold.Count != (int)units) return null;   // must restock every serial sold
            back = sold;
        }
        // Every serial coming back needs a recorded unit cost and a link to its bill line.
        if (back.Count == 0 || back.Any(r => r.UnitCost is null || r.SalesInvoiceLineId is null)) return null;

        // The check covers every serial on the invoice lines these serials came from, not just the
        // ones coming back.
        var lineIds = back.Select(r => r.SalesInvoiceLineId!.Value).Distinct().ToList();
        var lineRows = await _db.ProductSerials.AsNoTracking()
            .Where(x => x.SalesInvoiceLineId != null && lineIds.Contains(x.SalesInvoiceLineId.Value)).ToListAsync(ct);
        if (lineRows.Any(r => r.UnitCost is null)) return null;     // any uncosted ⇒ reconcile (safe)
        // The bill lines' recorded COGS, which the serial costs must tie to before they are
        // trusted.
        decimal invoiceTotal = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => lineIds.Contains(l.Id)).SumAsync(l => l.CogsAmount, ct);
        decimal soldTotal = lineRows.Sum(r => r.UnitCost!.Value);
        // Example: two lines with CogsAmount totalling 100.00 and serial costs 40 + 60 tie, so
        // pricing goes ahead. A gap over one cent gives null.
        if (Math.Abs(invoiceTotal - soldTotal) > 0.01m) return null;   // provable: serials must tie to CogsAmount
        // The result is a per-unit average. Example: returning serials costed 40 and 60 for 2
        // units gives 50.
        return back.Sum(r => r.UnitCost!.Value) / units;
    }

    /// <summary>
    /// Looks up an account id by code; when no account matches, the default empty Guid leads to an
    /// exception.
    /// </summary>
    private async Task<Guid> AccountByCodeAsync(string code, CancellationToken ct) =>
        await _db.Accounts.Where(a => a.Code == code).Select(a => a.Id).FirstOrDefaultAsync(ct)
        is var id && id != Guid.Empty ? id : throw new InvalidOperationException($"Account '{code}' is not provisioned.");

    /// <summary>
    /// Rebuilds the create result from the stored return without changing anything. It reports the
    /// trailing four amounts as 0 and the status as Confirmed.
    /// </summary>
    private async Task<Result<SalesReturnDto>> ReplayAsync(Guid id, CancellationToken ct)
    {
        // FirstAsync throws when the id has no stored return.
        var r = await _db.SalesReturns.AsNoTracking().FirstAsync(x => x.Id == id, ct);
        // A missing party gives an empty name instead of failing the replay.
        var party = await _db.Parties.AsNoTracking().Where(p => p.Id == r.PartyId).Select(p => p.Name).FirstOrDefaultAsync(ct) ?? string.Empty;
        return Result.Success(new SalesReturnDto(    // replay resets the transient per-line settlement breakdown
            r.Id, r.Number, r.PartyId, party, r.Date, r.SubTotal, r.TaxTotal, r.GrandTotal, r.CogsTotal,
            r.CreditNoteTotal, r.CashRefunded, r.RewardRestored,
            ReturnBreakdown.CustomerCredit(r.GrandTotal, r.CreditNoteTotal, r.CashRefunded, r.RewardRestored),
            0m, 0m, 0m, 0m, DocumentStatus.Confirmed));
    }

    /// <summary>Groups the taken layers per (batch, receipt bucket) and attaches what comes
    /// back to each; the result runs in the reverse of expiry-first order (layers without
    /// an expiry first, then latest expiry, latest receipt, batch).</summary>
    private static List<ReturnLot> ReturnLots(
        IEnumerable<(string Batch, DateOnly On, DateOnly? Expiry, decimal Qty, decimal Cost)> taken,
        IEnumerable<(string Batch, DateOnly On, decimal Qty, decimal Cost)> back)
    {
        // This is materialised once because it is scanned again for every group.
        var backList = back.ToList();
        // Example: lots A and B expire, A earlier, and lot C has no expiry. The ascending sort
        // gives A, B, C, and the reverse gives C, B, A. Within a group the receipt date is the
        // latest and the expiry the earliest.
        return taken
            .GroupBy(t => (t.Batch, dateKey: BatchDateKey(t.Batch, t.On)))    // unbatched layers share one bucket
            .Select(g => (g.Key.Batch, On: g.Max(x => x.On), Expiry: g.Min(x => x.Expiry), Qty: g.Sum(x => x.Qty), Cost: g.Sum(x => x.Cost), g.Key.dateKey))
            .OrderBy(t => !t.Expiry.HasValue).ThenBy(t => t.Expiry).ThenBy(t => t.On).ThenBy(t => t.Batch, StringComparer.Ordinal)
            .Reverse()
            .Select(t => { var b = backList.Where(x => x.Batch == t.Batch && BatchDateKey(x.Batch, x.On) == t.dateKey).ToList();
                return new ReturnLot(t.Batch, t.On, t.Expiry, t.Qty, t.Cost, b.Sum(x => x.Qty), b.Sum(x => x.Cost)); })
            .ToList();
    }
    /// <summary>
    /// An empty batch maps every date to MinValue, so all unbatched layers fall into one group.
    /// Batched layers are keyed by their receipt date.
    /// </summary>
    internal static DateOnly BatchDateKey(string batch, DateOnly on) => batch.Length == 0 ? DateOnly.MinValue : on;
    /// <summary>
    /// One grouped lot: what was taken out, with its quantity and cost, beside what comes back.
    /// </summary>
    private sealed class ReturnLot    // tuples can't be mutated in place
    {
        /// <summary>
        /// The constructor takes the taken quantity and cost together with the returned ones.
        /// </summary>
        public ReturnLot(string batchNo, DateOnly receivedOn, DateOnly? expiryDate, decimal qty, decimal cost, decimal backQty, decimal backCost)
        { BatchNo = batchNo; ReceivedOn = receivedOn; ExpiryDate = expiryDate; Qty = qty; Cost = cost; BackQty = backQty; BackCost = backCost; }
        public string BatchNo { get; }
        public DateOnly ReceivedOn { get; }
        public DateOnly? ExpiryDate { get; }
        /// <summary>
        /// Qty and Cost are the totals taken out of the lot; BackQty and BackCost are what is
        /// coming back into it.
        /// </summary>
        public decimal Qty { get; }
        public decimal Cost { get; }
        /// <summary>
        /// BackQty and BackCost are settable, so the returned amounts can be adjusted after
        /// construction.
        /// </summary>
        public decimal BackQty { get; set; }
        public decimal BackCost { get; set; }
    }
}
