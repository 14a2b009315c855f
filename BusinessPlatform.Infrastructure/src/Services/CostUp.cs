using BusinessPlatform.Application.Dashboard;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Picks the catalog items whose latest unit cost rose past the noise band above the
/// cost they had before it, and whose sale price has not moved since the rising cost
/// was recorded. The selection covers which changes count, how big they must be, the
/// order and the cap. It is pure: the cost lines and the current prices are handed in.
/// </summary>
internal static class CostUp
{
    /// <summary>The window, in calendar days, for "cost lines that set a product's cost".</summary>
    public const int RecentDays = 30;

    /// <summary>
    /// How far back a product's <i>prior</i> costing may sit and still count.
    /// </summary>
    public const int LookbackDays = 180;

    /// <summary>The widget never shows more rows than this.</summary>
    public const int MaxRows = 6;

    /// <summary>
    /// A cost rise strictly below 2% of the prior cost leaves the row out: drift of that
    /// size is not a decision worth raising.
    /// </summary>
    public const decimal MinRise = 0.02m;

    /// <summary>
    /// One cost line, as the query hands it over: the product and variant, the
    /// <b>document's</b> date, the moment the document was recorded, and the unit cost
    /// the line sets.
    /// </summary>
    public sealed record Line(
        Guid ProductId,
        Guid? VariantId,
        DateOnly Date,
        DateTimeOffset CreatedAtUtc,
        decimal UnitCost);

    /// <summary>One catalog item's current sale price — the de-noise stamp. A null stamp (no history) means the price has never moved under the costing.</summary>
    public sealed record Price(string Name, decimal SalePrice, DateTimeOffset? ChangedAtUtc);

    /// <summary>Groups the lines per catalog item and applies the rule.</summary>
    public static BusinessPlatform.Application.Dashboard.CostUpReport Build(
        IReadOnlyList<Line> lines, IReadOnlyDictionary<(Guid Product, Guid? Variant), Price> prices)
    {
        // Rows collect every qualifying item; the cap applies only after ordering, so the report's
        // count is the full total while the list holds at most six.
        var rows = new List<BusinessPlatform.Application.Dashboard.CostUpRow>();
        // Product and variant together key an item, so two variants of one product are judged
        // apart and must match the price dictionary key exactly.
        foreach (var group in lines.GroupBy(l => (Product: l.ProductId, Variant: l.VariantId)))
        {
            // Same-day repricings are one state: of the costs that set this item's
            // cost, the latest one wins. Newest line first, the record moment breaks a
            // same-date tie (UTC instants of one instance are totally ordered).
            var descending = group.OrderByDescending(l => l.Date).ThenByDescending(l => l.CreatedAtUtc).ToList();
            // GroupBy never yields an empty group, so index zero always exists.
            var latest = descending[0];
            // Newest line strictly before that: an earlier date, or the same date
            // recorded earlier.
            var prior = descending.FirstOrDefault(l => l.Date < latest.Date || (l.Date == latest.Date && l.CreatedAtUtc < latest.CreatedAtUtc));
            // A zero or negative prior cost has no rise to measure. Example: prior 10.00 needs a
            // latest of at least 10.20; 10.19 is skipped.
            if (prior is null || prior.UnitCost <= 0 || latest.UnitCost < prior.UnitCost * (1 + MinRise))
                continue;                                        // unpriced before, or not a meaningful rise
            // The margins divide by the sale price, so a zero price must never reach them.
            if (!prices.TryGetValue(group.Key, out var price) || price.SalePrice <= 0)
                continue;                                        // no sale price — stay quiet

            // De-noise: a price change at or after the instant the rising costing was
            // recorded answers it (hide), one before it keeps flagging; no stamp — never
            // priced — keeps flagging.
            if (price.ChangedAtUtc is { } changed && changed >= latest.CreatedAtUtc)
                continue;

            // Margin as a percent of sale price, one decimal. Example: price 20, prior 12, latest
            // 15 gives 40.0 then 25.0.
            var oldMargin = Math.Round((price.SalePrice - prior.UnitCost) / price.SalePrice * 100, 1, MidpointRounding.AwayFromZero);
            var newMargin = Math.Round((price.SalePrice - latest.UnitCost) / price.SalePrice * 100, 1, MidpointRounding.AwayFromZero);
            rows.Add(new BusinessPlatform.Application.Dashboard.CostUpRow(
                group.Key.Product,
                group.Key.Variant,
                price.Name,
                Math.Round(prior.UnitCost, 2, MidpointRounding.AwayFromZero),
                Math.Round(latest.UnitCost, 2, MidpointRounding.AwayFromZero),
                price.SalePrice,
                latest.Date,
                oldMargin,
                newMargin));
        }

        // Loss rows come first because true sorts above false; within each band the largest margin
        // drop leads.
        var ordered = rows
            .OrderByDescending(r => r.NewMarginPct < 0)          // below zero: the shop sells at a loss
            .ThenByDescending(r => r.OldMarginPct - r.NewMarginPct) // then by how much was lost
            .ToList();
        // The sort is stable, so rows tied on both keys keep their grouping order.
        return new BusinessPlatform.Application.Dashboard.CostUpReport(ordered.Count, ordered.Take(MaxRows).ToList());
    }
}
