/*
 * Records and voids sales invoices and reads them back. CreateCoreAsync checks the input and
 * prices each line, including gold, consignment and pack lines. It then runs the price guard,
 * issues stock, splits the payments across accounts and posts one journal voucher. It also moves
 * the customer's balance and points, and ends with one guarded save. CancelCoreAsync locks the
 * invoice and its customer, undoes payments, stock, packs, job, serials, warranties, balance and
 * points, and reverses the voucher. GetAsync builds the full invoice view that both create paths
 * return, and ListAsync pages and filters the invoice list.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Jewellery;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The sale itself: a bill is priced from its lines, takes its goods out of stock, takes the money
/// it was paid and posts one journal voucher; cancelling it puts every one of those back.
/// </summary>
public sealed partial class SalesService : ISalesService
{
    /// <summary>A receipt rung up offline (the browser queue or a desktop till) and sent later.</summary>
    private bool IsOfflineReplay(CreateSalesInvoice input) =>
        input.IsReplay || _http.HttpContext?.Items.ContainsKey("cytanex.desktop-replay") == true;

    /// <summary>
    /// Records one sale. <paramref name="keepCoupon"/> and <paramref name="balanceBeforeCancel"/> come from a
    /// correction (the coupon the original bill used, and what the customer owed before it was voided);
    /// <paramref name="jobId"/> bills a service job's unbilled costs together with the lines.
    /// </summary>
    private async Task<Result<SalesInvoiceDto>> CreateCoreAsync(CreateSalesInvoice input, CancellationToken ct,
        (Guid Id, decimal Discount)? keepCoupon = null, decimal? balanceBeforeCancel = null, Guid? jobId = null)
    {
        // The flag is read and reset at once, so it only affects this call. Later it lets sale
        // costs skip the expense-permission check.
        var carried = _saleCostsCarried;
        _saleCostsCarried = false;
        // Payments and the bill discount pass through Money.ToPoisha before any check, so every
        // later comparison uses the converted amounts.
        input = input with { Payments = Money.ToPoisha(input.Payments), DocumentDiscount = Money.ToPoisha(input.DocumentDiscount) };
        if (input.Lines is null || input.Lines.Count == 0)
            return Error.Validation("A sale needs at least one line.");

        // A retried save hands back the bill already recorded under the same reference.
        if (input.ClientRef is { } clientRef)
        {
            // The lock is taken before the lookup, so a concurrent save with the same reference
            // waits instead of also finding nothing and recording a second bill.
            await UnitOfWork.LockDocumentAsync(_db, "client-ref", clientRef, ct);
            var recorded = await _db.SalesInvoices.AsNoTracking().Where(i => i.ClientRef == clientRef)
                .Select(i => (Guid?)i.Id).FirstOrDefaultAsync(ct);
            // The earlier bill is returned as it stands; nothing from this input is applied.
            if (recorded is { } recordedId) return await GetAsync(recordedId, ct);
        }

        // The customer is locked so two bills can't both read the old balance.
        if (input.PartyId is { } lockParty) await UnitOfWork.LockDocumentAsync(_db, "party", lockParty, ct);
        // With no party id the system walk-in party takes the sale. If that party does not exist
        // either, the sale fails.
        var party = input.PartyId is { } pid
            ? await _db.Parties.FirstOrDefaultAsync(p => p.Id == pid, ct)
            : await _db.Parties.FirstOrDefaultAsync(p => p.IsSystemWalkIn, ct);
        if (party is null) return Error.Validation("Customer not found (and no walk-in party provisioned).");

        // The warehouse is resolved first and then its branch. That branch is stored on _branch as
        // PostingBranchId before any posting happens.
        var wh = await _branch.ResolvePostingWarehouseAsync(input.WarehouseId, ct);
        if (wh.IsFailure) return wh.Error;
        var warehouseId = wh.Value;
        var whBranch = await _branch.ForWarehouseAsync(warehouseId, ct);
        if (whBranch.IsFailure) return whBranch.Error;
        var branchId = whBranch.Value;
        _branch.PostingBranchId = branchId;

        var settings = await _settings.GetAsync(ct);
        var replay = IsOfflineReplay(input);

        // Products are loaded tracked, once per distinct id. A count mismatch means at least one
        // id did not resolve.
        var productIds = input.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await _db.Products.Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        if (products.Count != productIds.Count) return Error.Validation("One or more products not found.");
        // A product that needs a variant must have one on every line. The first product missing
        // one is named in the error.
        if (await VariantGuard.FindMissingVariantAsync(_db, products,
                input.Lines.Select(l => (l.ProductId, l.VariantId)), ct) is { } missingVariant)
            return Error.Validation($"Select a variant for '{missingVariant}'.");
        // Units, combo components and service consumables for all lines are loaded up front, so
        // the line and stock loops make no per-line queries for them. The combo and consumable
        // queries are skipped when no product needs them.
        var unitList = await _db.ProductUnits.AsNoTracking().Where(pu => productIds.Contains(pu.ProductId)).ToListAsync(ct);
        var comboIds = products.Values.Where(p => p.Kind == ProductKind.Combo).Select(p => p.Id).ToList();
        var components = comboIds.Count == 0 ? []
            : await _db.ComboComponents.AsNoTracking().Where(c => comboIds.Contains(c.ComboProductId)).ToListAsync(ct);
        var serviceIds = products.Values.Where(p => p.IsService).Select(p => p.Id).ToList();
        var consumables = serviceIds.Count == 0 ? []
            : await _db.ServiceConsumables.AsNoTracking().Where(c => serviceIds.Contains(c.ServiceProductId)).ToListAsync(ct);

        // Consignment lots, customer packs and an optional service job are prepared before the
        // invoice is built. A failure in any of them returns before a number is drawn or stock
        // moves.
        var consignment = await PrepareConsignmentAsync(input, settings, branchId, warehouseId, ct);
        if (consignment.IsFailure) return consignment.Error;
        var packs = await ReadPacksAsync(products, input, party, ct);
        if (packs.IsFailure) return packs.Error;
        JobBillParts? job = null;
        if (jobId is { } jid)
        {
            var loaded = await LoadJobBillAsync(jid, party, input, ct);
            if (loaded.IsFailure) return loaded.Error;
            job = loaded.Value;
        }

        var quoter = await SalesPersonResolver.ResolveAsync(_db, input.SalesPersonId, _currentUser.UserId, ct);
        if (quoter.IsFailure) return quoter.Error;

        // A blank number draws the next INV number for the bill date. A supplied number is kept,
        // trimmed.
        var invoice = new SalesInvoice
        {
            Number = string.IsNullOrWhiteSpace(input.Number) ? await _numbering.NextAsync("INV", input.Date, ct) : input.Number.Trim(),
            ClientRef = input.ClientRef,
            BranchId = branchId,
            CounterId = input.CounterId,
            PartyId = party.Id,
            WarehouseId = warehouseId,
            Date = input.Date,
            IsWholesale = input.IsWholesale,
            Notes = TrimTo(input.Notes, 500),
            ChargesLabel = TrimTo(input.ChargesLabel, 60),
            SalesPersonId = quoter.Value,
            SalesChannelId = input.SalesChannelId,
            StorefrontOrderId = input.StorefrontOrderId,
            RecurringInvoiceId = input.RecurringInvoiceId,
            ExchangeOfInvoiceId = input.ExchangeOfInvoiceId,
            ReferrerId = input.ReferrerId,
            JobId = jobId,
            RxDoctor = ClipRx(input.RxDoctor, 120),
            RxPatient = ClipRx(input.RxPatient, 120),
            RxNote = ClipRx(input.RxNote, 500),
        };
        // The drawer shift the counter has open takes the sale.
        if (input.CounterId is { } counterId)
            invoice.ShiftId = await _db.CounterShifts.AsNoTracking()
                .Where(s => s.CounterId == counterId && s.Status == BusinessPlatform.Domain.Branches.ShiftStatus.Open)
                .Select(s => (Guid?)s.Id).FirstOrDefaultAsync(ct);

        // ---- lines: price, line discount and base quantity, checked before any stock moves.
        var lineNo = 1;
        // Each input line is kept with its product and built line, so the stock loop below can
        // revisit them in the same order.
        var lineRows = new List<(SalesLineInput Input, Product Product, SalesInvoiceLine Line)>();
        foreach (var l in input.Lines)
        {
            var product = products[l.ProductId];
            if (l.Qty <= 0) return Error.Validation($"Quantity must be positive for '{product.Name}'.");
            if (l.Rate < 0) return Error.Validation($"The price can't be negative for '{product.Name}'.");
            // The bounds are inclusive, so 0% and 100% are allowed. A rate of 0 passes the check
            // above.
            if (l.DiscountPercent is < 0 or > 100) return Error.Validation($"The discount for '{product.Name}' must be between 0 and 100%.");
            // The unit conversion turns the entered quantity into base units. A unit not
            // configured for the product stops the sale.
            if (UnitConversion.Resolve(product, unitList, l.UnitId) is not { } conv)
                return Error.Validation($"Unit not configured for product '{product.Name}'.");
            var qtyBase = conv.ToBase(l.Qty);
            var gross = l.Qty * l.Rate;
            // The line discount rounds to 4 places, away from zero. Example: qty 3 at rate 33.33
            // with 10% gives gross 99.99, discount 9.999 and LineSubTotal 89.991.
            var discount = Math.Round(gross * l.DiscountPercent / 100m, 4, MidpointRounding.AwayFromZero);
            var line = new SalesInvoiceLine
            {
                ProductId = product.Id,
                VariantId = l.VariantId,
                UnitId = l.UnitId,
                BatchNo = string.IsNullOrWhiteSpace(l.BatchNo) ? null : l.BatchNo.Trim(),
                Qty = l.Qty,
                QtyBase = qtyBase,
                Rate = l.Rate,
                DiscountPercent = l.DiscountPercent,
                DiscountAmount = discount,
                LineSubTotal = gross - discount,
                LineNo = lineNo++,
                Note = TrimTo(l.Note, 200),
                ServiceProviderId = l.ServiceProviderId,
                CommissionPercent = l.CommissionPercent,
                ConsignmentLotId = l.ConsignmentLotId,
                RedeemedPackId = l.RedeemPackId,
                ReferrerId = input.ReferrerId,
                MakingType = l.MakingType,
                MakingValue = l.MakingValue,
            };
            // A gold line carries its weight, karat, rate and making, priced the way the gold quote prices it.
            if (product.IsGold)
            {
                // A serial selects the exact piece. Its karat, weight and extra charge take the
                // place of the product's.
                var piece = string.IsNullOrWhiteSpace(l.Serial) ? null : await GoldPricing.PieceAsync(_db, product.Id, l.Serial, ct);
                var making = GoldPricing.Making(l.MakingType, l.MakingValue, piece, product);
                if (making.IsFailure) return making.Error;
                // The last argument tells RateAsync whether the bill date is today by the business
                // clock.
                var rate = await GoldPricing.RateAsync(_db, input.Date, piece?.Karat ?? product.GoldKarat, ct,
                    input.Date == (await BusinessClock.TodayAsync(_db, ct)).Date);
                if (rate.IsFailure) return rate.Error;
                // Without a piece, the weight is the base quantity times Vori.RotiPerVori, rounded
                // to 3 places. The result fills only the line's gold fields; Rate and LineSubTotal
                // stay as computed from the entered rate.
                var gold = GoldMath.Price(Math.Round(piece?.WeightRoti ?? qtyBase * Vori.RotiPerVori, 3, MidpointRounding.AwayFromZero),
                    rate.Value.SellPerVori, making.Value.Type, making.Value.Value, piece?.ExtraCharge ?? 0m);
                line.GoldWeightRoti = gold.WeightRoti;
                line.GoldKarat = rate.Value.Karat;
                line.GoldRatePerVori = gold.RatePerVori;
                line.GoldValue = gold.GoldValue;
                line.MakingAmount = gold.MakingAmount;
                line.ExtraCharge = gold.ExtraCharge;
            }
            // A consignment line leaves the consignor's lot, not the shop's stock.
            if (l.ConsignmentLotId is not null)
            {
                // Draws the quantity from the prepared consignment lot. Such lines are skipped
                // later when shop stock is issued.
                var taken = TakeFromLot(consignment.Value, l, product, qtyBase);
                if (taken.IsFailure) return taken.Error;
            }
            invoice.Lines.Add(line);
            lineRows.Add((l, product, line));
        }
        // Lines in input order. VAT allocation, lineRates and taxes below all index into this list
        // by position.
        var ordered = lineRows.Select(r => r.Line).ToList();

        decimal subTotal = ordered.Sum(l => l.LineSubTotal);
        decimal lineDiscounts = ordered.Sum(l => l.DiscountAmount);
        if (input.DocumentDiscount < 0) return Error.Validation("A bill discount cannot be negative.");
        // The bill discount may exceed the subtotal by at most 0.005, and is then clamped to the
        // subtotal.
        if (input.DocumentDiscount > subTotal + 0.005m) return Error.Validation("The bill discount cannot be more than the bill's own value.");
        var documentDiscount = Math.Min(input.DocumentDiscount, subTotal);

        // A coupon takes its discount off what is left after the bill discount.
        decimal couponDiscount = 0m;
        if (!string.IsNullOrWhiteSpace(input.CouponCode))
        {
            // The coupon is judged against what is left after the bill discount. keepCoupon passes
            // through from a correction, and a replay also passes the bill date.
            var coupon = await CouponRules.EvaluateAsync(_db, input.CouponCode, subTotal - documentDiscount, party.Id,
                party.IsSystemWalkIn, true, ct, keepCoupon, replay ? input.Date : null);
            if (coupon.IsFailure) return coupon.Error;
            // Capped so the discounts never pass the subtotal. Example: subtotal 500, bill
            // discount 450 and a coupon worth 100 give a coupon discount of 50.
            couponDiscount = Math.Min(Money.ToPoisha(coupon.Value.Discount), subTotal - documentDiscount);
            invoice.CouponId = coupon.Value.Coupon.Id;
            invoice.CouponCode = coupon.Value.Coupon.Code;
            invoice.CouponDiscount = couponDiscount;
        }
        // The sum of the bill-level discounts. The service charge, VAT allocation and taxable base
        // all work from the subtotal minus this sum.
        var reduction = documentDiscount + couponDiscount;

        // Charges and an ad-hoc service charge are added after VAT and carry none.
        if (input.Charges < 0) return Error.Validation("Charges cannot be negative.");
        var charges = Money.ToPoisha(input.Charges);
        // The percentage applies to the discounted subtotal: 10% of 900 adds 90 to charges.
        if (input.ServiceChargePercent is { } scp and > 0)
            charges += Money.ToPoisha((subTotal - reduction) * scp / 100m);

        var inclusive = settings.TaxComputation == TaxComputation.Inclusive;
        // Each line's rate comes from VatMath with input.TaxRate among its inputs. Allocate gets
        // every line's subtotal and rate plus the reduction, and returns one tax amount per line
        // in the same order.
        var rates = await VatMath.RatesAsync(_db, settings, input.TaxRate, products.Values, ct);
        var lineRates = ordered.Select(l => rates.For(products[l.ProductId])).ToList();
        var taxes = VatMath.Allocate(ordered.Select((l, i) => (l.LineSubTotal, lineRates[i])).ToList(), reduction, inclusive);
        for (var i = 0; i < ordered.Count; i++)
        {
            ordered[i].TaxRate = lineRates[i];
            ordered[i].TaxAmount = taxes[i];
            // Inclusive pricing keeps LineTotal at the subtotal because VAT is inside it;
            // exclusive pricing adds the tax on top.
            ordered[i].LineTotal = inclusive ? ordered[i].LineSubTotal : ordered[i].LineSubTotal + taxes[i];
            // Commission applies only to lines with a service provider and a positive percent. It
            // is taken on the line subtotal, before bill-level discounts.
            if (ordered[i].ServiceProviderId is not null && ordered[i].CommissionPercent is { } cp and > 0)
                ordered[i].CommissionAmount = Money.ToPoisha(ordered[i].LineSubTotal * cp / 100m);
        }
        var taxTotal = taxes.Sum();
        var taxableBase = subTotal - reduction;
        var reimbursable = job?.Total ?? 0m;
        // Exclusive example: base 900, tax 135, charges 20 and no job give 1055. Inclusive pricing
        // would give 920, since the VAT sits inside the base. A service job's unbilled total is
        // added as reimbursable.
        var grossTotal = (inclusive ? taxableBase : taxableBase + taxTotal) + charges + reimbursable;
        // Round-off applies only when enabled and when a positive precision is set. Otherwise the
        // total is simply rounded to 2 places.
        var roundMode = settings.EnableRoundOff ? settings.RoundingMode : RoundingMode.None;
        var grandTotal = roundMode == RoundingMode.None || settings.RoundingPrecision <= 0
            ? Math.Round(grossTotal, 2, MidpointRounding.AwayFromZero)
            : ApplyRounding(grossTotal, roundMode, settings.RoundingPrecision);

        invoice.SubTotal = subTotal;
        invoice.DiscountTotal = lineDiscounts + reduction;
        invoice.ChargesTotal = charges;
        invoice.TaxTotal = taxTotal;
        invoice.GrandTotal = grandTotal;
        // Grand minus gross. Example: 1055.40 rounded to 1055 gives −0.40, which later posts as a
        // debit to the round-off account.
        invoice.RoundOff = grandTotal - grossTotal;
        invoice.ReimbursableTotal = reimbursable;
        // Consignment and pack amounts are written onto the lines. Their totals are taken out of
        // revenue when posting.
        invoice.ConsignmentTotal = ApplyConsignmentAmounts(ordered, reduction);
        var packTotal = ApplyPackAmounts(ordered, products, reduction, taxes, inclusive);

        // The owner's floor under the selling price; an offline sale already happened, so it is only reported.
        var guardLines = lineRows.Where(r => r.Line.QtyBase > 0 && !r.Product.IsService)
            .Select(r => (r.Product.Name, r.Line.LineSubTotal / r.Line.QtyBase, r.Product.CostPrice, r.Line.TaxRate)).ToList();
        // Services and lines with zero base quantity are left out. Each remaining line gives its
        // subtotal after line discount per base unit, with the product's cost price and the line's
        // VAT rate.
        if (CheckPriceGuard(input, settings, guardLines, subTotal, taxableBase, inclusive) is { } below) return below;
        // For a replayed bill the breaching names are gathered here and sent through
        // NotifyOfflineBelowCostAsync before the save.
        var offlineBelow = replay
            ? PriceGuard.Breaches(settings, guardLines, subTotal, taxableBase, inclusive).Select(b => b.Name).ToList()
            : [];

        // ---- stock: every stocked line (a combo through its components, a service through its
        // consumables) leaves the warehouse.
        var allowShort = input.AllowShortfall || replay;
        // Replay or AllowShortfall lets an issue come up short. Each shortfall is kept with the
        // unit cost of the last lot taken, for RecordShortfallsAsync.
        var shortfalls = new List<(Guid LineId, Guid ProductId, Guid? VariantId, decimal Qty, decimal UnitBase)>();
        foreach (var (l, product, line) in lineRows)
        {
            // Packs and consignment lines take nothing from the warehouse.
            if (product.IsPack || line.ConsignmentLotId is not null) continue;
            var issues = new List<(Guid ProductId, Guid? VariantId, decimal QtyBase, LotFilter Filter)>();
            if (product.IsService)
            {
                // A service issues each consumable at its per-unit quantity times the line's base
                // quantity.
                foreach (var c in consumables.Where(c => c.ServiceProductId == product.Id))
                    issues.Add((c.ComponentProductId, c.ComponentVariantId, c.Qty * line.QtyBase, LotFilter.AutoPick));
            }
            else if (product.Kind == ProductKind.Combo)
            {
                foreach (var c in components.Where(c => c.ComboProductId == product.Id))
                {
                    // A component's fixed variant wins. Otherwise the counter's choice for that
                    // component product is used; with neither, the variant is null.
                    var pick = c.ComponentVariantId
                        ?? l.ComboVariants?.FirstOrDefault(v => v.ProductId == c.ComponentProductId)?.VariantId;
                    issues.Add((c.ComponentProductId, pick, c.Qty * line.QtyBase, LotFilter.AutoPick));
                }
            }
            else
                issues.Add((product.Id, line.VariantId, line.QtyBase, LotFilter.For(l.LotId, line.BatchNo)));

            foreach (var (itemId, variantId, qtyBase, filter) in issues)
            {
                // A quantity of zero or less issues nothing.
                if (qtyBase <= 0) continue;
                // Each issue is tagged with the invoice and line ids. GetAsync reads its sale
                // movements by those ids, and cancellation passes the invoice id to
                // ReturnUnwind.StockAsync.
                var issued = await _inventory.IssueLotsAsync(itemId, variantId, warehouseId, qtyBase, filter,
                    StockMovementType.Sale, AllocationTargetType.SalesInvoice, invoice.Id, line.Id, input.Date, ct,
                    allowShort: allowShort);
                if (issued.IsFailure) return issued.Error;
                // The cost is added as a positive figure over all of a line's issues, so a combo's
                // cost is the sum of its components.
                line.CogsAmount += Math.Abs(issued.Value.CostAmount);
                if (issued.Value.ShortQtyBase > 0)
                    shortfalls.Add((line.Id, itemId, variantId, issued.Value.ShortQtyBase,
                        issued.Value.Takes.LastOrDefault().UnitCost));
                // Only a plain stocked line takes the batch number, and only when the issue drew
                // from a single batch. It never overwrites a batch entered on the line.
                if (!product.IsService && product.Kind != ProductKind.Combo && issued.Value.SingleBatchNo is { } batchNo) line.BatchNo ??= batchNo;
            }
            // Services skip serials and warranties.
            if (product.IsService) continue;

            // Serial-tracked units are sold by their numbers.
            var serials = (l.Serials ?? []).Concat(string.IsNullOrWhiteSpace(l.Serial) ? [] : [l.Serial])
                .Select(s => s.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Serials from the list and from the single field are merged, trimmed, emptied of
            // blanks and de-duplicated ignoring case before they are sold.
            if (serials.Count > 0)
            {
                var sold = await SerialLedger.SellAsync(_db, product.Id, line.VariantId, serials, invoice.Id, line.Id,
                    input.Date, replay, ct, warehouseId);
                if (sold.IsFailure) return sold.Error;
            }

            // The product's warranty starts with the sale, unless the counter switched it off.
            if (!l.WarrantyOff && (product.WarrantyUnit == WarrantyUnit.Lifetime || product.WarrantyDuration > 0))
            {
                // Lifetime and any other unit give no end date. Example: 12 months from 15 January
                // ends on 15 January a year later.
                DateOnly? end = product.WarrantyUnit switch
                {
                    WarrantyUnit.Days => input.Date.AddDays(product.WarrantyDuration),
                    WarrantyUnit.Months => input.Date.AddMonths(product.WarrantyDuration),
                    WarrantyUnit.Years => input.Date.AddYears(product.WarrantyDuration),
                    _ => null,
                };
                // A serial-tracked line gets one record per serial with qty 1. Otherwise a single
                // record covers the whole line quantity.
                foreach (var serial in serials.Count > 0 ? serials.Select(s => (string?)s) : [null])
                    _db.WarrantyRecords.Add(new WarrantyRecord
                    {
                        SalesInvoiceId = invoice.Id, SalesInvoiceLineId = line.Id, ProductId = product.Id,
                        VariantId = line.VariantId, Serial = serial, Qty = serials.Count > 0 ? 1m : line.Qty,
                        Unit = product.WarrantyUnit, Duration = product.WarrantyDuration,
                        StartAtUtc = DateTimeOffset.UtcNow, StartDate = input.Date, EndDate = end,
                    });
            }
        }
        // Set only after the stock loop, because each line's cost is known once its lots are
        // issued.
        invoice.CogsTotal = ordered.Sum(l => l.CogsAmount);

        // ---- money: what was paid now, the change handed back and older dues collected with the bill.
        if (input.Payments?.Any(p => p.Amount < 0) == true) return Error.Validation("A payment amount cannot be negative.");
        // Zero-amount legs are dropped; negative ones were rejected just above.
        var legs = (input.Payments ?? []).Where(p => p.Amount > 0).ToList();
        var change = Money.ToPoisha(Math.Max(0m, input.ChangeAmount));
        var settle = Money.ToPoisha(Math.Max(0m, input.SettleOutstanding));
        var redeemed = Money.ToPoisha(Math.Max(0m, input.RewardRedeemed));
        // Pay-in-full adds one leg for whatever the entered legs leave. Example: total 1000,
        // redeemed 100, settle 200, legs 500 and change 50 give a rest of 650.
        if (input.PayInFull)
        {
            if (input.PayInFullAccountId is not { } fullAccount)
                return Error.Validation("Select the account the payment went into.");
            var rest = grandTotal - redeemed + settle - legs.Sum(p => p.Amount) + change;
            if (rest > 0.005m) legs.Add(new SalesPaymentInput(fullAccount, input.PayInFullMethod, Money.ToPoisha(rest)));
        }
        // Change may not exceed the money received.
        var received = legs.Sum(p => p.Amount);
        if (change > received + 0.005m) return Error.Validation("The change can't be more than what was paid.");
        // What this bill keeps: received, less change, less older dues collected.
        var paid = received - change - settle;
        // Collecting older dues needs a named customer and no more than the balance owed. This
        // bill must be fully paid first.
        if (settle > 0.005m)
        {
            if (party.IsSystemWalkIn) return Error.Validation("A walk-in customer has no older dues to settle.");
            if (settle > party.Balance + 0.005m) return Error.Validation("More older dues were collected than this customer owes.");
            if (paid < grandTotal - redeemed - 0.005m)
                return Error.Validation("Older dues can be collected only once this bill is paid in full.");
        }
        if (paid < -0.005m) return Error.Validation("The payments don't cover the older dues collected with this bill.");
        // An overpayment must be entered as change; 0.005 absorbs rounding.
        if (paid > grandTotal - redeemed + 0.005m)
            return Error.Validation("Paid amount exceeds the bill total. Enter the change handed back.");
        paid = Math.Max(0m, paid);

        // Reward points spent on the bill, valued at the business's rate per point.
        int pointsSpent = 0;
        if (redeemed > 0.005m)
        {
            if (!settings.EnableMembership || settings.RewardRedeemValue <= 0 || party.IsSystemWalkIn)
                return Error.Validation("Reward points can't be used on this bill.");
            // Points round up, with a tiny epsilon so an exact multiple does not gain one.
            // Example: 25 at 0.5 per point is 50 points; 25.2 needs 51.
            pointsSpent = (int)Math.Ceiling(redeemed / settings.RewardRedeemValue - 0.000001m);
            if (pointsSpent > party.RewardPoints) return Error.Validation($"{party.Name} has only {party.RewardPoints} points.");
            if (pointsSpent < settings.RewardMinRedeemPoints)
                return Error.Validation($"At least {settings.RewardMinRedeemPoints} points must be used at once.");
        }

        // Never negative. A walk-in customer may owe something only on an EMI plan.
        var receivable = Math.Max(0m, grandTotal - paid - redeemed);
        if (party.IsSystemWalkIn && receivable > 0.005m && input.EmiMonths is null)
            return Error.Validation("A sale to a walk-in customer must be paid in full. Select the customer to sell on credit.");

        // The customer's own advance settles what is left, when the business uses it. A booking or
        // appointment checkout brings the advance it holds, which may already sit against older dues;
        // an exchange or an old-gold bill brings its own credit, limited by the sale itself.
        var creditApplied = Money.ToPoisha(Math.Max(0m, input.CreditApplied));
        // The advance, held as a negative balance, covers up to what is still owed, rounded toward
        // zero to 2 places. Example: balance −300.456 and receivable 500 give 300.45.
        if (creditApplied == 0 && settings.AutoUseCustomerCredit == true && party.Balance < 0 && !party.IsSystemWalkIn)
            creditApplied = Math.Round(Math.Min(-party.Balance, receivable), 2, MidpointRounding.ToZero);
        if (creditApplied > 0)
        {
            // && binds tighter than ||. So a walk-in customer always fails, and the limit on the
            // advance is checked only when the bill is neither a checkout nor clamped.
            if (party.IsSystemWalkIn || !input.IsCheckout && !input.ClampCredit && creditApplied > Math.Max(0m, -party.Balance) + 0.005m)
                return Error.Validation("This customer has no such advance to use.");
            // Credit is then capped at the receivable in every case.
            creditApplied = Math.Min(creditApplied, receivable);
        }

        // balanceBeforeCancel carries the customer's balance from before a voided bill into the
        // credit-limit check.
        var creditError = await CheckCreditLimitAsync(input, settings, party, invoice, receivable, settle, balanceBeforeCancel, ct);
        if (creditError is { } over) return over;

        invoice.PaidAmount = paid;
        invoice.ChangeAmount = change;
        invoice.SettledOutstanding = settle;
        invoice.RewardRedeemed = redeemed;
        invoice.CreditApplied = creditApplied;
        // ReturnSettled holds the same credit, and the list's due filter subtracts it from what is
        // still owed.
        invoice.ReturnSettled = creditApplied;
        // Anything still owed makes the sale credit. The due date comes from the input or the
        // customer's payment terms, with 0 days when unset.
        invoice.SaleType = receivable > 0.005m ? SaleType.Credit : input.SaleType;
        invoice.DueDate = receivable > 0.005m
            ? input.DueDate ?? input.Date.AddDays(party.PaymentTermDays ?? 0)
            : null;
        // The EMI down payment is what was paid now; with no first due date given, the first one
        // falls a month after the bill.
        if (input.EmiMonths is { } months)
        {
            if (months < 1) return Error.Validation("An EMI plan needs at least one month.");
            invoice.EmiMonths = months;
            invoice.EmiFirstDueDate = input.EmiFirstDueDate ?? input.Date.AddMonths(1);
            invoice.EmiDownPayment = paid;
        }
        if (input.ForDelivery)
        {
            invoice.DeliveryStage = DeliveryStage.Pending;
            invoice.AwaitingDelivery = true;
        }
        // Status is computed from the amounts just set, before the invoice is added to the
        // context.
        invoice.RecomputeStatus();
        _db.SalesInvoices.Add(invoice);

        // ---- the voucher.
        var journalLines = new List<JournalLineInput>();
        var payResults = new List<SalesPaymentDto>();
        var accountIds = legs.Select(p => p.FinancialAccountId).Distinct().ToList();
        var accounts = accountIds.Count == 0 ? new Dictionary<Guid, FinancialAccount>()
            : await _db.FinancialAccounts.Where(a => accountIds.Contains(a.Id)).ToDictionaryAsync(a => a.Id, ct);
        // Every distinct account must exist; one missing account fails the whole sale.
        if (accounts.Count != accountIds.Count) return Error.Validation("One or more financial accounts not found.");
        // Each account must be active and must pass the branch check in ForAccountAsync before it
        // takes money.
        foreach (var acc in accounts.Values)
        {
            if (!acc.IsActive) return Error.Validation($"{acc.Name} is switched off, so it can't take money.");
            var gate = await _branch.ForAccountAsync(acc.Id, ct);
            if (gate.IsFailure) return gate.Error;
        }
        // The change goes back out of the legs last paid into, so each leg keeps what it really holds.
        var keep = legs.Select(p => p.Amount).ToArray();
        var giveBack = change;
        // Change comes off the last legs first. Example: cash 500 then card 300 with change 350
        // leave card at 0 and cash at 450.
        for (var i = keep.Length - 1; i >= 0 && giveBack > 0; i--)
        {
            var back = Math.Min(keep[i], giveBack);
            keep[i] -= back;
            giveBack -= back;
        }
        var toInvoice = paid;
        // Kept amounts go to this bill in leg order until the paid total runs out. A leg with
        // nothing kept gets no Payment at all.
        for (var i = 0; i < legs.Count; i++)
        {
            if (keep[i] <= 0) continue;
            var acc = accounts[legs[i].FinancialAccountId];
            var allocated = Math.Min(keep[i], toInvoice);
            toInvoice -= allocated;
            // One Payment per leg with its own number. Amount is the kept amount, not what was
            // handed over.
            var pay = new Payment
            {
                Number = await _numbering.NextAsync("PAY", input.Date, ct),
                Direction = PaymentDirection.In,
                PartyId = party.Id,
                FinancialAccountId = acc.Id,
                Method = legs[i].Method,
                Date = input.Date,
                Amount = keep[i],
                AllocatedAmount = allocated,
                Status = DocumentStatus.Confirmed,
                OriginDocumentId = invoice.Id,
                BranchId = branchId,
                Note = allocated < keep[i] ? PayInNote : null,
            };
            if (allocated > 0)
                pay.Allocations.Add(new PaymentAllocation
                {
                    TargetType = AllocationTargetType.SalesInvoice, TargetDocumentId = invoice.Id, AllocatedAmount = allocated,
                });
            // What is left of the leg after this bill pays older dues, oldest first.
            if (keep[i] - allocated > 0.005m)
                pay.AllocatedAmount += await DueAllocator.AllocateFifoAsync(_db, pay, party.Id, keep[i] - allocated, true, ct);
            _db.Payments.Add(pay);
            // The account's running balance and the debit to its ledger account both use the kept
            // amount.
            acc.CurrentBalance += keep[i];
            journalLines.Add(new JournalLineInput(acc.LedgerAccountId, keep[i], 0, null, "Cash/Bank received"));
            payResults.Add(new SalesPaymentDto(acc.Name, legs[i].Method, keep[i], acc.Id));
        }

        var ar = await _journal.ResolveControlAccountAsync(ControlAccountType.AccountsReceivable, ct);
        // Receivable is debited for what is owed and credited for the older dues collected; both
        // lines carry the party.
        if (receivable > 0.005m) journalLines.Add(new JournalLineInput(ar, receivable, 0, party.Id, "Receivable"));
        if (settle > 0.005m) journalLines.Add(new JournalLineInput(ar, 0, settle, party.Id, PayInNote));
        // Redeemed points and the coupon are debited to their expense accounts. That is why
        // revenue below adds the coupon back.
        if (redeemed > 0.005m)
            journalLines.Add(new JournalLineInput(await HeldAccountAsync(ControlAccountType.LoyaltyExpense, ct), redeemed, 0, null, "Reward points redeemed"));
        if (couponDiscount > 0.005m)
            journalLines.Add(new JournalLineInput(await HeldAccountAsync(ControlAccountType.DiscountAllowed, ct), couponDiscount, 0, null, "Coupon " + invoice.CouponCode));

        // Revenue is what the lines earned net of VAT, less the consignors' and the packs' part.
        var revenue = taxableBase + couponDiscount - (inclusive ? taxTotal : 0m) - invoice.ConsignmentTotal - packTotal;
        var sales = await _journal.ResolveControlAccountAsync(ControlAccountType.Sales, ct);
        // A negative revenue posts as a debit to the sales account.
        if (revenue > 0) journalLines.Add(new JournalLineInput(sales, 0, revenue, null, "Sales"));
        else if (revenue < 0) journalLines.Add(new JournalLineInput(sales, -revenue, 0, null, "Sales"));
        // Tax of 0.00005 or less posts no VAT line.
        if (taxTotal > 0.00005m)
            journalLines.Add(new JournalLineInput(await _journal.ResolveControlAccountAsync(ControlAccountType.OutputTax, ct), 0, taxTotal, null, "Output VAT"));
        if (charges > 0)
            journalLines.Add(new JournalLineInput(await HeldAccountAsync(ControlAccountType.ChargesIncome, ct), 0, charges, null, invoice.ChargesLabel ?? "Charges"));
        if (invoice.RoundOff != 0)
        {
            var roundAccount = await HeldAccountAsync(ControlAccountType.RoundOff, ct);
            journalLines.Add(invoice.RoundOff > 0
                ? new JournalLineInput(roundAccount, 0, invoice.RoundOff, null, "Round off")
                : new JournalLineInput(roundAccount, -invoice.RoundOff, 0, null, "Round off"));
        }
        // Cost of goods posts as a paired debit and credit of equal size, so it leaves the voucher
        // balanced on its own.
        if (invoice.CogsTotal > 0)
        {
            journalLines.Add(new JournalLineInput(await _journal.ResolveControlAccountAsync(ControlAccountType.Cogs, ct), invoice.CogsTotal, 0, null, "Cost of goods sold"));
            journalLines.Add(new JournalLineInput(await _journal.ResolveControlAccountAsync(ControlAccountType.Inventory, ct), 0, invoice.CogsTotal, null, "Inventory out"));
        }
        var commission = ordered.Sum(l => l.CommissionAmount);
        if (commission > 0)
        {
            journalLines.Add(new JournalLineInput(await HeldAccountAsync(ControlAccountType.CommissionExpense, ct), commission, 0, null, "Service commission"));
            journalLines.Add(new JournalLineInput(await HeldAccountAsync(ControlAccountType.CommissionPayable, ct), 0, commission, null, "Service commission"));
        }
        // A job's reimbursable line is added only for a positive total, but the job is always
        // attached to the invoice.
        if (job is not null)
        {
            if (job.Total > 0) journalLines.Add(await JobBillReimbursableLineAsync(job, party.Id, ct));
            await AttachJobBillAsync(invoice, job, ct);
        }
        // Consignment lines post their consignors' part, then a closing line absorbs rounding over
        // the consignment lines.
        if (consignment.Value.Any)
        {
            await AddConsignmentPostingAsync(journalLines, ordered, consignment.Value, ct);
            await CloseConsignmentRoundingAsync(journalLines, ordered.Count(l => l.ConsignmentLotId is not null), ct);
        }
        // Called on every sale, including when packTotal is 0.
        await AddPackPostingAsync(journalLines, party.Id, packTotal, ct);

        // The sale's own costs are paid out of an account of the sale's reach.
        if (input.SaleCosts is { Count: > 0 })
        {
            // The call is refused only when all three hold: the flag was not carried, the user is
            // not the business owner, and the user lacks Expense.Create.
            if (!carried && _currentUser.UserId != await _db.Businesses.AsNoTracking()
                    .Where(b => b.Id == _db.CurrentBusinessId).Select(b => b.OwnerUserId).FirstOrDefaultAsync(ct)
                && !await _permissions.HasAsync("Expense.Create", ct))
                return Error.Forbidden("Only someone who may record expenses can add costs to a bill.");
            var costs = await ResolveSaleCostsAsync(input.SaleCosts, input.SaleCostAccountId, input.CounterId, branchId,
                (await _branch.GetAsync(ct)).PinnedBranchId, ct);
            if (costs.IsFailure) return costs.Error;
            var (rows, costTotal, costAccount) = costs.Value;
            if (costTotal > 0 && costAccount is not null)
            {
                invoice.SaleCostTotal = costTotal;
                invoice.SaleCostAccountId = costAccount.Id;
                invoice.SaleCostsJson = System.Text.Json.JsonSerializer.Serialize(rows, SaleCostJson);
                // The paying account's balance drops at once. The voucher debits selling costs and
                // credits that account's ledger.
                costAccount.CurrentBalance -= costTotal;
                var selling = await _journal.EnsureControlAccountAsync(ControlAccountType.SellingCosts, "6400", "Selling Costs",
                    AccountType.Expense, NormalBalance.Debit, ct);
                journalLines.Add(new JournalLineInput(selling, costTotal, 0, null, "Sale costs"));
                journalLines.Add(new JournalLineInput(costAccount.LedgerAccountId, 0, costTotal, null, "Sale costs paid"));
            }
        }

        // A parcel's revenue and cost wait in the delivery accounts until it is delivered.
        if (invoice.AwaitingDelivery)
            journalLines = await ApplyDeferredPostingAsync(invoice, journalLines, ct);
        // A bill wholly covered by a pack moves nothing of its own, so it posts no voucher; the pack's release posts below.
        var posted = journalLines.Count == 0 ? Result.Success() : await _journal.PostAsync(input.Date, JournalSource.Auto,
            AllocationTargetType.SalesInvoice, invoice.Id, "Sales invoice " + invoice.Number, journalLines, ct);
        if (posted.IsFailure) return posted.Error;

        // Pack usage is recorded after the voucher posts; a failure here still returns before
        // anything is saved.
        var recorded2 = await RecordPacksAsync(invoice, ordered, products, packs.Value, input.Date, ct);
        if (recorded2.IsFailure) return recorded2.Error;

        // ---- the customer: balance, points and the notices the owner gets.
        party.Balance += receivable - settle;
        // Points spent come off the customer and are logged with the new running total.
        if (pointsSpent > 0)
        {
            party.RewardPoints -= pointsSpent;
            _db.RewardPointsLedger.Add(new RewardPointsLedger
            {
                PartyId = party.Id, Date = input.Date, Type = RewardPointsEntryType.Redeem, Points = -pointsSpent,
                RunningBalance = party.RewardPoints, SalesInvoiceId = invoice.Id, Note = "Redeemed on " + invoice.Number,
            });
        }
        if (!invoice.AwaitingDelivery && settings.EnableMembership && settings.RewardEarnRate > 0 && !party.IsSystemWalkIn)
        {
            // Earned points use revenue net of VAT, minus redeemed value. Example: revenue 950,
            // redeemed 100 and rate 0.01 give floor(8.5) = 8. A parcel awaiting delivery earns
            // none here.
            var earn = (int)Math.Floor(Math.Max(0, revenue - redeemed) * settings.RewardEarnRate);
            if (earn > 0)
            {
                party.RewardPoints += earn;
                invoice.RewardPointsEarned = earn;
                _db.RewardPointsLedger.Add(new RewardPointsLedger
                {
                    PartyId = party.Id, Date = input.Date, Type = RewardPointsEntryType.Earn, Points = earn,
                    RunningBalance = party.RewardPoints, SalesInvoiceId = invoice.Id, Note = "Earned on " + invoice.Number,
                });
            }
        }
        // Shortfalls and offline below-cost notices are queued before the single guarded save.
        await RecordShortfallsAsync(invoice, shortfalls, input, products, ct);
        await NotifyOfflineBelowCostAsync(invoice, offlineBelow, ct);

        // On a conflict the message below is returned as the error.
        var saved = await ConcurrencySafeSave.SaveGuardedAsync(_db,
            "Another sale changed this stock or customer a moment ago. Please save the bill again.", ct);
        if (saved.IsFailure) return saved.Error;
        // Returns the bill through GetAsync, the same view the retry path returns.
        return await GetAsync(invoice.Id, ct);
    }

    /// <summary>
    /// Takes a bill back: its goods return to stock (or to the consignor's lot), its money goes back
    /// out of the accounts it came into, the customer's balance and points are unwound and the voucher is
    /// reversed. <paramref name="parcel"/> is set when a delivery came back undelivered; a correction
    /// passes <paramref name="standalone"/> false, as it re-links the bill's bookings and checks the
    /// change window itself.
    /// </summary>
    private async Task<Result> CancelCoreAsync(Guid id, CancelDocument input, CancellationToken ct,
        ReturnedParcel? parcel, bool standalone)
    {
        // The reason length is checked before any lock is taken.
        if (input.Reason is { Length: > ReturnUnwind.ReasonMax })
            return Result.Failure(Error.Validation($"Keep the reason under {ReturnUnwind.ReasonMax} characters."));
        // The invoice is locked first. Its party id is then read untracked and the customer
        // locked, all before the tracked load.
        await UnitOfWork.LockDocumentAsync(_db, "sales-invoice", id, ct);
        var partyId = await _db.SalesInvoices.AsNoTracking().Where(i => i.Id == id).Select(i => (Guid?)i.PartyId).FirstOrDefaultAsync(ct);
        if (partyId is { } lockParty) await UnitOfWork.LockDocumentAsync(_db, "party", lockParty, ct);
        var inv = await _db.SalesInvoices.Include(i => i.Lines).FirstOrDefaultAsync(i => i.Id == id, ct);
        if (inv is null) return Result.Failure(Error.NotFound("Invoice not found."));
        if (await _branch.GuardDocumentAsync(inv.BranchId, ct) is { } denied) return Result.Failure(denied);
        // Cancelled, draft, returned-against and dues-collecting bills are all refused below.
        if (inv.Status == DocumentStatus.Cancelled) return Result.Failure(Error.Conflict("This invoice is already cancelled."));
        if (inv.Status == DocumentStatus.Draft) return Result.Failure(Error.Validation("A draft has nothing to cancel."));
        // The change window applies only to a standalone cancel that is not a returned parcel.
        if (standalone && parcel is null && await ChangeWindow.CheckAsync(_db, inv.Date, inv.CreatedAtUtc,
                "invoice " + inv.Number, "cancelled", ct) is { } window)
            return Result.Failure(window);
        // A parcel return needs a bill that has a delivery stage and is still awaiting delivery.
        if (parcel is not null && (inv.DeliveryStage is null || !inv.AwaitingDelivery))
            return Result.Failure(Error.Conflict("This sale isn't waiting for delivery, so it can't come back as a parcel."));
        if (await _db.SalesReturns.AnyAsync(r => r.SalesInvoiceId == id && r.Status != DocumentStatus.Cancelled, ct))
            return Result.Failure(Error.Conflict("Goods have already come back against this invoice. Cancel those returns first, or return the rest instead."));
        if (inv.SettledOutstanding > 0.005m)
            return Result.Failure(Error.Conflict("This bill also collected older dues, which can't be unwound with it. Return the goods instead."));

        _branch.PostingBranchId = inv.BranchId;
        // The unwind date is the parcel's own date, or one that ReturnUnwind chooses from the bill
        // date.
        var on = parcel?.Date ?? await ReturnUnwind.DateAsync(_db, inv.BusinessId, inv.Date, ct);
        var party = await _db.Parties.FirstAsync(p => p.Id == inv.PartyId, ct);

        // The money taken with the bill goes back out, or stays with the customer as an advance.
        var own = await OwnPayments.ForDocumentAsync(_db, AllocationTargetType.SalesInvoice, id, "invoice", ct);
        if (own.IsFailure) return Result.Failure(own.Error);
        // With KeepAdvanceAsCredit each payment stays confirmed and only releases its allocation
        // to this bill. Otherwise it is cancelled and its amount leaves the account balance.
        var keepAsCredit = parcel?.KeepAdvanceAsCredit == true;
        var extra = new List<JournalLineInput>();
        var paidIn = 0m;
        foreach (var pay in own.Value.Payments)
        {
            var acc = await _db.FinancialAccounts.FirstAsync(a => a.Id == pay.FinancialAccountId, ct);
            var alloc = own.Value.Allocations.Where(a => a.PaymentId == pay.Id).Sum(a => a.AllocatedAmount);
            paidIn += pay.Amount;
            if (keepAsCredit)
            {
                // The payment stays; only its hold on this bill goes.
                pay.AllocatedAmount -= alloc;
                // These extra lines go into the reversal. They debit the account's ledger again
                // and credit receivable, so the money stays and becomes the customer's advance.
                extra.Add(new JournalLineInput(acc.LedgerAccountId, pay.Amount, 0, null, "Advance kept"));
                continue;
            }
            acc.CurrentBalance -= pay.Amount;
            pay.Status = DocumentStatus.Cancelled;
            pay.CancelledAtUtc = DateTimeOffset.UtcNow;
            pay.CancelledByUserId = _currentUser.UserId;
        }
        // The allocations to this bill are removed in both cases.
        _db.PaymentAllocations.RemoveRange(own.Value.Allocations);
        if (keepAsCredit && paidIn > 0)
        {
            var ar = await _journal.ResolveControlAccountAsync(ControlAccountType.AccountsReceivable, ct);
            extra.Add(new JournalLineInput(ar, 0, paidIn, party.Id, "Advance kept"));
            // Together with removing the receivable below, a 1000 bill paid 400 leaves the
            // customer 400 in advance.
            party.Balance -= paidIn;
        }

        // Goods back into the lots they left (a consignor's goods back onto the lot).
        var stock = await ReturnUnwind.StockAsync(_db, _inventory, AllocationTargetType.SalesInvoice, inv.Id, on,
            StockMovementType.Sale, StockMovementType.SaleReturn, ct);
        // Stock returns through the movements recorded under the invoice. Any cost difference
        // becomes extra lines in the reversal.
        if (stock.IsFailure) return Result.Failure(stock.Error);
        extra.AddRange(await ReturnUnwind.VarianceLinesAsync(_journal, stock.Value, ct));
        if (parcel is not null)
        {
            // Damaged quantities are written off only after the goods are back in stock.
            var damaged = await WriteOffDamagedAsync(inv, parcel, on, ct);
            if (damaged.IsFailure) return Result.Failure(damaged.Error);
        }
        // Consignment lots, packs, the job, storage, serials and warranties are undone in turn.
        // The first failure stops the cancel before anything is saved.
        var lots = await ReleaseConsignmentLotsAsync(inv, ct);
        if (lots.IsFailure) return lots;
        var packs = await ReleasePacksOnVoidAsync(inv, on, ct);
        if (packs.IsFailure) return packs;
        if (inv.JobId is not null)
        {
            var unbilled = await UnbillJobAsync(inv, ct);
            if (unbilled.IsFailure) return unbilled;
        }
        var storage = await UnreleaseStorageAsync(inv, ct);
        if (storage.IsFailure) return storage;
        await SerialLedger.UnsellAsync(_db, inv.Id, null, ct);
        _db.WarrantyRecords.RemoveRange(await _db.WarrantyRecords.Where(w => w.SalesInvoiceId == inv.Id).ToListAsync(ct));
        // Checked-out documents are reopened only on a standalone cancel.
        if (standalone) await ReopenCheckedOutDocumentsAsync(inv.Id, ct);
        // Sale costs paid out go back into the paying account, if it still exists; the voucher
        // reversal handles the ledger side.
        if (inv.SaleCostAccountId is { } costAccountId && inv.SaleCostTotal > 0)
        {
            var costAccount = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == costAccountId, ct);
            if (costAccount is not null) costAccount.CurrentBalance += inv.SaleCostTotal;
        }

        // The customer owes what the bill added no more; points earned come back off, points spent go back on.
        party.Balance -= Math.Max(0m, inv.GrandTotal - inv.PaidAmount - inv.RewardRedeemed);
        // The bill's earn and redeem entries are summed. Example: earned 8 and redeemed −51 give
        // −43, which adds 43 back. A positive sum is capped at the points the customer still
        // holds.
        var points = await _db.RewardPointsLedger.Where(l => l.SalesInvoiceId == inv.Id
            && (l.Type == RewardPointsEntryType.Earn || l.Type == RewardPointsEntryType.Redeem)).SumAsync(l => (int?)l.Points, ct) ?? 0;
        if (points != 0)
        {
            var back = points > 0 ? Math.Min(points, party.RewardPoints) : points;
            party.RewardPoints -= back;
            _db.RewardPointsLedger.Add(new RewardPointsLedger
            {
                PartyId = party.Id, Date = on, Type = RewardPointsEntryType.Adjust, Points = -back,
                RunningBalance = party.RewardPoints, SalesInvoiceId = inv.Id, Note = "Cancelled " + inv.Number,
            });
        }

        var reason = string.IsNullOrWhiteSpace(input.Reason) ? null : input.Reason.Trim();
        // A delivered bill that has a non-reversal delivery voucher, and whose posting is not
        // deferred, has that voucher reversed first.
        if (inv.DeliveryStage == DeliveryStage.Delivered && string.IsNullOrEmpty(inv.DeferredPosting)
            && await _db.JournalEntries.AnyAsync(j => j.SourceDocumentType == AllocationTargetType.SalesDelivery && j.SourceDocumentId == inv.Id && !j.IsReversal, ct))
        {
            var delivery = await _journal.ReverseAsync(AllocationTargetType.SalesDelivery, inv.Id, on, "Cancelled delivery " + inv.Number, null, ct);
            if (delivery.IsFailure) return delivery;
        }
        // A bill wholly covered by a pack posted no voucher of its own, so there is none to reverse.
        var reversed = !await _db.JournalEntries.AnyAsync(j => j.SourceDocumentType == AllocationTargetType.SalesInvoice && j.SourceDocumentId == inv.Id && !j.IsReversal, ct)
            ? Result.Success()
            : await _journal.ReverseAsync(AllocationTargetType.SalesInvoice, inv.Id, on,
                "Cancelled invoice " + inv.Number + (reason is null ? "" : " — " + reason), extra, ct);
        if (reversed.IsFailure) return reversed;

        // The bill is marked cancelled only after every unwind above has succeeded.
        inv.Status = DocumentStatus.Cancelled;
        inv.CancelledAtUtc = DateTimeOffset.UtcNow;
        inv.CancelledByUserId = _currentUser.UserId;
        inv.Notes = ReturnUnwind.Note(inv.Notes ?? "", reason ?? "");
        if (parcel is not null) inv.DeliveryStage = DeliveryStage.Returned;
        // The awaiting flag and deferred posting are cleared for every cancel, not only for
        // parcels.
        inv.AwaitingDelivery = false;
        inv.DeferredPosting = null;
        return await ConcurrencySafeSave.SaveGuardedAsync(_db,
            "This invoice or its customer was changed by someone else while it was being cancelled, so nothing was recorded. Reload it and try again.", ct);
    }

    /// <summary>What came back damaged from a returned parcel is written off after it is back on the shelf.</summary>
    private async Task<Result> WriteOffDamagedAsync(SalesInvoice inv, ReturnedParcel parcel, DateOnly on, CancellationToken ct)
    {
        var loss = 0m;
        // Unknown line numbers and quantities of zero or less are skipped; a quantity over what
        // was sold fails.
        foreach (var (lineNo, qty) in parcel.DamagedQtyByLine)
        {
            var line = inv.Lines.FirstOrDefault(l => l.LineNo == lineNo);
            if (line is null || qty <= 0) continue;
            if (qty > line.Qty + 0.000001m) return Result.Failure(Error.Validation($"Line {lineNo} sold only {line.Qty:0.##}."));
            // Base quantity is scaled by the line's own ratio: 2 of 4 sold at 48 base units writes
            // off 24.
            var qtyBase = line.Qty > 0 ? line.QtyBase * qty / line.Qty : 0m;
            // Issued as an adjustment out under the invoice and line, limited to the line's batch.
            var written = await _inventory.IssueLotsAsync(line.ProductId, line.VariantId, inv.WarehouseId, qtyBase,
                LotFilter.For(null, line.BatchNo), StockMovementType.AdjustmentOut, AllocationTargetType.SalesInvoice, inv.Id, line.Id, on, ct);
            if (written.IsFailure) return Result.Failure(written.Error);
            loss += Math.Abs(written.Value.CostAmount);
        }
        // A loss of 0.005 or less posts nothing.
        if (loss <= 0.005m) return Result.Success();
        var damage = await _journal.ResolveControlAccountAsync(ControlAccountType.InventoryDamage, ct);
        var inventory = await _journal.ResolveControlAccountAsync(ControlAccountType.Inventory, ct);
        return await _journal.PostAsync(on, JournalSource.Auto, null, null, "Damaged in delivery — " + inv.Number,
        [
            new JournalLineInput(damage, loss, 0, null, "Damaged in delivery"),
            new JournalLineInput(inventory, 0, loss, null, "Damaged in delivery"),
        ], ct);
    }

    public async Task<Result<SalesInvoiceDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var inv = await _db.SalesInvoices.AsNoTracking().Include(i => i.Lines).FirstOrDefaultAsync(i => i.Id == id, ct);
        if (inv is null) return Error.NotFound("Invoice not found.");
        var access = await _branch.GetAsync(ct);
        // A bill outside the caller's branch, or outside a van seller's warehouse, reports not
        // found.
        if (await _branch.GuardDocumentAsync(inv.BranchId, ct) is not null
            || (access.Van is { } van && inv.WarehouseId != van.WarehouseId))
            return Error.NotFound("Invoice not found.");

        var party = await _db.PartiesForDocuments.AsNoTracking().Where(p => p.Id == inv.PartyId)
            .Select(p => new { p.Name, p.Phone, p.AddressLine, p.City, p.IsSystemWalkIn }).FirstOrDefaultAsync(ct);
        var productIds = inv.Lines.Select(l => l.ProductId).Distinct().ToList();
        // Query filters are bypassed with the business checked by hand, so lines still name
        // products the filters would hide.
        var products = await _db.Products.AsNoTracking().IgnoreQueryFilters()
            .Where(p => p.BusinessId == _db.CurrentBusinessId && productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.WarrantyUnit, p.WarrantyDuration, p.ContainerProductId }).ToListAsync(ct);
        var containerIds = products.Where(p => p.ContainerProductId != null).Select(p => p.ContainerProductId!.Value).ToList();
        var containerNames = containerIds.Count == 0 ? EmptyNames
            : await _db.Products.AsNoTracking().IgnoreQueryFilters().Where(p => containerIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var users = new[] { inv.CreatedByUserId }.Concat(inv.CancelledByUserId is { } c ? [c] : []).ToList();
        var names = await _users.GetDisplayNamesAsync(users, ct);
        var payments = await _db.PaymentAllocations.AsNoTracking()
            .Where(a => a.TargetType == AllocationTargetType.SalesInvoice && a.TargetDocumentId == id)
            .Join(_db.Payments.AsNoTracking(), a => a.PaymentId, p => p.Id, (a, p) => new { a.AllocatedAmount, p.Method, p.FinancialAccountId })
            .Join(_db.FinancialAccounts.AsNoTracking().IgnoreQueryFilters(), x => x.FinancialAccountId, f => f.Id,
                (x, f) => new SalesPaymentDto(f.Name, x.Method, x.AllocatedAmount, f.Id))
            .ToListAsync(ct);
        var channel = inv.SalesChannelId is { } chId
            ? await _db.SalesChannels.AsNoTracking().Where(s => s.Id == chId).Select(s => new { s.Name, s.IsOnline, s.PlatformUrl }).FirstOrDefaultAsync(ct)
            : null;
        var salesPerson = inv.SalesPersonId is { } spId
            ? await _db.Employees.AsNoTracking().IgnoreQueryFilters().Where(e => e.Id == spId).Select(e => e.FullName).FirstOrDefaultAsync(ct)
            : null;
        // Returned quantities from live returns are grouped by product and variant. Each total is
        // attached to the lowest-numbered line with that pair.
        var returnedPerLine = await _db.SalesReturns.AsNoTracking()
            .Where(r => r.SalesInvoiceId == id && r.Status != DocumentStatus.Cancelled)
            .SelectMany(r => r.Lines).GroupBy(l => new { l.ProductId, l.VariantId })
            .Select(g => new { g.Key.ProductId, g.Key.VariantId, Qty = g.Sum(l => l.QtyBase) }).ToListAsync(ct);
        var returnedByLine = inv.Lines.Where(l => returnedPerLine.Any(r => r.ProductId == l.ProductId && r.VariantId == l.VariantId))
            .GroupBy(l => (l.ProductId, l.VariantId))
            .Select(g => (Line: g.OrderBy(l => l.LineNo).First(), Qty: returnedPerLine.First(r => r.ProductId == g.Key.ProductId && r.VariantId == g.Key.VariantId).Qty))
            .ToDictionary(x => x.Line.LineNo, x => x.Qty);
        var serials = await _db.ProductSerials.AsNoTracking().Where(s => s.SalesInvoiceId == id)
            .GroupBy(s => s.ProductId).ToDictionaryAsync(g => g.Key, g => g.Select(s => s.Serial).ToList(), ct);
        var returns = await GetInvoiceReturnsAsync(id, ct);

        var dto = ToDto(inv, party?.Name ?? "", products.ToDictionary(p => p.Id, p => p.Name),
            names.GetValueOrDefault(inv.CreatedByUserId) ?? "", payments,
            products.ToDictionary(p => p.Id, p => (p.WarrantyUnit, p.WarrantyDuration)),
            channel?.Name, channel?.IsOnline ?? false, channel?.PlatformUrl,
            await UnitSymbolLookup.LoadAsync(_db, inv.Lines.Select(l => l.UnitId), ct), salesPerson,
            party?.Phone, party?.AddressLine, party?.City,
            products.Where(p => p.ContainerProductId is { } cid && containerNames.ContainsKey(cid))
                .ToDictionary(p => p.Id, p => containerNames[p.ContainerProductId!.Value]),
            returnedByLine, returns, party?.IsSystemWalkIn ?? false,
            await VariantLineNames.LoadAsync(_db, inv.Lines.Select(l => l.VariantId), ct), serials);

        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        dto = dto with
        {
            Emi = EmiLedger.Of(inv, today),
            DeliveryStage = inv.DeliveryStage,
            DeliveredOn = inv.DeliveredOn,
        };
        dto = dto with
        {
            CancelledAtUtc = inv.CancelledAtUtc,
            CancelledByName = inv.CancelledByUserId is { } by ? names.GetValueOrDefault(by) : null,
            CorrectedAtUtc = inv.CorrectedAtUtc,
            Replaces = await GetDocumentLinkAsync(inv.ReplacesInvoiceId, ct),
            ReplacedBy = await GetDocumentLinkAsync(inv.ReplacedByInvoiceId, ct),
            ExchangeOf = await GetDocumentLinkAsync(inv.ExchangeOfInvoiceId, ct),
            Window = await ChangeWindow.StateAsync(_db, inv.Date, inv.CreatedAtUtc, ct, null, inv.ReturnDaysPromised),
            SaleCostAccountName = inv.SaleCostAccountId is { } sca
                ? await _db.FinancialAccounts.AsNoTracking().IgnoreQueryFilters().Where(a => a.Id == sca).Select(a => a.Name).FirstOrDefaultAsync(ct)
                : null,
            ReferrerName = inv.ReferrerId is { } rid
                ? await _db.ServiceProviders.AsNoTracking().IgnoreQueryFilters().Where(s => s.Id == rid).Select(s => s.Name).FirstOrDefaultAsync(ct)
                : null,
            ExchangedTo = [],
        };

        // What each line drew: combos by component, lots, the consignor's lot and the pack it used.
        var ordered = inv.Lines.OrderBy(l => l.LineNo).ToList();
        // Lot numbers and pack names are loaded for the lines that reference them, to label each
        // line.
        var lotNumbers = await _db.ConsignmentLots.AsNoTracking()
            .Where(l => ordered.Select(x => x.ConsignmentLotId).Contains(l.Id)).ToDictionaryAsync(l => l.Id, l => l.Number, ct);
        var packNames = await _db.CustomerPacks.AsNoTracking()
            .Where(p => ordered.Select(x => x.RedeemedPackId).Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        // Only outgoing sale movements that carry a line id are read, with the quantity flipped to
        // positive.
        var moved = await _db.StockMovements.AsNoTracking()
            .Where(m => m.SourceDocumentType == AllocationTargetType.SalesInvoice && m.SourceDocumentId == id
                        && m.MovementType == StockMovementType.Sale && m.QtyBaseDelta < 0 && m.SourceLineId != null)
            .Select(m => new { LineId = m.SourceLineId!.Value, m.ProductId, m.BatchNo, m.ReceivedOn, m.ExpiryDate, Qty = -m.QtyBaseDelta })
            .ToListAsync(ct);
        var taken = moved.Select(m => (m.LineId, m.ProductId, m.BatchNo, m.ReceivedOn, m.ExpiryDate, m.Qty)).ToList();
        var lineIds = ordered.Select(l => l.Id).ToList();
        // Each dto line is enriched in turn with lots, consignment lot and pack, using its index
        // into the lines ordered by LineNo.
        dto = dto with
        {
            Lines = dto.Lines.Select((l, i) => RevealPack(RevealConsignmentLot(RevealLots(l, i, ordered, lineIds, taken), i, ordered, lotNumbers), i, ordered, packNames)).ToList(),
            ConsignmentTotal = inv.ConsignmentTotal,
        };
        dto = await StampBranchAsync(inv.BranchId, inv.CounterId, inv.ShiftId, dto, ct);
        if (inv.JobId is not null) dto = await EnrichJobAsync(inv, dto, ct);
        return Result.Success(dto);
    }

    public async Task<PagedResult<SalesInvoiceListItem>> ListAsync(PageRequest page, CancellationToken ct)
    {
        var access = await _branch.GetAsync(ct);
        var branch = access.FilterBranchId;
        var van = access.IsVanSeller;
        var vanWh = access.Van?.WarehouseId ?? Guid.Empty;
        // The branch filter applies only when access names a branch. A van seller sees only its
        // own warehouse.
        var query = _db.SalesInvoices.AsNoTracking()
            .Where(i => branch == null || i.BranchId == branch)
            .Where(i => !van || i.WarehouseId == vanWh)
            .Join(_db.PartiesForDocuments.AsNoTracking(), i => i.PartyId, p => p.Id, (i, p) => new { inv = i, p.Name, p.Phone });
        // Each search pattern narrows the results further. It matches the number, name or phone
        // case-insensitively, with backslash as the escape.
        if (!string.IsNullOrWhiteSpace(page.Search))
            foreach (var pat in SearchTerms.Patterns(page.Search))
                query = query.Where(x => EF.Functions.ILike(x.inv.Number, pat, "\\") || EF.Functions.ILike(x.Name, pat, "\\")
                                         || (x.Phone != null && EF.Functions.ILike(x.Phone, pat, "\\")));
        if (page.From is { } from) query = query.Where(x => x.inv.Date >= from);
        if (page.To is { } to) query = query.Where(x => x.inv.Date <= to);
        if (page.PartyId is { } partyId) query = query.Where(x => x.inv.PartyId == partyId);
        if (page.ProductId is { } productId) query = query.Where(x => x.inv.Lines.Any(l => l.ProductId == productId));
        // Due means not cancelled, with more than 0.005 owed after payments, points and return
        // settlements. Only one filter applies.
        if (page.IsFilter("due"))
            query = query.Where(x => x.inv.Status != DocumentStatus.Cancelled
                && x.inv.GrandTotal - x.inv.PaidAmount - x.inv.RewardRedeemed - x.inv.ReturnSettled > 0.005m);
        else if (page.IsFilter("cancelled")) query = query.Where(x => x.inv.Status == DocumentStatus.Cancelled);
        else if (page.IsFilter("emi")) query = query.Where(x => x.inv.EmiMonths != null);
        else if (page.IsFilter("delivery")) query = query.Where(x => x.inv.DeliveryStage != null);

        var total = await query.CountAsync(ct);
        // A known sort key orders first with creation time as a tie-break. Without one, the newest
        // date comes first.
        var ordered = SortMap.For(query)
                .Add("date", x => x.inv.Date)
                .Add("number", x => x.inv.Number)
                .Add("party", x => x.Name)
                .Add("total", x => x.inv.GrandTotal)
                .Apply(query, page.Sort)
                ?.ThenByDescending(x => x.inv.CreatedAtUtc)
            ?? query.OrderByDescending(x => x.inv.Date).ThenByDescending(x => x.inv.CreatedAtUtc);
        // Number as the last tie-break keeps page boundaries stable.
        var rows = await ordered.ThenByDescending(x => x.inv.Number).Skip(page.Skip).Take(page.NormalizedSize).ToListAsync(ct);

        var ids = rows.Select(r => r.inv.Id).ToList();
        // Distinct account names per invoice feed the payment label.
        var paidInto = (await _db.PaymentAllocations.AsNoTracking()
                .Where(a => a.TargetType == AllocationTargetType.SalesInvoice && ids.Contains(a.TargetDocumentId))
                .Join(_db.Payments.AsNoTracking(), a => a.PaymentId, p => p.Id, (a, p) => new { a.TargetDocumentId, p.FinancialAccountId })
                .Join(_db.FinancialAccounts.AsNoTracking().IgnoreQueryFilters(), x => x.FinancialAccountId, f => f.Id, (x, f) => new { x.TargetDocumentId, f.Name })
                .ToListAsync(ct))
            .GroupBy(x => x.TargetDocumentId).ToDictionary(g => g.Key, g => g.Select(x => x.Name).Distinct().ToList());
        var creators = await _users.GetDisplayNamesAsync(rows.Select(r => r.inv.CreatedByUserId).Distinct().ToList(), ct);
        var personIds = rows.Where(r => r.inv.SalesPersonId != null).Select(r => r.inv.SalesPersonId!.Value).Distinct().ToList();
        var persons = personIds.Count == 0 ? new Dictionary<Guid, string>()
            : await _db.Employees.AsNoTracking().IgnoreQueryFilters().Where(e => personIds.Contains(e.Id)).ToDictionaryAsync(e => e.Id, e => e.FullName, ct);
        var channelIds = rows.Where(r => r.inv.SalesChannelId != null).Select(r => r.inv.SalesChannelId!.Value).Distinct().ToList();
        var channels = channelIds.Count == 0 ? new Dictionary<Guid, string>()
            : await _db.SalesChannels.AsNoTracking().Where(c => channelIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        var branchIds = rows.Where(r => r.inv.BranchId != null).Select(r => r.inv.BranchId!.Value).Distinct().ToList();
        var branches = branchIds.Count == 0 ? new Dictionary<Guid, string>()
            : await _db.Branches.AsNoTracking().IgnoreQueryFilters().Where(b => branchIds.Contains(b.Id)).ToDictionaryAsync(b => b.Id, b => b.Name, ct);

        var items = rows.Select(r => new SalesInvoiceListItem(
            r.inv.Id, r.inv.Number, r.Name, r.inv.Date, r.inv.SaleType, r.inv.Status, r.inv.GrandTotal, r.inv.PaidAmount,
            r.inv.CreatedAtUtc, creators.GetValueOrDefault(r.inv.CreatedByUserId), PaymentLabel(paidInto.GetValueOrDefault(r.inv.Id)),
            r.inv.RewardRedeemed, r.inv.ReturnedTotal, r.inv.ReturnSettled,
            r.inv.SalesPersonId is { } sp ? persons.GetValueOrDefault(sp) : null,
            r.inv.SalesChannelId is { } ch ? channels.GetValueOrDefault(ch) : null,
            null,
            r.inv.BranchId is { } b ? branches.GetValueOrDefault(b) : null,
            r.inv.EmiMonths, r.inv.DeliveryStage, r.inv.IsWholesale)).ToList();
        return new PagedResult<SalesInvoiceListItem>(items, total, page.NormalizedPage, page.NormalizedSize);
    }
}
