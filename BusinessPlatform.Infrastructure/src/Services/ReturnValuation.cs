using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Derives a refund rate from a captured invoice's own amounts, so returning an item credits
/// what was actually charged on that invoice rather than a list price.
///
/// <para>Lines are grouped by product and variant and each group's net is divided by its base
/// quantity, so the rate is per base unit. Invoice-level discount, charges and round-off are
/// shared across groups in proportion to their net. No tax is added: the return puts its own
/// tax on the rate the way the bill did, so an exclusive-tax rate stays before tax.</para>
/// </summary>
internal static class ReturnValuation
{
    /// <summary>
    /// Returns a refund rate per base unit for each product and variant on the invoice. Groups with
    /// zero or negative base quantity get no entry.
    /// </summary>
    public static Dictionary<ReturnItem, decimal> PerBaseUnit(SalesInvoice inv)
    {
        var lines = inv.Lines
            .GroupBy(l => new ReturnItem(l.ProductId, l.VariantId))
            .Select(g => (Item: g.Key,
                          Qty: g.Sum(x => x.QtyBase),
                          Net: g.Sum(x => x.LineSubTotal),
                          Disc: g.Sum(x => x.DiscountAmount)))
            .ToList();

        var sumNet = lines.Sum(i => i.Net);
        var sumExDisc = lines.Sum(i => i.Disc);
        // Invoice-level discount is whatever the total discount exceeds the summed line discounts,
        // floored at zero so larger line discounts never raise the rate.
        var invDisc = Math.Max(0m, inv.DiscountTotal - sumExDisc);

        // Document-level adjustments per unit of net. Example: charges 10, round-off 0, invoice
        // discount 5 over net 100 gives 0.05, so each group gains 5% of its net.
        decimal docPerNet = sumNet > 0 ? (inv.ChargesTotal + inv.RoundOff - invDisc) / sumNet : 0m;

        return lines
            .Where(i => i.Qty > 0)
            .ToDictionary(
                i => i.Item,
                i => (i.Net + i.Net * docPerNet) / i.Qty);
    }
}
