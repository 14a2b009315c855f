using BusinessPlatform.Domain.Catalog;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The base-unit conversion of one line unit, with its direction — so a caller never
/// re-derives (or silently flips) which way the conversion goes, and an empty referenced
/// value can not be returned as a real zero factor.
///
/// <para><c>Factor</c> is the number the line quantity is converted with.</para>
///
/// <para><c>Divide</c> is which operator reproduces the base value, and it is not the
/// same for both units a product can use:</para>
/// <list type="bullet">
/// <item><see cref="ProductUnit.ConversionToBase"/> is defined that way round:
/// <c>quantityBase = quantityInUnit * ConversionToBase</c>.</item>
/// <item>The product <c>SecondaryUnitFactor</c> is applied the other way round: the
/// base quantity is the line quantity divided by it.</item>
/// </list>
/// </summary>
public readonly record struct UnitConverter(decimal Factor, bool Divide)
{
    /// <summary>
    /// A zero Factor with Divide set throws DivideByZeroException; Resolve only builds a dividing
    /// converter when the secondary factor is above zero.
    /// </summary>
    public decimal ToBase(decimal qty) => Divide ? qty / Factor : qty * Factor;

    /// <summary>
    /// Inverse of ToBase. With Factor 12 and Divide false, 24 base units give 2 line units; a zero
    /// multiplying factor returns 0 here instead of throwing.
    /// </summary>
    public decimal FromBase(decimal qtyBase) => Divide ? qtyBase * Factor : Factor == 0 ? 0 : qtyBase / Factor;
}

/// <summary>
/// Shared conversion resolution. Resolving the <em>factor</em> is centralised here so its
/// direction — which is the thing that differs by unit — stays correct and identical
/// everywhere.
/// </summary>
public static class UnitConversion
{
    /// <summary>
    /// The conversion of one line unit to the product's base unit, and how to apply it.
    ///
    /// <para>A null result means the caller's target unit is not one this product defines,
    /// and it stays raw under whatever key it was sent rather than being multiplied by a
    /// factor that is not this product's.</para>
    /// </summary>
    public static UnitConverter? Resolve(
        Product product, IEnumerable<ProductUnit> productUnits, Guid unitId) =>
        // A line in the base unit is read directly. Factor 1, and it multiplies nothing.
        unitId == product.BaseUnitId ? new UnitConverter(1m, false)
        : product.SecondaryUnitId.HasValue && product.SecondaryUnitId.Value == unitId
          && product.SecondaryUnitFactor > 0
        // The secondary unit is DIVIDED by its factor — the asymmetry noted on this record.
        ? new UnitConverter(product.SecondaryUnitFactor, true)
        : productUnits.FirstOrDefault(x => x.ProductId == product.Id && x.UnitId == unitId) is { } extra
            ? new UnitConverter(extra.ConversionToBase, false)
            : null;
}
