/*
 * Rejects a return request that would exceed what the source invoice or bill holds for a product
 * or variant, after earlier returns. Requested lines are converted to base units and merged per
 * ReturnItem. Each total is then compared with the document quantity minus what was already
 * returned. The first failing item yields a validation error worded through the Wording's noun and
 * verb; otherwise the result is success.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Catalog;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Over-return guard for both return flows.
/// </summary>
internal static class ReturnCap
{
    /// <summary>
    /// Lets the requested total exceed the remainder by up to 0.0001 base units without failing.
    /// </summary>
    private const decimal Tolerance = 0.0001m;

    internal readonly record struct Wording(string Document, string Verb);

    internal static readonly Wording Sales = new("invoice", "sold");
    internal static readonly Wording Purchase = new("bill", "received");

    public static Result Check(
        IEnumerable<(Guid ProductId, Guid? VariantId, Guid Unit, decimal Quantity)> lines,
        IReadOnlyDictionary<Guid, Product> products,
        IReadOnlyList<ProductUnit> productUnits,
        IReadOnlyDictionary<ReturnItem, decimal> onDocumentBase,
        IReadOnlyDictionary<ReturnItem, decimal> alreadyReturnedBase,
        IReadOnlyDictionary<Guid, string> variantNames,
        Wording wording,
        IReadOnlyDictionary<(Guid ProductId, Guid? VariantId, Guid Unit), decimal>? perUnitOnDocument = null)
    {
        // Regroup by resolved key: a request splitting one line's quantity
        // would otherwise pass the comparison twice over.
        var wants = new Dictionary<ReturnItem, (decimal Base, UnitConverter Converter)>();
        foreach (var (pid, vid, unit, q) in lines)
        {
            // Non-positive quantities, unknown products and units PackSize can't resolve are
            // dropped silently rather than failing the check.
            if (q <= 0 || !products.TryGetValue(pid, out var product)) continue;
            if (PackSize.Resolve(perUnitOnDocument, product, productUnits, vid, unit) is not { } converter)
                continue;
            var item = ReturnItem.Of(product, vid);
            var baseQty = PackSize.ToBase(perUnitOnDocument, pid, vid, unit, q, converter);
            // The first line's converter is kept for the item, so error messages state quantities
            // in that line's unit.
            wants[item] = wants.TryGetValue(item, out var sum)
                ? (sum.Base + baseQty, sum.Converter)
                : (baseQty, converter);
        }

        foreach (var ((pid, vid), (qty, converter)) in wants)
        {
            var product = products[pid];
            var name = vid is { } v && variantNames.TryGetValue(v, out var n) ? $"{product.Name} — {n}" : product.Name;
            // A missing or non-positive document quantity fails before any remainder is computed.
            if (!onDocumentBase.TryGetValue(new ReturnItem(pid, vid), out var onDoc) || onDoc <= 0)
                return Result.Failure(Error.Validation($"'{name}' isn't on this {wording.Document}. Pick the {wording.Document} that {wording.Verb} it."));
            var remaining = onDoc - (alreadyReturnedBase.TryGetValue(new ReturnItem(pid, vid), out var done) ? done : 0m);
            if (qty <= remaining + Tolerance)
                continue;
            // A remainder at or below the tolerance means fully returned; otherwise the message
            // shows what is left, the document quantity and the amount already returned.
            return remaining <= Tolerance
                ? Result.Failure(Error.Validation($"'{name}' has already been fully returned against this {wording.Document}."))
                : Result.Failure(Error.Validation($"'{name}': only {Qty(converter.FromBase(remaining))} left to return on this {wording.Document} — {Qty(converter.FromBase(onDoc))} {wording.Verb}, {Qty(converter.FromBase(onDoc - remaining))} already returned."));
        }
        return Result.Success();
    }

    /// <summary>
    /// Up to six decimals with trailing zeros dropped: 2.50 prints as 2.5.
    /// </summary>
    private static string Qty(decimal value) => value.ToString("0.######");
}
