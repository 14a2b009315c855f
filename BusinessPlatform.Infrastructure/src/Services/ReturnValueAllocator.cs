namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Shares a return's value across invoice lines ("credited against invoices"): the return is
/// matched to the returned unit's own group first, then to the others in sale order. Each group
/// partially returned carries a proportional slice; when it is returned in full its slice is
/// whatever is left, so cent rounding never strands value.
/// </summary>
internal static class ReturnValueAllocator
{
    /// <summary>
    /// Allocate <paramref name="qtyBase"/> of returned <paramref name="unitId"/> across the
    /// candidate invoice groups (the matching unit first, then by first line number). Returns the
    /// net/tax portion of that slice and marks the affected groups' <paramref name="taken"/> rows.
    /// </summary>
    internal static (decimal Net, decimal Tax) Allocate(
        IReadOnlyList<UnitGroup> groups,
        Dictionary<Guid, (decimal Qty, decimal Net, decimal Tax)> taken,
        Guid unitId,
        decimal qtyBase)
    {
        // A zero or negative return quantity allocates nothing and leaves taken unchanged.
        if (qtyBase <= 0) return (0m, 0m);

        var net = 0m;
        var tax = 0m;
        foreach (var (g, portion) in Split(groups, unitId, qtyBase, taken))
        {
            var (takenQty, takenNet, takenTax) = taken.GetValueOrDefault(g.UnitId);
            decimal portionNet, portionTax;
            // The 0.0001 tolerance treats a group as fully returned despite quantity rounding, so
            // its final slice takes every remaining cent.
            if (takenQty + portion >= g.QtyBase - 0.0001m)   // returned in full ⇒ take what's left
            {
                portionNet = g.Net - takenNet;
                portionTax = g.Tax - takenTax;
            }
            else
            {
                // Partial slices are rounded to four places. Example: net 10 over 3 units,
                // returning 1 gives 3.3333; the full-return branch later picks up the remainder.
                portionNet = Math.Round(g.Net * portion / g.QtyBase, 4, MidpointRounding.AwayFromZero);
                portionTax = Math.Round(g.Tax * portion / g.QtyBase, 4, MidpointRounding.AwayFromZero);
            }
            net += portionNet;
            tax += portionTax;
            // Callers must pass the same taken dictionary across calls for one invoice, or
            // remainders and capacity are computed from zero each time.
            taken[g.UnitId] = (takenQty + portion, takenNet + portionNet, takenTax + portionTax);
        }
        return (net, tax);
    }

    private static IEnumerable<(UnitGroup Group, decimal Portion)> Split(
        IReadOnlyList<UnitGroup> groups,
        Guid unitId,
        decimal qtyBase,
        IReadOnlyDictionary<Guid, (decimal Qty, decimal Net, decimal Tax)> taken)
    {
        // Groups for the returned unit sort first (false orders before true), then by sale order.
        foreach (var g in groups.OrderBy(g => g.UnitId != unitId).ThenBy(g => g.FirstLineNo))
        {
            // Stops once the quantity is used up. Any quantity beyond all groups' remaining
            // capacity is silently dropped.
            if (qtyBase <= 0) yield break;
            if (g.QtyBase <= 0) continue;

            var alreadyTaken = taken.GetValueOrDefault(g.UnitId).Qty;
            // Caps the portion at what the group still has unreturned, so a group is never
            // over-credited.
            var portion = Math.Min(qtyBase, g.QtyBase - alreadyTaken);
            if (portion <= 0) continue;

            yield return (g, portion);
            qtyBase -= portion;
        }
    }

    /// <summary>
    /// A unit's occurrences on an invoice. UnitId distinguishes units and FirstLineNo records
    /// the sale order used for matching.
    /// </summary>
    internal sealed record UnitGroup(Guid UnitId, decimal QtyBase, decimal Net, decimal Tax, int FirstLineNo);
}
