namespace BusinessPlatform.Infrastructure.Services;

// Money arithmetic for advancing a series by a paid amount.
//
// Splits one amount into one share per month it covers, each share at most
// `cap`; returns null when the amount cannot be split that way.
public static class SeriesAdvance
{
    public static decimal[]? Split(decimal amount, int count, decimal cap)
    {
        // Rejects a zero count before any division, and an amount that could not fit even if every
        // month took the full cap.
        if (count < 1 || amount <= 0 || amount > cap * count) return null;
        var outs = new decimal[count];
        var even = Math.Round(amount / count, 2, MidpointRounding.AwayFromZero);
        for (var i = 0; i < count - 1; i++) outs[i] = even;
        // The shares must sum to the amount, so the last month takes whatever
        // the others left; if that falls outside the cap, spread the paisa evenly.
        outs[count - 1] = amount - even * (count - 1);
        if (outs[count - 1] < 0 || outs[count - 1] > cap)
        {
            // Fallback in whole paisa: 100.00 over 3 is 10000 paisa, base 3333 with one left over,
            // so the shares are 33.33, 33.33, 33.34.
            var paisa = (long)Math.Round(amount * 100, 0, MidpointRounding.AwayFromZero);
            var baseP = paisa / count;
            var bumped = (int)(paisa % count);
            for (var i = 0; i < count; i++) outs[i] = (baseP + (i >= count - bumped ? 1 : 0)) / 100m;
        }
        // A share of zero or one over the cap still fails here, so null means no valid split
        // exists.
        return !outs.Any(s => s <= 0 || s > cap) && outs.Sum() == amount ? outs : null;
    }
}
