namespace BusinessPlatform.Application.Purchases;

// Pure LC/FX functions — no DB, no state. Rounding is AwayFromZero.
public static class ForeignCurrencyMath
{
    /// <summary>
    /// Codes are held uppercase; IsSupported uppercases input before lookup.
    /// </summary>
    public static readonly IReadOnlyList<string> Currencies =
        ["USD", "EUR", "GBP", "CNY", "INR", "AED", "SAR", "JPY", "MYR", "SGD", "THB",
         "KRW", "HKD", "AUD", "CAD", "CHF", "PKR", "TRY"];

    // Only whitelisted codes are accepted.
    public static bool IsSupported(string? code) =>
        code is { Length: 3 } && Currencies.Contains(code.ToUpperInvariant());

    public const decimal RateBandPercent = 25m;

    /// <summary>
    /// Exchange rates keep six decimals, money keeps two.
    /// </summary>
    public static decimal Rate(decimal rate) => Math.Round(rate, 6, MidpointRounding.AwayFromZero);

    // Strictly greater than the band: the exact 25% edge is still inside.
    public static bool IsOutsideRateBand(decimal rate, decimal bookingRate) =>
        bookingRate > 0 && Math.Abs(rate - bookingRate) > bookingRate * RateBandPercent / 100m;

    public static decimal Round2(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);

    public static decimal ToTaka(decimal foreign, decimal rate) => Round2(foreign * rate);

    // Distribute the Taka total over the lines: each line gets its own converted amount and the
    // last line absorbs the remainder, so Σ lines === total to the paisa. The one-line case needs
    // no special branch — i = 0 = last, it takes the whole value.
    public static IReadOnlyList<decimal> ConvertLines(IReadOnlyList<decimal> foreignNets, decimal rate)
    {
        // Rounding the summed foreign amount once fixes the total; per-line rounding could drift
        // from it.
        var total = ToTaka(foreignNets.Sum(), rate);
        var result = new List<decimal>(foreignNets.Count);
        decimal assigned = 0m;
        for (var i = 0; i < foreignNets.Count; i++)
        {
            // Lines before the last use their own rounded conversion; the last takes total minus
            // assigned. E.g. 0.005 and 0.005 at rate 1: total 0.01, first rounds to 0.01, last
            // gets 0.00.
            var taka = i == foreignNets.Count - 1 ? total - assigned : ToTaka(foreignNets[i], rate);
            assigned += taka;
            result.Add(taka);
        }
        return result;
    }

    // A bill's Taka is released pro rata; a payment covering the open foreign amount releases
    // the whole open Taka.
    public static decimal Cleared(decimal fcPaid, decimal foreignOpen, decimal foreignTotal,
        decimal billTaka, decimal takaOpen)
    {
        // The 0.0005 tolerance treats a payment within half a thousandth of the open foreign
        // amount as full, so no rounded Taka stays open.
        if (fcPaid >= foreignOpen - 0.0005m) return takaOpen;
        // Capped at takaOpen so a release never exceeds what is still open; foreignTotal of zero
        // throws.
        return Math.Min(takaOpen, Round2(fcPaid / foreignTotal * billTaka));
    }

    public static decimal Difference(decimal paidTaka, decimal clearedTaka) => paidTaka - clearedTaka;

    // Margin charge per repayment.
    public static decimal Margin(decimal amountFc, decimal marginPercent, decimal rate) =>
        Round2(amountFc * marginPercent / 100m * rate);
}
