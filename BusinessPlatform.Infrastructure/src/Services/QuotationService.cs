using System.Linq.Expressions;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Quotation / proposal — saves a priced line list without touching stock or books. Totals are
/// computed with the same rules as a sales invoice, but nothing else is written.
/// </summary>
public sealed class QuotationService : IQuotationService
{
    private readonly AppDbContext _db;
    private readonly INumberingService _numbering;
    private readonly ISalesService _sales;
    private readonly ISettingsService _settings;
    private readonly BusinessPlatform.Domain.Common.ICurrentUser _currentUser;
    private readonly BusinessPlatform.Application.Branches.IBranchAccess _branch;

    public QuotationService(AppDbContext db, INumberingService numbering, ISalesService sales,
        ISettingsService settings, BusinessPlatform.Domain.Common.ICurrentUser currentUser,
        BusinessPlatform.Application.Branches.IBranchAccess branch)
    {
        _branch = branch;
        _db = db; _numbering = numbering; _sales = sales;
        _settings = settings; _currentUser = currentUser;
    }

    public async Task<PagedResult<QuotationListItem>> ListAsync(PageRequest page, CancellationToken ct)
    {
        // A van seller sees no quotations.
        if ((await _branch.GetAsync(ct)).IsVanSeller)
            return new PagedResult<QuotationListItem>(Array.Empty<QuotationListItem>(), 0, page.NormalizedPage, page.NormalizedSize);

        var q = _db.Quotations.AsNoTracking();
        var parties = _db.PartiesForDocuments.AsNoTracking();
        var rows = q.Join(parties, quote => quote.PartyId, p => p.Id, (quote, p) => new { quote, party = p.Name });

        if (!string.IsNullOrWhiteSpace(page.Search))
            foreach (var pat in SearchTerms.Patterns(page.Search))
                rows = rows.Where(x => EF.Functions.ILike(x.quote.Number, pat!, "\\") || EF.Functions.ILike(x.party, pat!, "\\"));

        if (page.From is { } from) rows = rows.Where(x => x.quote.Date >= from);
        if (page.To is { } to) rows = rows.Where(x => x.quote.Date <= to);

        var total = await rows.CountAsync(ct);
        var items = await rows
            .OrderByDescending(x => x.quote.Date).ThenByDescending(x => x.quote.CreatedAtUtc).ThenByDescending(x => x.quote.Number)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .Select(x => new QuotationListItem(x.quote.Id, x.quote.Number, x.party, x.quote.Date,
                x.quote.Status, x.quote.GrandTotal, x.quote.CreatedAtUtc, x.quote.IsWholesale))
            .ToListAsync(ct);
        return new PagedResult<QuotationListItem>(items, total, page.NormalizedPage, page.NormalizedSize);
    }

    public async Task<Result<QuotationDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var quote = await _db.Quotations.AsNoTracking()
            .Include(q => q.Lines).Include(q => q.Charges)
            .FirstOrDefaultAsync(q => q.Id == id, ct);
        // A van seller sees no quote at all — and cannot open one by guessing its id.
        if (quote is null || (await _branch.GetAsync(ct)).IsVanSeller)
            return Error.NotFound("Quotation not found.");
        var party = await _db.PartiesForDocuments.AsNoTracking()
            .Where(p => p.Id == quote.PartyId)
            .Select(p => new { p.Name, p.Phone, p.AddressLine, p.City })
            .FirstOrDefaultAsync(ct);
        // Query filters are ignored so lines still show names for products that the filters would
        // now hide.
        var names = await _db.Products.AsNoTracking().IgnoreQueryFilters()
            .Where(p => quote.Lines.Select(l => l.ProductId).Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var unitSymbols = await UnitSymbolLookup.LoadAsync(_db, quote.Lines.Select(l => l.UnitId), ct);
        var variantNames = await VariantLineNames.LoadAsync(_db, quote.Lines.Select(l => l.VariantId), ct);

        return Result.Success(ToDto(quote, party?.Name ?? "", names, unitSymbols, variantNames) with
        {
            PartyPhone = party?.Phone,
            PartyAddress = BusinessPlatform.Application.Parties.PartyContact.Address(party?.AddressLine, party?.City),
        });
    }

    public Task<Result<QuotationDto>> CreateAsync(CreateQuotation input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, token => CreateCoreAsync(input, token), ct);

    private async Task<Result<QuotationDto>> CreateCoreAsync(CreateQuotation input, CancellationToken ct)
    {
        // An empty or null line list is rejected before a number is drawn, so no quotation number
        // is spent on an invalid request.
        if (input.Lines is null || input.Lines.Count == 0)
            return Error.Validation("A quotation needs at least one line.");

        var party = input.PartyId is { } pid
            ? await _db.Parties.FirstOrDefaultAsync(p => p.Id == pid, ct)
            : await _db.Parties.FirstOrDefaultAsync(p => p.IsSystemWalkIn, ct);
        if (party is null) return Error.Validation("Customer not found (and no walk-in party provisioned).");

        // The sales person: the cashier's own link unless a manager writes it on their behalf.
        var quoter = await SalesPersonResolver.ResolveAsync(_db, null, OnBehalfOf.Requester ?? _currentUser.UserId, ct);
        if (quoter.IsFailure) return quoter.Error;

        var quote = new Quotation
        {
            IsWholesale = input.IsWholesale,
            Number = await _numbering.NextAsync("QUO", input.Date, ct),
            PartyId = party.Id,
            Date = input.Date,
            ValidUntil = input.ValidUntil,
            Status = DocumentStatus.Draft,
            SalesPersonId = quoter.Value,
            Notes = input.Notes,
            StorefrontOrderId = input.StorefrontOrderId,
        };

        // The lines, the bill charges and every currency figure are filled in by the routine shared
        // with update — so a quotation is priced the same way however it was saved.
        var build = await BuildLinesAndTotalsAsync(quote, input, ct);
        if (build.IsFailure) return build.Error;

        _db.Quotations.Add(quote);
        await _db.SaveChangesAsync(ct);

        var unitSymbols = await UnitSymbolLookup.LoadAsync(_db, quote.Lines.Select(l => l.UnitId), ct);
        var variantNames = await VariantLineNames.LoadAsync(_db, quote.Lines.Select(l => l.VariantId), ct);
        return Result.Success(ToDto(quote, party.Name, build.Value, unitSymbols, variantNames));
    }

    /// <summary>
    /// Revises a quotation the records office is still working on — lines, quantities, rates, the
    /// customer, the valid-until date. Only an Open quotation can be revised: once a quotation has
    /// been converted or cancelled, what the customer was quoted has become a fact.
    /// </summary>
    public Task<Result<QuotationDto>> UpdateAsync(Guid id, CreateQuotation input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, async token =>
        {
            // The row lock makes concurrent edits or a conversion of the same quotation wait, so
            // the Open check below sees the committed status.
            await UnitOfWork.LockDocumentAsync(_db, "quotation", id, token);
            return await UpdateCoreAsync(id, input, token);
        }, ct);

    private async Task<Result<QuotationDto>> UpdateCoreAsync(Guid id, CreateQuotation input, CancellationToken ct)
    {
        if (input.Lines is null || input.Lines.Count == 0)
            return Error.Validation("A quotation needs at least one line.");

        var quote = await _db.Quotations.Include(q => q.Lines).Include(q => q.Charges).FirstOrDefaultAsync(q => q.Id == id, ct);
        if (quote is null) return Error.NotFound("Quotation not found.");
        // Only a Draft quotation is rebuilt; a Confirmed one keeps the lines it was billed from.
        if (quote.Status != DocumentStatus.Draft)
            return Error.Conflict("This quotation has already been converted or cancelled — it can no longer be edited.");

        var party = input.PartyId is { } pid
            ? await _db.Parties.FirstOrDefaultAsync(p => p.Id == pid, ct)
            : await _db.Parties.FirstOrDefaultAsync(p => p.IsSystemWalkIn, ct);
        if (party is null) return Error.Validation("Customer not found (and no walk-in party provisioned).");

        // Rebuild the lines: drop the old ones and write the new set. Simpler and safer than
        // reconciling each row, and a quotation has no child records to orphan.
        _db.QuotationLines.RemoveRange(quote.Lines);
        // The tracked collections are cleared as well as deleted, so the rebuild starts from empty
        // and LineNo starts again at 1.
        quote.Lines.Clear();
        _db.QuotationCharges.RemoveRange(quote.Charges);
        quote.Charges.Clear();

        // SalesPersonId and Number are kept from the original quotation on update.
        quote.PartyId = party.Id;
        quote.Date = input.Date;
        quote.ValidUntil = input.ValidUntil;
        quote.Notes = input.Notes;
        quote.IsWholesale = input.IsWholesale;

        var build = await BuildLinesAndTotalsAsync(quote, input, ct);
        if (build.IsFailure) return build.Error;

        await _db.SaveChangesAsync(ct);
        var unitSymbols = await UnitSymbolLookup.LoadAsync(_db, quote.Lines.Select(l => l.UnitId), ct);
        var variantNames = await VariantLineNames.LoadAsync(_db, quote.Lines.Select(l => l.VariantId), ct);
        return Result.Success(ToDto(quote, party.Name, build.Value, unitSymbols, variantNames));
    }

    /// <summary>
    /// (Re)builds a quotation's lines, bill charges and every currency total from its input — the
    /// routine shared by create and update. The bill discount is resolved to POISHA right here.
    /// No sales adjustment ledger lines — a quotation never touches the books.
    /// </summary>
    private async Task<Result<IReadOnlyDictionary<Guid, string>>> BuildLinesAndTotalsAsync(
        Quotation quote, CreateQuotation input, CancellationToken ct)
    {
        // The bill discount is normalised to poisha before validation, so the negative and
        // over-value checks and the VAT allocation all see the rounded figure.
        input = input with { DocumentDiscount = Money.ToPoisha(input.DocumentDiscount) };
        var productIds = input.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await _db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);
        // Product ids are de-duplicated first, so repeated lines for one product still match the
        // found count; a shortfall means an unknown or filtered-out product.
        if (products.Count != productIds.Count) return Error.Validation("One or more products not found.");
        if (await VariantGuard.FindMissingVariantAsync(_db, products,
                input.Lines.Select(l => (l.ProductId, l.VariantId)), ct) is { } requiredName)
            return Error.Validation($"Select a variant for '{requiredName}'.");
        var productUnits = await _db.ProductUnits.AsNoTracking()
            .Where(pu => productIds.Contains(pu.ProductId)).ToListAsync(ct);

        var settings = await _settings.GetAsync(ct);

        decimal subTotal = 0, lineDiscountTotal = 0;
        int lineNo = 1;
        foreach (var l in input.Lines)
        {
            var product = products[l.ProductId];
            if (l.Qty <= 0) return Error.Validation($"Quantity must be positive for '{product.Name}'.");
            var conv = UnitConversion.Resolve(product, productUnits, l.UnitId);
            if (conv is not { } unitConv) return Error.Validation($"Unit not configured for product '{product.Name}'.");

            var grossLine = l.Qty * l.Rate;
            // Line discount is kept to four decimals, rounding halves away from zero. Example: 3 ×
            // 33.33 at 10% gives gross 99.99 and discount 9.999.
            var lineDiscount = Math.Round(grossLine * l.DiscountPercent / 100m, 4, MidpointRounding.AwayFromZero);
            var lineSub = grossLine - lineDiscount;

            quote.Lines.Add(new QuotationLine
            {
                ProductId = product.Id,
                VariantId = l.VariantId,
                UnitId = l.UnitId,
                Qty = l.Qty,
                QtyBase = unitConv.ToBase(l.Qty),
                Rate = l.Rate,
                DiscountPercent = l.DiscountPercent,
                DiscountAmount = lineDiscount,
                TaxRate = 0,
                TaxAmount = 0,
                LineSubTotal = lineSub,
                LineTotal = lineSub,
                LineNo = lineNo++,
            });
            subTotal += lineSub;
            lineDiscountTotal += lineDiscount;
        }

        decimal chargesTotal = 0;
        foreach (var c in input.Charges ?? [])
        {
            if (string.IsNullOrWhiteSpace(c.Label)) return Error.Validation("Each charge needs a name.");
            if (c.Amount <= 0) return Error.Validation($"Charge '{c.Label.Trim()}' needs a positive amount.");
            quote.Charges.Add(new QuotationCharge { Label = c.Label.Trim(), Amount = c.Amount });
            chargesTotal += c.Amount;
        }

        if (input.DocumentDiscount < 0) return Error.Validation("A bill discount cannot be negative.");
        // The bill discount is compared against the sum of discounted lines, before charges and
        // VAT.
        if (input.DocumentDiscount > subTotal) return Error.Validation("The bill discount cannot be more than the bill's own value.");
        var inclusive = settings.TaxComputation == TaxComputation.Inclusive;
        var taxableBase = subTotal - input.DocumentDiscount;
        var vatRates = await VatMath.RatesAsync(_db, settings, input.TaxRate, products.Values, ct);
        // Lines are ordered by LineNo so the rates, the allocated taxes and the lines stay matched
        // by index.
        var ordered = quote.Lines.OrderBy(l => l.LineNo).ToList();
        var lineRates = ordered.Select(l => vatRates.For(products[l.ProductId])).ToList();
        var taxes = VatMath.Allocate(ordered.Select((l, i) => (l.LineSubTotal, lineRates[i])).ToList(), input.DocumentDiscount, inclusive);
        var taxTotal = taxes.Sum();
        for (var i = 0; i < ordered.Count; i++)
        {
            ordered[i].TaxRate = lineRates[i];
            ordered[i].TaxAmount = taxes[i];
            // With inclusive tax the VAT is already inside the line subtotal, so the line total
            // stays equal to it; otherwise the tax is added on.
            ordered[i].LineTotal = inclusive ? ordered[i].LineSubTotal : ordered[i].LineSubTotal + taxes[i];
        }

        quote.SubTotal = subTotal;
        quote.DiscountTotal = lineDiscountTotal + input.DocumentDiscount;
        quote.ChargesTotal = chargesTotal;
        quote.TaxTotal = taxTotal;
        // Charges are added after VAT and carry no tax. Example: exclusive, base 950, VAT 142.50,
        // charges 20 gives 1,112.50.
        var grossTotal = (inclusive ? taxableBase : taxableBase + taxTotal) + chargesTotal;
        var roundMode = settings.EnableRoundOff ? settings.RoundingMode : RoundingMode.None;
        // Without round-off, or with a precision of zero or less, the total is rounded to two
        // decimals only; RoundOff then holds just that sub-cent difference.
        quote.GrandTotal = roundMode == RoundingMode.None || settings.RoundingPrecision <= 0
            ? Math.Round(grossTotal, 2, MidpointRounding.AwayFromZero)
            : SalesService.ApplyRounding(grossTotal, roundMode, settings.RoundingPrecision);
        // RoundOff is signed: negative when rounding went down.
        quote.RoundOff = quote.GrandTotal - grossTotal;

        return Result.Success<IReadOnlyDictionary<Guid, string>>(products.ToDictionary(kv => kv.Key, kv => kv.Value.Name));
    }

    /// <summary>
    /// Bills a quotation, atomically: the quotation becomes an invoice and stops being editable.
    /// Stock, VAT, the books and tax compliance are not re-implemented here — they live ONCE, in
    /// the invoice's own handler, which this calls with the quotation's own lines and totals.
    /// The whole thing is one transaction; if the invoice fails the quotation stays Open.
    /// </summary>
    public Task<Result<SalesInvoiceDto>> ConvertAsync(Guid id, ConvertQuotation input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, async token =>
        {
            // The same lock as update, so a quotation cannot be converted twice or edited while it
            // is being billed.
            await UnitOfWork.LockDocumentAsync(_db, "quotation", id, token);
            return await ConvertCoreAsync(id, input, token);
        }, ct);

    private async Task<Result<SalesInvoiceDto>> ConvertCoreAsync(Guid id, ConvertQuotation input, CancellationToken ct)
    {
        var quote = await _db.Quotations
            .Include(q => q.Lines).Include(q => q.Charges)
            .FirstOrDefaultAsync(q => q.Id == id, ct);
        if (quote is null) return Error.NotFound("Quotation not found.");
        if (quote.Status != DocumentStatus.Draft)
            return Error.Conflict("This quotation has already been converted or cancelled.");

        // Without a date of its own the invoice is dated on the business day.
        var invoiceDate = input.Date == default ? (await BusinessClock.TodayAsync(_db, ct)).Item1 : input.Date;
        // Negative receipts are treated as zero.
        decimal received = Math.Max(0m, input.Received);

        // The invoice carries one rate: zero when every line is zero-rated, otherwise the rate of the
        // first line whose product has no tax code of its own.
        var quoteProductIds = quote.Lines.Select(l => l.ProductId).Distinct().ToList();
        var codedProducts = (await _db.Products.AsNoTracking()
            .Where(p => quoteProductIds.Contains(p.Id) && p.TaxCodeId != null)
            .Select(p => p.Id).ToListAsync(ct)).ToHashSet();
        // When some lines carry VAT but every product has its own tax code, no uncoded line is
        // found and the rate passed on is null.
        decimal? taxRate = quote.Lines.All(l => l.TaxRate == 0m)
            ? 0m
            : quote.Lines.OrderBy(l => l.LineNo).FirstOrDefault(l => !codedProducts.Contains(l.ProductId))?.TaxRate;

        // The bill discount is what the quotation's discount holds beyond its line discounts.
        var billedDiscount = Math.Max(0m, quote.DiscountTotal - quote.Lines.Sum(l => l.DiscountAmount));

        IReadOnlyList<BusinessPlatform.Application.Sales.SalesPaymentInput>? invoicePayments = null;
        bool receiveFull = false;
        Guid? receiptAccount = null;
        if (input.ReceiveFull)
        {
            if (input.FinancialAccountId is not { } acct)
                return Error.Validation("Select an account to receive the payment.");
            receiveFull = true;
            receiptAccount = acct;
        }
        else if (received > 0.005m)
        {
            if (input.FinancialAccountId is not { } quoteAcct)
                return Error.Validation("Select an account to receive the payment.");
            invoicePayments = new[] { new BusinessPlatform.Application.Sales.SalesPaymentInput(quoteAcct, input.Method, received) };
        }
        // A full receipt, or a part payment within half a poisha of the quoted total, makes a cash
        // sale; anything less is billed on credit.
        var saleType = receiveFull || received >= quote.GrandTotal - 0.005m
            ? SaleType.Cash : SaleType.Credit;

        // A quotation that came from the online store is billed on the online channel — the one named
        // "Website" if there is one, else the first active online channel. Its order's coupon is
        // carried when it still applies; otherwise the order's coupon discount becomes a plain discount.
        Guid? channelId = null;
        string? convertCoupon = null;
        var invoiceDiscount = billedDiscount;
        if (quote.StorefrontOrderId is { } orderId)
        {
            var onlineChannels = await _db.SalesChannels.AsNoTracking()
                .Where(c => c.IsActive && c.IsOnline).OrderBy(c => c.SortOrder).ThenBy(c => c.Name)
                .ToListAsync(ct);
            // The name match ignores case; with no online channel at all, channelId stays null.
            channelId = (onlineChannels.FirstOrDefault(c => string.Equals(c.Name, "Website", StringComparison.OrdinalIgnoreCase))
                ?? onlineChannels.FirstOrDefault())?.Id;

            var src = await _db.StorefrontOrders.AsNoTracking().FirstOrDefaultAsync(o => o.Id == orderId, ct);
            if (src?.CouponCode is not null)
            {
                // Example: SubTotal 1,000 with a bill discount of 50 gives a base of 950 for
                // re-checking the coupon.
                var onlineSubTotal = quote.SubTotal - invoiceDiscount;   // the same base the order's coupon was evaluated on
                if ((await CouponRules.EvaluateAsync(_db, src.CouponCode, onlineSubTotal, quote.PartyId, false, false, ct)).IsSuccess)
                    convertCoupon = src.CouponCode;
                else if (src.CouponDiscount > 0 && onlineSubTotal > 0)
                    invoiceDiscount += Math.Min(src.CouponDiscount, onlineSubTotal);
            }
        }

        // Build the command straight from the quotation's lines and delegate to the one invoice
        // handler — the single owner of stock + VAT + books.
        var create = new CreateSalesInvoice(
            quote.PartyId,
            input.WarehouseId,
            invoiceDate,
            saleType,
            quote.Lines.OrderBy(l => l.LineNo).Select(l => new BusinessPlatform.Application.Sales.SalesLineInput(
                l.ProductId, l.VariantId, l.UnitId, null, l.Qty, l.Rate, l.DiscountPercent, null, null, null)).ToList(),
            invoicePayments,
            invoiceDiscount,
            quote.ChargesTotal,
            string.IsNullOrWhiteSpace(input.Notes) ? $"Converted from quotation {quote.Number}" : input.Notes,
            null,
            taxRate,
            quote.Charges.Count > 0 ? string.Join(" + ", quote.Charges.Select(c => c.Label)) : null,
            input.DueDate,
            channelId,
            0m,
            0m,
            null,
            0m,
            receiveFull,
            receiptAccount,
            input.Method,
            null,
            quote.SalesPersonId,
            null,
            convertCoupon,
            quote.StorefrontOrderId,
            null,
            null,
            null,
            false,
            0m,
            quote.IsWholesale,
            input.ConfirmOverCreditLimit,
            false,
            null,
            null,
            null,
            null,
            null,
            null);

        var invoice = await _sales.CreateAsync(create, ct);
        if (invoice.IsFailure) return invoice.Error;

        // When nothing explains a different total (no coupon carried, no coupon discount folded in),
        // a changed price is refused until the cashier accepts the new total.
        if (convertCoupon is null && invoiceDiscount == billedDiscount && !input.AcceptNewTotal
            && Math.Abs(invoice.Value.GrandTotal - quote.GrandTotal) > 0.005m)
            return Error.Conflict(
                $"The price has changed since quotation {quote.Number}: it was quoted at {quote.GrandTotal:0.00} and would now be billed at {invoice.Value.GrandTotal:0.00}. Nothing was billed. Confirm the new total to go ahead.",
                new Dictionary<string, object>
                {
                    ["code"] = "quotation.total_changed",
                    ["number"] = quote.Number,
                    ["quoted"] = quote.GrandTotal,
                    ["now"] = invoice.Value.GrandTotal,
                });

        // The online order the quotation came from is now fulfilled by this invoice.
        if (quote.StorefrontOrderId is { } fulfilledId)
        {
            var order = await _db.StorefrontOrders.FirstOrDefaultAsync(o => o.Id == fulfilledId, ct);
            // A cancelled order is left as it is; the invoice is still created.
            if (order is not null && order.Status != StorefrontOrderStatus.Cancelled)
            {
                order.Status = StorefrontOrderStatus.Completed;
                order.SalesInvoiceId = invoice.Value.Id;
                // The order total follows the invoice, which can differ from the quote when the
                // total change was accepted or a coupon changed it.
                order.Total = invoice.Value.GrandTotal;
                order.StatusChangedAtUtc = DateTimeOffset.UtcNow;
            }
        }

        // Only after the invoice posts: the quotation stops existing as an editable quote.
        quote.Status = DocumentStatus.Confirmed;
        await _db.SaveChangesAsync(ct);
        return invoice;
    }

    private static QuotationDto ToDto(Quotation quote, string partyName, IReadOnlyDictionary<Guid, string> productNames,
        IReadOnlyDictionary<Guid, string>? unitSymbols = null, IReadOnlyDictionary<Guid, string>? variantNames = null) => new(
        quote.Id, quote.Number, quote.PartyId, partyName, quote.Date, quote.ValidUntil, quote.Status,
        quote.SubTotal, quote.DiscountTotal, quote.TaxTotal, quote.GrandTotal,
        quote.Lines.OrderBy(l => l.LineNo).Select(l => new QuotationLineDto(
            l.ProductId, VariantLineNames.Compose(productNames.GetValueOrDefault(l.ProductId, ""), l.VariantId, variantNames ?? new Dictionary<Guid, string>()), l.UnitId, l.Qty,
            l.Rate, l.DiscountAmount, l.TaxRate, l.TaxAmount, l.LineTotal,
            l.VariantId, l.DiscountPercent, unitSymbols?.GetValueOrDefault(l.UnitId, "") ?? "")).ToList(),
        quote.Notes, quote.ChargesTotal, quote.Charges.Select(c => new QuotationChargeDto(c.Label, c.Amount)).ToList(),
        quote.RoundOff) { IsWholesale = quote.IsWholesale };
}
