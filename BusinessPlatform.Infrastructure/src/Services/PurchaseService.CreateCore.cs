/*
 * Records a supplier purchase bill and everything it moves. It validates the input and resolves
 * the supplier, warehouse, products, units and currency, then prices each line: a document
 * discount is spread across lines, VAT is taken inclusive or exclusive, and freight and extra
 * costs are folded into landed cost. Stock, serials and returnable empties are then moved through
 * the inventory service against the new purchase's Id. Payments, an owner top-up, a pay-out of
 * older dues and supplier credit are checked and recorded next, with one journal entry for all of
 * them. A guarded save finishes the work, and the result is the purchase as a DTO; a repeated
 * ClientRef returns the purchase already on file instead.
 */
using BusinessPlatform.Domain.Enums;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Capital;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Capital;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Application.Sales;
using Microsoft.Extensions.Caching.Memory;
using Error = BusinessPlatform.Application.Common.Error;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PurchaseService : IPurchaseService
{
    /// <summary>
    /// Every failure path returns an Error value as the Result, and nothing after that point runs.
    /// The success path returns either the earlier purchase from GetAsync, when the client
    /// reference is already on file, or a DTO built from the purchase created here.
    /// </summary>
    private async Task<Result<PurchaseDto>> CreateCoreAsync(CreatePurchase input, CancellationToken ct)
    {
        // Payments pass through Money.ToPoisha before any check, so every later comparison and sum
        // of paid amounts uses the converted figures.
        input = input with
        {
            Payments = Money.ToPoisha(input.Payments),
        };

        if (input.Lines is null || input.Lines.Count == 0)
            return Error.Validation("A purchase needs at least one line.");

        // Idempotency: the client carries its own reference for the purchase, so a retried save
        // hands back the purchase already recorded instead of receiving the stock twice.
        // The lock serialises two concurrent saves of the same reference.
        if (input.ClientRef is { } clientRef)
        {
            await UnitOfWork.LockDocumentAsync(_db, "client-ref", clientRef, ct);

            // The Id is projected to a nullable Guid, so "no such purchase" comes back as null
            // rather than as an empty Guid that would pass the check below.
            var recorded = await _db.Purchases
                .AsNoTracking()
                .Where(p => p.ClientRef == clientRef)
                .Select(p => (Guid?)p.Id)
                .FirstOrDefaultAsync(ct);
            if (recorded is { } recordedId)
                return await GetAsync(recordedId, ct);
        }

        // Party.Balance is changed further down, so two bills for the same supplier are serialised
        // on the party before it is read.
        if (input.PartyId is { } partyId)
            await UnitOfWork.LockDocumentAsync(_db, "party", partyId, ct);

        // With no PartyId the bill goes to the party flagged IsSystemWalkIn. Later rules require
        // full payment from that party and forbid credit or a pay-out.
        var party = input.PartyId is { } pid
            ? await _db.Parties.FirstOrDefaultAsync(p => p.Id == pid, ct)
            : await _db.Parties.FirstOrDefaultAsync(p => p.IsSystemWalkIn, ct);
        if (party is null) return Error.Validation("Supplier not found (and no walk-in party provisioned).");

        // Branch scoping: the bill's warehouse. Resolved before anything is posted.
        var wh = await _branch.ResolvePostingWarehouseAsync(input.WarehouseId, ct);
        if (wh.IsFailure) return wh.Error;

        // Ids are made distinct so that a product repeated on several lines counts once. Lines for
        // A, A and B give two ids, and the loaded dictionary must also hold two, or some id was
        // not found.
        var productIds = input.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await _db.Products.Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        if (products.Count != productIds.Count) return Error.Validation("One or more products not found.");
        // A combo has no stock of its own — you receive its components.
        if (products.Values.Any(p => p.Kind == ProductKind.Combo))
            return Error.Validation("Combos are assembled from components — purchase the individual items, not the combo.");

        // Returns the name of a product that needs a variant its line does not give, or null when
        // every line is complete.
        var missingVariant = await VariantGuard.FindMissingVariantAsync(_db, products, input.Lines.Select(l => (l.ProductId, l.VariantId)), ct);
        if (missingVariant is not null) return Error.Validation($"Select a variant for '{missingVariant}'.");

        var unitList = await _db.ProductUnits.Where(pu => productIds.Contains(pu.ProductId)).ToListAsync(ct);
        // Only lines that hand back empties contribute. OfType<Guid> drops products without a
        // ContainerProductId, and Distinct keeps one id per container product.
        List<Guid> containerIds = [.. input.Lines
            .Where(l => l.ContainerQty > 0)
            .Select(l => products[l.ProductId].ContainerProductId)
            .OfType<Guid>()
            .Distinct()];
        // Skips the query when no line hands back empties; the empty dictionary keeps the lookups
        // below uniform.
        var containerProducts = containerIds.Count == 0
            ? new Dictionary<Guid, Product>()
            : await _db.Products.Where(p => containerIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);

        var settings = await _settings.GetAsync(ct);
        var rates = await VatMath.RatesAsync(_db, settings, input.TaxRate, products.Values, ct);
        // This flag decides, per line in the spread loop, whether VAT is extracted from the value
        // or added on top of it.
        var inclusive = settings.TaxComputation == TaxComputation.Inclusive;

        // Foreign currency: the input is converted up front, so every figure below is in the
        // base currency and the bill keeps the currency, rate and foreign total alongside.
        string? billCurrency = null;
        decimal? exchangeRate = null;
        decimal? foreignTotal = null;
        if (!string.IsNullOrWhiteSpace(input.Currency))
        {
            // A missing feature setting counts as disabled. On success input is replaced by the
            // converted copy, so every use of input below sees base-currency figures.
            var converted = await ResolveForeignCurrencyAsync(input, party, settings.EnableForeignCurrency ?? false, ct);
            if (converted.IsFailure) return converted.Error;
            (input, billCurrency, exchangeRate, foreignTotal) = converted.Value;
        }
        else if (input.LetterOfCreditId is not null)
            return Error.Validation("A letter of credit is for a bill in a foreign currency. Pick the currency and rate.");

        // The purchase is created before the lines are processed because its Id tags every stock
        // movement, serial and payment below. Status Posted is provisional and is replaced once
        // the payments are known.
        var received = new Purchase
        {
            Currency = billCurrency,
            ExchangeRate = exchangeRate,
            ForeignTotal = foreignTotal,
            LetterOfCreditId = input.LetterOfCreditId,
            ClientRef = input.ClientRef,
            Number = await _numbering.NextAsync("PUR", input.Date, ct),
            SupplierInvoiceNo = input.SupplierInvoiceNo,
            PartyId = party.Id,
            WarehouseId = wh.Value!,
            Date = input.Date,
            PurchaseType = input.PurchaseType,
            Status = DocumentStatus.Posted,
            Notes = input.Notes,
        };

        // Validate every line before the first stock write, so a later bad line
        // cannot leave earlier lines already received.
        var lines = new List<(PurchaseLineInput input, Product product, decimal baseQty, decimal value)>();
        foreach (var l in input.Lines)
        {
            var product = products[l.ProductId];
            if (l.Qty <= 0) return Error.Validation($"Quantity must be positive for '{product.Name}'.");
            if (l.FreeQty < 0) return Error.Validation($"Free quantity cannot be negative for '{product.Name}'.");
            UnitConverter conv;
            if (UnitConversion.Resolve(product, unitList, l.UnitId) is { } resolved) conv = resolved;
            else return Error.Validation($"Unit not configured for product '{product.Name}'.");
            // Free quantity is received into stock but is not priced. Qty 10, FreeQty 2, Rate 50
            // and discount 20 give a base quantity of 12 (at factor 1) and a line value of 10 × 50
            // − 20 = 480.
            var baseQty = conv.ToBase(l.Qty + l.FreeQty);
            if (baseQty <= 0) return Error.Validation($"Base quantity must be positive for '{product.Name}'.");
            if (l.Rate < 0) return Error.Validation($"The price can't be negative for '{product.Name}'.");
            if (l.DiscountAmount < 0) return Error.Validation($"The discount can't be negative for '{product.Name}'.");
            // A discount larger than the line would value the goods at a negative cost.
            var lineValue = l.Qty * l.Rate - l.DiscountAmount;
            if (lineValue < 0) return Error.Validation($"Discount exceeds the line value for '{product.Name}'.");
            lines.Add((l, product, baseQty, lineValue));
        }

        // New catalogue prices declared on the lines, applied only when the user may set them.
        var writes = input.Lines
            .Select(l => new CatalogPriceWriter.Line(
                l.ProductId, l.VariantId, l.NewSalePrice, l.NewMrpPrice,
                l.NewWholesalePrice, l.NewSecondaryPrice, l.NewPackPrices))
            .ToList();
        // Prices are written only when some line carries a new price and the user is permitted.
        // Sale and MRP count only above zero, the other prices are tested through HasAny on a line
        // with those two left null, and without permission the new prices are skipped without an
        // error.
        if (input.Lines.Any(l => l.NewSalePrice > 0 || l.NewMrpPrice > 0
                || new CatalogPriceWriter.Line(l.ProductId, l.VariantId, null, null,
                    l.NewWholesalePrice, l.NewSecondaryPrice, l.NewPackPrices).HasAny)
            && await CatalogPriceWriter.CanSetAsync(_db, _user, _permissions, ct))
        {
            var set = await CatalogPriceWriter.ApplyAsync(_db, writes, ct);
            if (set.IsFailure) return set.Error;
        }

        // Document-level discount, spread across the lines in proportion to their value net of
        // their own discount; the last line takes the remainder so the shares add up exactly.
        var documentDiscount = Math.Max(0m, input.DocumentDiscount);
        var basis = lines.Sum(g => g.value);
        // A half-hundredth tolerance absorbs rounding; a discount within it is then clamped to the
        // basis, so no line can be discounted below zero in total.
        if (documentDiscount > basis + 0.005m) return Error.Validation("The discount is larger than the bill.");
        documentDiscount = Math.Min(documentDiscount, basis);

        var spread = new List<(PurchaseLineInput input, Product product, decimal baseQty, decimal net, decimal tax)>();
        decimal spreadDiscount = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            var (line, product, baseQty, value) = lines[i];
            var share = documentDiscount <= 0 ? 0m
                : i == lines.Count - 1 ? documentDiscount - spreadDiscount
                : basis > 0 ? Math.Round(documentDiscount * value / basis, 4)
                : Math.Round(documentDiscount / lines.Count, 4);
            spreadDiscount += share;
            var afterDiscount = Math.Max(0m, value - share);

            // Inclusive pricing pulls the VAT out of the line value; exclusive adds it on top.
            var rate = rates.For(product) / 100m;
            decimal lineNet;
            decimal lineTax;
            // With 115 after discount at 15%, inclusive pricing gives net round(115 / 1.15, 4) =
            // 100 and tax 15, while exclusive pricing keeps net 115 and adds tax 17.25. A zero
            // rate leaves the value untaxed.
            if (rate <= 0) { lineNet = afterDiscount; lineTax = 0; }
            else if (inclusive) { lineNet = Math.Round(afterDiscount / (1m + rate), 4); lineTax = afterDiscount - lineNet; }
            else { lineNet = afterDiscount; lineTax = Math.Round(afterDiscount * rate, 4); }
            spread.Add((line, product, baseQty, lineNet, lineTax));
        }

        // Negative charges count as none.
        decimal freightTotal = input.Charges > 0 ? input.Charges : 0;
        var netBasis = spread.Sum(p => p.net);

        // Yields the parsed extra-cost items, their total and the account that pays them; the
        // account is null when there is none.
        var extraResolve = await ResolveExtraCostsAsync(input.ExtraCosts, input.ExtraCostAccountId, ct);
        if (extraResolve.IsFailure) return extraResolve.Error;
        var (extraCosts, extraCostTotalP, extraCostAccount) = extraResolve.Value;

        // Freight and extra costs are spread into the landed cost of the lines by their net value.
        var costToSpread = freightTotal + extraCostTotalP;
        decimal subTotal = 0;
        decimal discountTotal = 0;
        decimal totalTax = 0;
        decimal spreadCost = 0;
        var containerCreditTotal = 0m;
        var containerReliefTotal = 0m;
        var lineSeq = 1;
        for (var i = 0; i < spread.Count; i++)
        {
            var (l, product, baseQty, net, tax) = spread[i];
            // The same remainder rule as the discount, applied to net values: cost 10 over nets
            // 100 and 300 gives 2.5, then 10 − 2.5 = 7.5 on the last line.
            var costShare = costToSpread <= 0 ? 0m
                : i == spread.Count - 1 ? costToSpread - spreadCost
                : netBasis > 0 ? Math.Round(costToSpread * net / netBasis, 4)
                : Math.Round(costToSpread / spread.Count, 4);
            spreadCost += costShare;
            // Landed cost is per base unit, and free quantity is in the divisor, so free goods
            // lower the unit cost. A net of 480 plus a share of 20 over 12 base units gives
            // 41.6667. Tax is not included.
            var landedUnitCost = (net + costShare) / baseQty;

            // Each line is received as a Purchase movement at its landed unit cost and linked to
            // this purchase's Id. A failure stops the bill before any payment is built.
            var stock = await _inventory.ApplyAsync(product.Id, l.VariantId, wh.Value, l.BatchNo,
                StockMovementType.Purchase, baseQty, landedUnitCost, AllocationTargetType.Purchase, received.Id,
                null, input.Date, ct, l.ExpiryDate, null, null, null, true);
            if (stock.IsFailure) return stock.Error;

            if (l.Serials is { Count: > 0 })
            {
                // The serial list is checked against the base quantity received before the serials
                // are stored at the same landed unit cost.
                var serials = SerialLedger.Clean(l.Serials, baseQty, product.Name);
                if (serials.IsFailure) return serials.Error;
                var serialsReceived = await SerialLedger.ReceiveAsync(_db, product.Id, l.VariantId, wh.Value,
                    serials.Value, input.Date, received.Id, null, ct, landedUnitCost);
                if (serialsReceived.IsFailure) return serialsReceived.Error;
            }

            var enteredQty = l.Qty + l.FreeQty;
            // The ratio of base to entered quantity is the unit's conversion factor, so the rate
            // becomes a per-base-unit price. Two boxes of 12 at Rate 600 give 24 / 2 = 12 and a
            // last purchase price of 50.
            var perEnteredUnit = enteredQty > 0 ? baseQty / enteredQty : 0m;
            if (l.Rate > 0 && perEnteredUnit > 0)
                product.LastPurchasePrice = Math.Round(l.Rate / perEnteredUnit, 4, MidpointRounding.AwayFromZero);

            // Returnable empties handed back to the supplier with this delivery.
            var containerQty = 0m;
            // The product's own container value is the default credit per empty, and a
            // ContainerRate on the line replaces it.
            var containerValue = product.ContainerProductId.HasValue ? product.ContainerValue : 0m;
            if (l.ContainerQty > 0)
            {
                if (product.ContainerProductId is not { } containerProductId
                    || !containerProducts.TryGetValue(containerProductId, out var container))
                    return Error.Validation($"'{product.Name}' is not delivered in a returnable container.");
                // At most one empty can go back per base unit received, with a small tolerance for
                // rounding.
                if (l.ContainerQty > baseQty + 0.0001m)
                    return Error.Validation($"You can hand back at most {baseQty:0.##} empties against '{product.Name}' — record any extra as a purchase return.");
                if (l.ContainerRate is { } credited && credited < 0)
                    return Error.Validation($"The empty's credit rate can't be negative for '{product.Name}'.");
                containerQty = l.ContainerQty;
                containerValue = l.ContainerRate ?? containerValue;

                // The empties leave stock as a negative PurchaseReturn movement at zero cost. A
                // Conflict error is reworded to name the container and quantity, with the
                // inventory service's own message kept at the end, and other errors pass through
                // unchanged.
                var handBack = await _inventory.ApplyAsync(container.Id, null, wh.Value, null,
                    StockMovementType.PurchaseReturn, -containerQty, 0m, AllocationTargetType.Purchase, received.Id,
                    null, input.Date, ct, null, null, null, null, true);
                if (handBack.IsFailure)
                    return handBack.Error.Kind != ErrorKind.Conflict
                        ? handBack.Error
                        : Error.Conflict($"You don't have {containerQty:0.##} empty '{container.Name}' on hand to hand back. {handBack.Error.Message}", null);

                // Relief is the stock cost of the empties removed, and credit is quantity times
                // the credited rate. Both totals feed the container journal legs later.
                containerReliefTotal += Math.Abs(handBack.Value.CostAmount);
                containerCreditTotal += containerQty * containerValue;
            }

            // LineTotal is net plus tax only, and the cost share sits in LandedUnitCost instead.
            // LineNo follows input order, starting at 1.
            received.Lines.Add(new PurchaseLine
            {
                ProductId = product.Id,
                VariantId = l.VariantId,
                UnitId = l.UnitId,
                BatchNo = l.BatchNo,
                MfgDate = l.MfgDate,
                ExpiryDate = l.ExpiryDate,
                Qty = l.Qty,
                FreeQty = l.FreeQty,
                QtyBase = baseQty,
                Rate = l.Rate,
                LandedUnitCost = landedUnitCost,
                DiscountAmount = l.DiscountAmount,
                TaxRate = rates.For(product),
                TaxAmount = tax,
                LineTotal = net + tax,
                LineNo = lineSeq++,
                ContainerQty = containerQty,
                ContainerValue = containerValue,
            });

            subTotal += net;
            // Only per-line discounts are summed here; the document discount is added when the
            // totals are stored.
            discountTotal += l.DiscountAmount;
            totalTax += tax;
        }

        // Freight joins the subtotal here, while extra costs do not; they get their own journal
        // legs through the extra-cost account.
        subTotal += freightTotal;
        containerCreditTotal = Math.Round(containerCreditTotal, 4);
        var billTotal = subTotal + totalTax;
        // Empties may reduce the bill but not push it below zero, since the supplier would then
        // owe a refund that this document cannot carry.
        if (containerCreditTotal > billTotal + 0.005m)
            return Error.Validation($"The empties are worth {containerCreditTotal:0.##}, more than this bill's {billTotal:0.##}. Record the empties on their own as a purchase return, so the supplier's refund is a document you can chase.");
        // The payable total is rounded to two places, and the difference is kept as RoundOff:
        // 1000.125 becomes 1000.13 with a round-off of 0.005.
        var grandTotal = Math.Round(billTotal - containerCreditTotal, 2, MidpointRounding.AwayFromZero);
        var roundOff = grandTotal - (billTotal - containerCreditTotal);

        if (input.Payments?.Any(p => p.Amount < 0) == true)
            return Error.Validation("A payment amount cannot be negative.");
        var paidAmount = input.Payments?.Sum(p => p.Amount) ?? 0m;
        if (paidAmount > grandTotal + 0.005m)
            return Error.Validation("Paid amount exceeds the purchase total.");
        // A walk-in party has no ledger to carry a balance, so anything left unpaid is refused.
        if (party.IsSystemWalkIn && paidAmount < grandTotal - 0.005m)
            return Error.Validation("A purchase from an unnamed supplier must be paid in full. Select the supplier to record what you owe them.");

        // A negative party balance is what this business owes the supplier, so the pay-out is
        // capped at −Balance. Amounts within the tolerance count as zero.
        var settledOutstanding = Math.Max(0m, Money.ToPoisha(input.SettleOutstanding));
        if (settledOutstanding > 0.005m)
        {
            if (party.IsSystemWalkIn)
                return Error.Validation("Walk-in supplier has no outstanding to settle.");
            if (settledOutstanding > -party.Balance + 0.005m)
                return Error.Validation("Pay-out exceeds what you owe this supplier.");
        }
        else
            settledOutstanding = 0;

        // Both values are clamped at zero and rounded to two places.
        var changeAmount = Math.Round(Math.Max(0m, input.ChangeAmount), 2, MidpointRounding.AwayFromZero);
        var creditApplied = Math.Round(Math.Max(0m, input.CreditApplied), 2, MidpointRounding.AwayFromZero);

        // What the supplier owes us, usable as credit against this bill.
        var supplierOwes = party.IsSystemWalkIn || party.Balance <= 0
            ? 0m
            : Math.Max(0m, Math.Min(party.Balance, await ConsignmentLedger.ArApBalanceAsync(_db, party.Id, party.Balance, ct)));
        // For a named supplier, with no pay-out and in base currency, the input credit is replaced
        // by whatever the supplier owes, up to what remains after payment. Rounding toward zero
        // keeps it within both limits: owes 75.559 and remaining 100 give 75.55.
        if (!party.IsSystemWalkIn && settledOutstanding == 0 && billCurrency is null)
            creditApplied = Math.Round(Math.Min(supplierOwes, Math.Max(0m, grandTotal - paidAmount)), 2, MidpointRounding.ToZero);
        if (billCurrency is not null)
            creditApplied = 0;
        // These checks bite where creditApplied is still the client's figure, that is, when a
        // pay-out is also requested.
        if (creditApplied > 0)
        {
            if (party.IsSystemWalkIn)
                return Error.Validation("A walk-in supplier has no credit to use.");
            if (settledOutstanding > 0)
                return Error.Validation("A supplier who owes you has no older bill of yours to pay.");
            if (creditApplied > supplierOwes + 0.005m)
                return Error.Validation($"This supplier owes you only {supplierOwes:0.##}.");
            if (creditApplied > grandTotal - paidAmount + 0.005m)
                return Error.Validation("The credit used is more than this bill still owes after the payment.");
        }

        received.SubTotal = subTotal;
        received.DiscountTotal = discountTotal + documentDiscount;
        received.DocumentDiscount = documentDiscount;
        received.FreightTotal = freightTotal;
        received.ChargesLabel = string.IsNullOrWhiteSpace(input.ChargesLabel) ? null : input.ChargesLabel.Trim();
        received.ExtraCostTotal = extraCostTotalP;
        received.ExtraCostAccountId = extraCostAccount?.Id;
        received.ExtraCostsJson = extraCosts.Count == 0 ? null : JsonSerializer.Serialize(extraCosts, ExtraCostJson);
        received.TaxTotal = totalTax;
        received.GrandTotal = grandTotal;
        received.RoundOff = roundOff;
        received.ContainerCreditTotal = containerCreditTotal;
        received.ContainerReliefTotal = containerReliefTotal;
        received.PaidAmount = paidAmount;
        received.ChangeAmount = changeAmount;
        received.SettledOutstanding = settledOutstanding;
        received.CreditApplied = creditApplied;
        // The applied credit is recorded both as CreditApplied and as ReturnSettled.
        received.ReturnSettled = creditApplied;
        // Credit counts as payment toward status, with the same tolerance: covered in full is
        // Paid, anything above zero is PartiallyPaid, and nothing paid stays Posted.
        received.Status = paidAmount + creditApplied >= grandTotal - 0.005m ? DocumentStatus.Paid
            : paidAmount + creditApplied > 0 ? DocumentStatus.PartiallyPaid : DocumentStatus.Posted;

        _db.Purchases.Add(received);

        var entryLines = new List<JournalLineInput>();
        var payResults = new List<SalesPaymentDto>();

        // A top-up needs a positive payment to ride on; this also guarantees a paying leg exists
        // for the fallback below.
        if (input.OwnerTopUp is not null
            && (input.Payments is null || !input.Payments.Any(p => p.Amount > 0)))
            return Error.Validation("Add the owner's top-up to a payment from Cash/bKash — this bill is not being paid from one.");
        if (input.Payments is { Count: > 0 })
        {
            var acctIds = input.Payments.Select(p => p.FinancialAccountId).Distinct().ToList();
            var accounts = await _db.FinancialAccounts.Where(a => acctIds.Contains(a.Id)).ToDictionaryAsync(a => a.Id, ct);
            // Compares against distinct ids, so one account used by several payments is counted
            // once.
            if (accounts.Count != acctIds.Count) return Error.Validation("One or more financial accounts not found.");
            // A branch account belongs to its branch only.
            foreach (var accId in accounts.Keys)
            {
                // A null result means the account has no branch restriction.
                var acct = await _branch.ForAccountAsync(accId, ct);
                if (acct is not null && acct.IsFailure) return acct.Error;
            }

            // The owner's top-up goes into exactly one paying leg: the named one, or the single
            // cash/mobile-wallet leg among the payments.
            if (input.OwnerTopUp is { } topUp)
            {
                var paying = input.Payments.Where(p => p.Amount > 0).ToList();
                FinancialAccount ownerLeg;
                if (topUp.FinancialAccountId is { } named)
                {
                    var namedLeg = accounts.GetValueOrDefault(named);
                    if (namedLeg is null || paying.All(p => p.FinancialAccountId != named))
                        return OwnerTopUpGuard.NotAPayingLeg;
                    ownerLeg = namedLeg;
                }
                else
                {
                    // Without a named leg, the single cash or mobile-wallet account among the
                    // positive payments takes the top-up. Two or more such accounts are ambiguous,
                    // and with none the first paying leg's account is used.
                    var raisable = paying
                        .Select(p => accounts[p.FinancialAccountId])
                        .Where(a => a.Type is FinancialAccountType.Cash or FinancialAccountType.MobileWallet)
                        .DistinctBy(a => a.Id)
                        .ToList();
                    if (raisable.Count > 1) return OwnerTopUpGuard.AmbiguousAccount;
                    ownerLeg = raisable.Count == 1 ? raisable[0] : accounts[paying[0].FinancialAccountId];
                }

                var topUpAmount = Money.ToPoisha(topUp.Amount);
                if (OwnerTopUpGuard.Validate(topUpAmount, ownerLeg) is { } topUpError)
                    return topUpError;

                // The owner's capital is posted into the chosen account, labelled with this
                // purchase's number, before the payments that spend it are recorded.
                var entry = await _capital.PostOwnerCapitalInAsync(ownerLeg, topUpAmount,
                    input.Date, $"Owner top-up — purchase {received.Number}", ct, false);
                if (entry.IsFailure) return entry.Error;
            }

            foreach (var p in input.Payments)
            {
                // Zero amounts are skipped and produce no Payment and no journal line.
                if (p.Amount <= 0) continue;
                var acc = accounts[p.FinancialAccountId];
                payResults.Add(new SalesPaymentDto(acc.Name, p.Method, p.Amount, null));

                // Each positive payment becomes its own outgoing Payment with its own number,
                // fully allocated to this purchase. The account balance drops by the amount, and a
                // matching credit line is queued for the shared journal entry.
                var pay = new Payment
                {
                    Number = await _numbering.NextAsync("PAY", input.Date, ct),
                    Direction = PaymentDirection.Out,
                    PartyId = party.Id,
                    FinancialAccountId = acc.Id,
                    Method = p.Method,
                    Date = input.Date,
                    Amount = p.Amount,
                    AllocatedAmount = p.Amount,
                    Status = DocumentStatus.Posted,
                    OriginDocumentId = received.Id,
                };
                pay.Allocations.Add(new PaymentAllocation
                {
                    TargetType = AllocationTargetType.Purchase, TargetDocumentId = received.Id, AllocatedAmount = p.Amount,
                });
                _db.Payments.Add(pay);
                acc.CurrentBalance -= p.Amount;

                entryLines.Add(new JournalLineInput(acc.LedgerAccountId, 0, p.Amount, null, "Cash/Bank paid"));
            }
        }

        // The unpaid part includes any credit applied. A supplier owing 50 (balance +50) on a bill
        // of 200 with 100 paid gives netPayable 100 and a balance of −50, and the credit of 50 is
        // netted through that balance.
        var netPayable = grandTotal - paidAmount;
        party.Balance -= netPayable;

        var inventoryAcc = await _journal.ResolveControlAccountAsync(ControlAccountType.Inventory, ct);
        var vatAccount = await _journal.ResolveControlAccountAsync(ControlAccountType.InputTax, ct);
        var ap = await _journal.ResolveControlAccountAsync(ControlAccountType.AccountsPayable, ct);

        // Inventory is debited with the subtotal, which is the net lines plus freight, and input
        // VAT with the tax, while payments and the payable provide the credits.
        entryLines.Add(new JournalLineInput(inventoryAcc, subTotal, 0, null, "Inventory received"));
        if (totalTax > 0.005m) entryLines.Add(new JournalLineInput(vatAccount, totalTax, 0, null, "Input VAT"));
        if (extraCostAccount is not null)
        {
            // The extra-cost account's balance is reduced by the total, and a helper adds the
            // inventory and ledger legs for it.
            extraCostAccount.CurrentBalance -= extraCostTotalP;
            AddExtraCostLegs(entryLines, inventoryAcc, extraCostAccount.LedgerAccountId, extraCostTotalP);
        }
        await AddContainerLegsAsync(entryLines, inventoryAcc, containerCreditTotal, containerReliefTotal, ct);
        // The payable leg is written only when something is actually owed after payment.
        if (netPayable > 0.005m) entryLines.Add(new JournalLineInput(ap, 0, netPayable, party.Id, "Payable"));

        // Pay-out against what we already owe this supplier from older bills.
        if (settledOutstanding > 0.005m)
        {
            // The pay-out account is, in order: the one named for it, the first positive payment's
            // account, the default active account, then any active account.
            var settleAccountId = input.SettleOutstandingAccountId
                ?? input.Payments?.FirstOrDefault(p => p.Amount > 0)?.FinancialAccountId
                ?? await _db.FinancialAccounts.Where(a => a.IsDefault && a.IsActive).Select(a => (Guid?)a.Id).FirstOrDefaultAsync(ct)
                ?? await _db.FinancialAccounts.Where(a => a.IsActive).Select(a => (Guid?)a.Id).FirstOrDefaultAsync(ct);
            if (settleAccountId is not { } sid) return Error.Validation("No account available to make the pay-out.");

            var settleAcc = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == sid, ct);
            if (settleAcc is null) return Error.Validation("Pay-out account not found.");
            if (!settleAcc.IsActive) return Error.Validation($"{settleAcc.Name} is switched off, so it can't make the pay-out.");
            var settleAccGate = await _branch.ForAccountAsync(settleAcc.Id, ct);
            if (settleAccGate is not null && settleAccGate.IsFailure) return settleAccGate.Error;

            // The payment method is derived from the account type, and any type not listed counts
            // as cash.
            var settlePay = new Payment
            {
                Number = await _numbering.NextAsync("PAY", input.Date, ct),
                Direction = PaymentDirection.Out,
                PartyId = party.Id,
                FinancialAccountId = settleAcc.Id,
                Method = settleAcc.Type switch { FinancialAccountType.Bank => PaymentMethod.Bank, FinancialAccountType.MobileWallet => PaymentMethod.MobileMoney, FinancialAccountType.Card => PaymentMethod.Card, _ => PaymentMethod.Cash },
                Date = input.Date,
                Amount = settledOutstanding,
                Note = "Pay-out against outstanding",
                Status = DocumentStatus.Posted,
            };
            // The pay-out is allocated oldest-first against this supplier's open dues.
            // received.SettledOutstanding holds the same figure as settledOutstanding.
            settlePay.AllocatedAmount = await DueAllocator.AllocateFifoAsync(
                _db, settlePay, party.Id, received.SettledOutstanding, isIn: false, ct);
            _db.Payments.Add(settlePay);
            settleAcc.CurrentBalance -= settledOutstanding;

            var olderArAccount = await _journal.ResolveControlAccountAsync(ControlAccountType.AccountsReceivable, ct);
            // The party's running debit-minus-credit on the receivables account, taken without
            // tracking and zero when there are no lines. It is handed to PayOutDebitsAsync, which
            // returns the journal legs and any further amount it allocated.
            decimal olderArBefore = await _db.JournalLines.AsNoTracking()
                .Where(l => l.PartyId == party.Id && l.AccountId == olderArAccount).SumAsync(l => (decimal?)(l.Debit - l.Credit), ct) ?? 0;
            var (settleLines, settleAllocated) = await ConsignmentLedger.PayOutDebitsAsync(_db, olderArAccount, ap, olderArBefore, party.Id,
                settledOutstanding, settlePay.AllocatedAmount, "Settle outstanding", ct);
            entryLines.AddRange(settleLines);
            settlePay.AllocatedAmount += settleAllocated;

            entryLines.Add(new JournalLineInput(settleAcc.LedgerAccountId, 0, settledOutstanding, null, "Pay-out paid"));
            // The pay-out moves the supplier's balance back toward zero, reversing the debt it
            // clears.
            party.Balance += settledOutstanding;
        }

        // One journal entry, tied to this purchase's Id, carries the stock, tax, payable, payment,
        // container, extra-cost and pay-out legs together.
        var posted = await _journal.PostAsync(input.Date, JournalSource.Manual, AllocationTargetType.Purchase, received.Id, $"Purchase {received.Number}", entryLines, ct);
        if (posted.IsFailure) return posted.Error;

        // The guarded save turns a concurrency clash on stock into a message asking the user to
        // save again; the client reference lock above makes such a retry return rather than
        // duplicate.
        var saved = await BusinessPlatform.Infrastructure.Persistence.ConcurrencySafeSave.SaveGuardedAsync(_db,
            "Another receipt changed this stock a moment ago. Please save the purchase again.", ct);
        if (saved.IsFailure) return saved.Error;

        var productNames = products.ToDictionary(kv => kv.Key, kv => kv.Value.Name);
        // The creator's display name comes from CreatedByUserId on the purchase, read after the
        // save.
        var creatorName = (await _users.GetDisplayNamesAsync([received.CreatedByUserId], ct))
            .GetValueOrDefault(received.CreatedByUserId);
        var unitSymbols = await UnitSymbolLookup.LoadAsync(_db, received.Lines.Select(l => l.UnitId), ct);
        // Each purchased product that comes in a returnable container, with its container's name.
        var containerNames = containerProducts.Count == 0 ? null
            : products.Values
                .Where(pr => pr.ContainerProductId is { } cid && containerProducts.ContainsKey(cid))
                .ToDictionary(pr => pr.Id, pr => containerProducts[pr.ContainerProductId!.Value].Name);
        var variantLabels = await VariantLineNames.LoadAsync(_db, received.Lines.Select(l => l.VariantId), ct);
        // The payment list holds only the positive payments from the input, so the pay-out does
        // not appear in it.
        var nowDto = ToDto(received, party.Name, productNames, creatorName, payResults, unitSymbols, containerNames, null, variantLabels);
        return Result.Success(nowDto);
    }
}
