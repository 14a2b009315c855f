using BusinessPlatform.Domain.Catalog;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// What one pack of a unit weighs, once the PRODUCT's own catalogue is resolved first and a document's onward
/// conversion only ever FILLS A GAP.
/// </summary>
internal static class PackSize
{
    /// <summary>
    /// What one pack of <paramref name="unitId"/> weighs, or <c>null</c> where the product's catalogue and the
    /// document both leave it undeclared.
    /// </summary>
    public static UnitConverter? Resolve(
        IReadOnlyDictionary<(Guid ProductId, Guid? VariantId, Guid UnitId), decimal>? perUnitOnDocument,
        Product product, IEnumerable<ProductUnit> productUnits, Guid? variantId, Guid unitId)
    {
        // The product's catalogue always wins; the document is consulted only when that yields
        // nothing.
        var conv = UnitConversion.Resolve(product, productUnits, unitId);
        if (conv != null) return conv;
        // A zero or negative document rate is ignored, so an undeclared unit stays null rather
        // than becoming a zero-sized pack.
        return perUnitOnDocument != null
            && perUnitOnDocument.TryGetValue((product.Id, variantId, unitId), out var perUnit) && perUnit > 0
            ? new UnitConverter(perUnit, false)
            : null;
    }

    /// <summary>
    /// <paramref name="qty"/> of <paramref name="unitId"/> in the product's base unit.
    /// </summary>
    /// <remarks>
    /// The product's own conversion is what maps a pack onto the base unit. The document's figure is used only
    /// where it is that conversion itself, i.e. where it filled the catalogue's gap in <see cref="Resolve"/>.
    /// </remarks>
    public static decimal ToBase(
        IReadOnlyDictionary<(Guid ProductId, Guid? VariantId, Guid UnitId), decimal>? perUnitOnDocument,
        Guid productId, Guid? variantId, Guid unitId, decimal qty, UnitConverter conv)
    {
        // Kept as the result unless the converter is the document's own rate.
        var ours = conv.ToBase(qty);
        // E.g. a catalogue box of 12 keeps 12 whatever the document says (a rate of 10 never turns
        // 3 boxes into 30); an undeclared unit at a document rate of 10 gives 30, rounded to 6 dp.
        return perUnitOnDocument != null && perUnitOnDocument.TryGetValue((productId, variantId, unitId), out var perUnit)
            && conv == new UnitConverter(perUnit, false)
            ? Math.Round(qty * perUnit, 6)
            : ours;
    }
}
