/*
 * Decides whether a sale's selling prices fall below the owner's minimum over cost.
 * ReadSettingsAsync reads the switch and the percentage from the business settings rows. Breaches
 * first compares each line's net unit price with its rounded floor, then compares the discounted
 * sum of nets with the sum of floors. Check skips recurring, storefront and offline-replayed
 * bills, and turns the first breach into a validation error.
 */
using System.Globalization;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services.Sales;

/// <summary>
/// The above-cost floor: the owner's switch and minimum profit percentage over each
/// item's unit cost (<see cref="UnitFloor"/> — the cost times
/// <c>1 + minProfitPercent/100</c>). It is checked when a sale is entered. An item
/// without a cost is always allowed. The bill discount is priced in: once every line
/// clears its own floor, the lines' net amounts scaled by the bill's taxable share of
/// the subtotal must still clear the sum of their floors.
/// </summary>
internal static class PriceGuard
{
    /// <summary>
    /// Rounds to 6 places, while Breaches rounds its floor to 2. A cost of zero or less gives a
    /// floor of 0. Example: cost 100 at 15% gives 115.000000.
    /// </summary>
    public static decimal UnitFloor(decimal unitCost, decimal? minProfitPercent) =>
        unitCost <= 0m ? 0m : Math.Round(unitCost * Factor(minProfitPercent), 6, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A missing or negative percentage counts as 0, so the factor is never below 1.
    /// </summary>
    public static decimal Factor(decimal? minProfitPercent) =>
        1m + Math.Max(0m, minProfitPercent.GetValueOrDefault()) / 100m;

    public static async Task<(bool Enabled, decimal MinProfitPercent)> ReadSettingsAsync(AppDbContext db, CancellationToken ct)
    {
        var settings = await db.BusinessSettings.AsNoTracking()
            .Where(x => x.Key == "price.blockBelowCost" || x.Key == "price.minProfitPercent")
            .ToDictionaryAsync(x => x.Key, x => x.Value, ct);

        // Only a value equal to "true", ignoring case, turns the guard on; a missing row leaves it
        // off.
        var enabled = string.Equals(settings.GetValueOrDefault("price.blockBelowCost"), "true", StringComparison.OrdinalIgnoreCase);
        // An absent or unparsable percentage reads as 0. Parsing uses the invariant culture, so
        // the result does not depend on the server's locale.
        var percent = decimal.TryParse(settings.GetValueOrDefault("price.minProfitPercent"), NumberStyles.Number,
            CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m;
        return (enabled, percent);
    }

    public static IReadOnlyList<(string Name, bool BillDiscount)> Breaches(
        BusinessSettingsDto settings,
        IReadOnlyList<(string Name, decimal UnitPrice, decimal UnitCost, decimal TaxPercent)> lines,
        decimal subTotal,
        decimal taxableBase,
        bool inclusive)
    {
        if (!settings.BlockSaleBelowCost.GetValueOrDefault())
            return [];

        var factor = Factor(settings.MinProfitPercent);
        // The share of the subtotal left after the bill-level discounts. Example: subtotal 1000
        // and taxable base 900 give 0.9. A non-positive subtotal gives 0.
        var discountShare = subTotal > 0m ? Math.Max(0m, taxableBase) / subTotal : 0m;
        var breaches = new List<(string Name, bool BillDiscount)>();
        var netTotal = 0m;
        var floorTotal = 0m;

        foreach (var (name, unitPrice, unitCost, taxPercent) in lines)
        {
            if (unitCost <= 0m)
                continue;

            var floor = Math.Round(unitCost * factor, 2, MidpointRounding.AwayFromZero);
            // For tax-inclusive prices VAT is taken out first: 115 at 15% gives a net of 100.
            var net = unitPrice / (1m + (inclusive ? taxPercent / 100m : 0m));
            // The 0.005 tolerance lets a price that matches the floor after rounding pass.
            if (net + 0.005m < floor)
                breaches.Add((name, false));
            netTotal += net;
            floorTotal += floor;
        }

        // The bill test runs only when no single line breached, so the error names a line whenever
        // one is below its floor. It sums per-unit nets and floors. Example: nets 100 + 100,
        // floors 95 + 95 and share 0.9 give 180 < 190, which is a bill breach.
        if (breaches.Count == 0 && floorTotal > 0m && netTotal * discountShare + 0.005m < floorTotal)
            breaches.Add(("", true));

        return breaches;
    }

    public static Error? Check(
        CreateSalesInvoice input,
        BusinessSettingsDto settings,
        IReadOnlyList<(string Name, decimal UnitPrice, decimal UnitCost, decimal TaxPercent)> lines,
        decimal subTotal,
        decimal taxableBase,
        bool inclusive,
        bool offlineReplay)
    {
        // Recurring and storefront bills are never checked. An offline replay is never blocked
        // here.
        if (input.RecurringInvoiceId.HasValue || input.StorefrontOrderId.HasValue)
            return null;
        if (offlineReplay)
            return null;

        var breaches = Breaches(settings, lines, subTotal, taxableBase, inclusive);
        if (breaches.Count == 0)
            return null;

        // Only the first breach becomes the error message.
        var (name, billDiscount) = breaches[0];
        return billDiscount
            ? Error.Validation("The bill discount takes this bill below the lowest price the owner allows for its items. Reduce the discount.")
            : Error.Validation($"'{name}' can't be sold at this price — it is below the lowest price the owner allows.");
    }
}
