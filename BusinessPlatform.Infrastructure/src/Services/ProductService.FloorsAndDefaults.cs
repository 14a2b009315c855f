/*
 * Static helpers used by the product service to decorate product read models with looked-up
 * container names, price ranges and pack units, to compute unit and container price floors, and to
 * align variant input with product-level prices. Each Apply helper returns the record unchanged
 * when its dictionary has no entry for the product, so they can be chained over a list in any
 * order.
 */
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Services.Sales;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ProductService : IProductService
{
    // ContainerProductName is a transient catalog label resolved at read time.
    private static ProductDto ApplyContainerName(ProductDto i, IReadOnlyDictionary<Guid, string> names)
        => i.ContainerProductId is { } id ? i with { ContainerProductName = names.GetValueOrDefault(id) } : i;
    /// <summary>
    /// All five range figures come from one tuple keyed by product id; a product absent from the
    /// map keeps whatever range values it already had.
    /// </summary>
    private static ProductDto ApplyRange(ProductDto i, IReadOnlyDictionary<Guid, (decimal? Min, decimal? Max, decimal? MrpMin, decimal? MrpMax, int Unpriced)> r)
        => r.TryGetValue(i.Id, out var pr) ? i with { PriceMin = pr.Min, PriceMax = pr.Max,
            MrpMin = pr.MrpMin, MrpMax = pr.MrpMax, UnpricedVariants = pr.Unpriced } : i;
    private static ProductDto ApplyPacks(ProductDto i, IReadOnlyDictionary<Guid, IReadOnlyList<PackUnitDto>> packs)
        => packs.TryGetValue(i.Id, out var p) ? i with { PackUnits = p } : i;
    /// <summary>
    /// Yields null both when no code is set and when the code is not in the map.
    /// </summary>
    private static decimal? TaxRateOf(IReadOnlyDictionary<Guid, decimal> taxRates, Guid? code)
        => code is { } c && taxRates.TryGetValue(c, out var rate) ? rate : null;
    // Services are exempt from the price floor; the floor uses the higher of
    // the reference cost and the layered cost of the product/variant.
    private static decimal UnitFloorOf(bool guardOn, IReadOnlyDictionary<(Guid, Guid?), decimal> layerCost, decimal minProfit,
        Guid productId, Guid? variantId, decimal refCost, bool service, ProductKind kind)
        => guardOn && !service
            ? PriceGuard.UnitFloor(Math.Max(refCost, layerCost.GetValueOrDefault((productId, variantId))), minProfit)
            : 0m;
    /// <summary>
    /// The floor is containerValue times factor, rounded to six places away from zero; for example
    /// 12.5 × 0.3333333 = 4.16666625 becomes 4.166666. A guard that is off or a non-positive
    /// container value yields 0.
    /// </summary>
    private static decimal ContainerFloorOf(bool guardOn, decimal factor, decimal containerValue)
        => guardOn && containerValue > 0m
            ? Math.Round(containerValue * factor, 6, MidpointRounding.AwayFromZero)
            : 0m;
    /// <summary>
    /// Only the MRP, wholesale and cost overrides pass through PositiveUnlessSame against their
    /// product-level prices; the sale price override is left as given.
    /// </summary>
    private static SaveProductVariant ApplyVariantDefaults(SaveProductVariant iv, SaveProduct input)
        => iv with { MrpOverride = PositiveUnlessSame(iv.MrpOverride, input.MrpPrice),
            WholesalePriceOverride = PositiveUnlessSame(iv.WholesalePriceOverride, input.WholesalePrice),
            CostPriceOverride = PositiveUnlessSame(iv.CostPriceOverride, input.CostPrice) };
    /// <summary>
    /// A null override inherits the product sale price, while an explicit zero override is kept.
    /// </summary>
    private static decimal EffectiveSalePrice(SaveProductVariant iv, SaveProduct input)
        => iv.PriceOverride ?? input.SalePrice;
    /// <summary>
    /// A variant with no id, or with an id not among the existing variants, counts as unknown.
    /// </summary>
    private static bool IsKnownVariant(SaveProductVariant iv, IEnumerable<ProductVariant> existing)
        => iv.Id is { } id && existing.Any(e => e.Id == id);
    private static bool IsBaseOrSecondaryUnit(PackUnitInput x, SaveProduct input)
        => x.UnitId == input.BaseUnitId || x.UnitId == input.SecondaryUnitId;
}
