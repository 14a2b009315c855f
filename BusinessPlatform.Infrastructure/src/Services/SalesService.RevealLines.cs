/*
 * These static helpers each take a displayed sales line and the invoice line at the same index in
 * an ordered list, and return a copy with extra detail filled in through a with-expression: combo
 * components, the lots drawn from, the consignment lot, or pack data. Each returns the line
 * unchanged when the index is past the end of the list or when there is nothing to add.
 */
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SalesService : ISalesService
{
    /// <summary>
    /// Builds a bracketed list of components after the product name, with each component's quantity
    /// per combo taken from what was issued. For example, a line of 3 combos with 6 of a part
    /// issued shows that part with " ×2".
    /// </summary>
    private static SalesLineDto RevealCombo(
        SalesLineDto line, int i, List<SalesInvoiceLine> ordered, List<Guid> comboIds,
        Dictionary<Guid, List<(Guid comboProductId, Guid childId, Guid? childVariantId, decimal perOne)>> defined,
        List<ComboIssue> issued,
        Dictionary<Guid, string> partNames, Dictionary<Guid, string> variantNames,
        List<ComboIssue> picks,
        Dictionary<(Guid ComboProductId, Guid ProductId, Guid? VariantId), decimal> back)
    {
        if (i >= ordered.Count || !comboIds.Contains(ordered[i].ProductId)) return line;
        var src = ordered[i];
        // A base quantity of zero or less counts as one combo, so the divisions below never divide
        // by zero.
        var combos = src.QtyBase > 0 ? src.QtyBase : 1m;
        var comps = issued.Where(k => k.LineId == src.Id)
            .Select(k => (k.ProductId, k.VariantId, PerOne: k.Qty / combos)).ToList();
        // Nothing issued against the line: show the combo as the catalog defines it.
        if (comps.Count == 0 && defined.TryGetValue(src.ProductId, out var dc))
            comps = dc.Select(k => (k.childId, k.childVariantId, k.perOne)).ToList();
        if (comps.Count == 0) return line;
        var bits = string.Join(", ", comps.Select(k =>
            VariantLineNames.Compose(partNames.GetValueOrDefault(k.ProductId, ""), k.VariantId, variantNames)
            + (k.PerOne != 1m ? $" ×{k.PerOne:0.####}" : "")));
        // Only the picks recorded against this line fill ComboIssued; without them the line keeps
        // its existing value.
        var mine = picks.Where(k => k.LineId == src.Id).ToList();
        if (mine.Count == 0)
            return line with
            {
                ProductName = $"{line.ProductName} [{bits}]",
                ComboIssued = line.ComboIssued
            };
        // What remains of each pick: everything picked of that component and variant, less what came back.
        return line with
        {
            ProductName = $"{line.ProductName} [{bits}]",
            ComboIssued = mine.Select(k =>
            {
                // Picks of the same component on this line are added together and divided by the
                // combo count. For example, 2 combos with 4 picked gives 2, so a pick of 4 is
                // shown as 2 per combo.
                var combosOf = mine.Where(x => x.ProductId == k.ProductId).Sum(x => x.Qty) / combos;
                var q = combosOf > 0 ? combosOf : 1m;
                // The remaining amount counts picks of this combo, component and variant on every
                // line, not just this one, minus what came back. It is floored at zero before
                // being divided per combo.
                var remaining = picks.Where(x => x.ComboProductId == k.ComboProductId
                        && x.ProductId == k.ProductId && x.VariantId == k.VariantId).Sum(x => x.Qty)
                    - back.GetValueOrDefault((k.ComboProductId, k.ProductId, k.VariantId));
                return new ComboIssuedDto(k.ProductId, partNames.GetValueOrDefault(k.ProductId, ""),
                    k.VariantId!.Value, variantNames.GetValueOrDefault(k.VariantId.Value, ""),
                    k.Qty / q, Math.Max(0m, remaining) / q);
            }).ToList()
        };
    }

    // What a sale's lines drew from each lot, dated lots first, earliest expiry first.
    private static SalesLineDto RevealLots(
        SalesLineDto line, int i, List<SalesInvoiceLine> ordered, List<Guid> lineIds,
        List<(Guid LineId, Guid ProductId, string BatchNo, DateOnly ReceivedOn, DateOnly? ExpiryDate, decimal Qty)> taken)
    {
        // Dated lots sort first because OrderByDescending on a bool puts true before false.
        // Received date and then an ordinal batch compare settle ties.
        if (i >= ordered.Count) return line;
        var src = ordered[i];
        var lots = taken
            .Where(t => t.LineId == src.Id && t.ProductId == src.ProductId)
            .OrderByDescending(t => t.ExpiryDate.HasValue)
            .ThenBy(t => t.ExpiryDate)
            .ThenBy(t => t.ReceivedOn)
            .ThenBy(t => t.BatchNo, StringComparer.Ordinal)
            .ToList();
        // Lots are attached only if at least one has a batch number. Once attached, unnamed lots
        // are listed as well, with an empty batch.
        if (!lots.Any(t => !string.IsNullOrEmpty(t.BatchNo))) return line;
        return line with
        {
            Lots = lots.Select(t => new LineLotDto(t.BatchNo ?? "", t.ReceivedOn, t.ExpiryDate, t.Qty)).ToList()
        };
    }

    private static SalesLineDto RevealConsignmentLot(
        SalesLineDto line, int i, List<SalesInvoiceLine> ordered, Dictionary<Guid, string> numbers)
    {
        // The pattern binds lotId only when the line has a consignment lot.
        if (i >= ordered.Count || ordered[i].ConsignmentLotId is not { } lotId) return line;
        return line with
        {
            ConsignmentLotId = lotId,
            ConsignmentLotNumber = numbers.GetValueOrDefault(lotId),
            ConsignmentAmount = ordered[i].ConsignmentAmount
        };
    }

    private static SalesLineDto RevealPack(
        SalesLineDto line, int i, List<SalesInvoiceLine> ordered, Dictionary<Guid, string> names)
    {
        // Pack data is copied only when the pack amount is positive or a pack was redeemed.
        if (i >= ordered.Count || (ordered[i].PackAmount <= 0m && ordered[i].RedeemedPackId is null)) return line;
        var src = ordered[i];
        return line with
        {
            PackAmount = src.PackAmount,
            RedeemedPackId = src.RedeemedPackId,
            RedeemedPackName = src.RedeemedPackId is { } packId ? names.GetValueOrDefault(packId) : null
        };
    }

    /// <summary>
    /// The variants are compared as nullable values, so two lines without a variant match when
    /// their products are the same.
    /// </summary>
    private static bool MatchesLine(ConsignmentLotLine l, SalesInvoiceLine line) =>
        l.ProductId == line.ProductId && l.VariantId == line.VariantId;
}
