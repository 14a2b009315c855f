/*
 * Validates a purchase bill entered in a foreign currency and rewrites its amounts into taka
 * before the rest of the purchase flow uses it. Checks run in order: the feature switch, the
 * currency code, the exchange rate, a named supplier and no money attached. Line values are then
 * totalled in the foreign currency, converted through ForeignCurrencyMath, and the document
 * discount is rebuilt in taka. A referenced letter of credit is read untracked and must match the
 * supplier, the currency and an Opened or Shipped status.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Purchases;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PurchaseService : IPurchaseService
{
    /// <summary>
    /// Pins a bill in a foreign currency to the entered exchange rate. Turns the line prices and
    /// discounts and the document discount into taka, and records the currency and rate on the
    /// document. Returns the converted bill with its currency, rate and foreign payable total.
    /// </summary>
    private async Task<Result<(CreatePurchase Input, string Currency, decimal Rate, decimal Total)>> ResolveForeignCurrencyAsync(
        CreatePurchase input, Party party, bool featureOn, CancellationToken ct)
    {
        if (!featureOn)
            return Error.Forbidden("Foreign-currency purchases are switched off for this business. Turn them on in Settings.");

        var currency = input.Currency.Trim().ToUpperInvariant();
        if (!ForeignCurrencyMath.IsSupported(currency))
            return Error.Validation($"'{currency}' is not a currency this shop can buy in.");

        // A null or non-positive entry is refused, and so is any value that
        // ForeignCurrencyMath.Rate turns into zero or less.
        if (input.ExchangeRate is not > 0m || ForeignCurrencyMath.Rate(input.ExchangeRate.GetValueOrDefault()) <= 0m)
            return Error.Validation("Enter the exchange rate (taka for one unit of the currency).");
        var rate = ForeignCurrencyMath.Rate(input.ExchangeRate.GetValueOrDefault());

        if (party.IsSystemWalkIn)
            return Error.Validation("A bill in a foreign currency needs a named supplier.");
        // Any payment, settlement or applied credit fails the bill; as the message says, payment
        // is recorded later from Payments.
        if ((input.Payments?.Any(p => p.Amount > 0m) ?? false)
            || input.SettleOutstanding > 0m || input.CreditApplied > 0m)
            return Error.Validation(
                $"Record the bill first, then pay it in {currency} from Payments with the day's rate.");

        var lineValues = new List<decimal>(input.Lines.Count);
        var lineDiscounts = new List<decimal>(input.Lines.Count);
        foreach (var line in input.Lines)
        {
            if (line.Qty <= 0m)
                return Error.Validation("Quantity must be positive for every line.");
            if (line.Rate < 0m)
                return Error.Validation("The price can't be negative.");
            if (line.DiscountAmount < 0m)
                return Error.Validation("The discount can't be negative.");
            // Qty times price and the discount are each rounded before subtracting; for example,
            // qty 2 at 12.50 with discount 5 gives 25 − 5 = 20.
            var value = ForeignCurrencyMath.Round2(line.Qty * line.Rate) - ForeignCurrencyMath.Round2(line.DiscountAmount);
            if (value < 0m)
                return Error.Validation("Discount exceeds the line value.");
            lineValues.Add(value);
            lineDiscounts.Add(ForeignCurrencyMath.Round2(line.DiscountAmount));
        }
        var documentDiscount = ForeignCurrencyMath.Round2(Math.Max(0m, input.DocumentDiscount));
        var foreignTotal = lineValues.Sum();
        // The 0.005 margin lets a discount that is over by less than that pass, and Math.Min then
        // caps it so the payable is never negative.
        if (documentDiscount > foreignTotal + 0.005m)
            return Error.Validation("The discount is larger than the bill.");
        var foreignPayable = foreignTotal - Math.Min(documentDiscount, foreignTotal);
        if (foreignPayable <= 0m)
            return Error.Validation($"A bill in {currency} needs a total above zero.");

        var convertedValues = ForeignCurrencyMath.ConvertLines(lineValues, rate);
        // The taka discount is taken as a difference, so the converted line sum minus it equals
        // the converted payable exactly; if the lines convert to 2400 and the payable to 2280, the
        // discount is 120.
        var documentDiscountTaka = convertedValues.Sum() - ForeignCurrencyMath.ToTaka(foreignPayable, rate);
        var lines = new List<PurchaseLineInput>(input.Lines.Count);
        for (var i = 0; i < input.Lines.Count; i++)
        {
            var line = input.Lines[i];
            var discountTaka = ForeignCurrencyMath.ToTaka(lineDiscounts[i], rate);
            lines.Add(line with
            {
                Rate = (convertedValues[i] + discountTaka) / line.Qty,
                DiscountAmount = discountTaka,
            });
        }

        if (input.LetterOfCreditId is { } lcId)
        {
            // Only four columns are projected, and no tracked entity is created.
            var lc = await _db.LettersOfCredit.AsNoTracking()
                .Where(l => l.Id == lcId)
                .Select(l => new { l.Number, l.SupplierId, l.Currency, l.Status })
                .FirstOrDefaultAsync(ct);
            if (lc is null)
                return Error.Validation("The letter of credit was not found.");
            if (lc.SupplierId != party.Id)
                return Error.Validation($"LC {lc.Number} is with another supplier.");
            if (lc.Currency != currency)
                return Error.Validation($"LC {lc.Number} is in {lc.Currency}, this bill is in {currency}.");
            if (lc.Status is not (LcStatus.Opened or LcStatus.Shipped))
                return Error.Conflict($"LC {lc.Number} is already {lc.Status.ToString().ToLowerInvariant()}; no more bills can go under it.");
        }

        // The returned input carries taka amounts, while the returned total stays in the foreign
        // currency.
        return Result.Success((input with
        {
            Lines = lines,
            DocumentDiscount = documentDiscountTaka,
            Currency = currency,
            ExchangeRate = rate,
        }, currency, rate, foreignPayable));
    }
}
