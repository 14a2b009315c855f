/*
 * Prices the lines of a public order against the store catalog. Repeated lines are merged first,
 * then products and active variants are each loaded read-only in one query. Each merged key is
 * priced from variant overrides or product prices, in base or secondary units. Any unavailable
 * product, wrong or inactive variant, missing variant choice or non-positive quantity fails the
 * whole batch with a validation error. No line is ever dropped.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Public;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PublicService : IPublicService
{
    /// <summary>
    /// يسعّر بنود الطلب العام: السعر = سعر الخيار (لون/قياس) إن وُجد وإلا سعر المنتج الأساسي،
    /// مع التحقق من أن المنتج ظاهر في المتجر ونشط وأن الخيار نشط ويتبع المنتج.
    /// </summary>
    private async Task<Result<(IReadOnlyList<PricedLine> Lines, decimal Subtotal)>> PriceLinesAsync(IReadOnlyList<PublicOrderLineInput> lines, CancellationToken ct)
    {
        // تجميع البنود المتكررة (المنتج/الخيار/الوحدة الثانوية) بجمع كمياتها.
        var grouped = lines
            .GroupBy(l => (ProductId: l.ProductId, VariantId: l.VariantId, InSecondaryUnit: l.UseSecondary))
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Qty));

        // Distinct ids are needed for the count check below. A product matched by several keys
        // still counts once.
        var ids = grouped.Keys.Select(k => k.ProductId).Distinct().ToList();
        var products = await _db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id) && p.ShowInStore && p.IsActive)
            .Select(p => new
            {
                p.Id,
                p.Name,
                p.SalePrice,
                p.SecondaryUnitId,
                p.SecondaryUnitFactor,
                p.HasVariants,
                p.Kind,
                p.IsService,
                p.SecondarySalePrice,
                Unit = _db.Units.Where(u => u.Id == p.BaseUnitId).Select(u => u.Symbol).FirstOrDefault()
            })
            .ToListAsync(ct);
        // Hidden, inactive or unknown products are filtered out by the query. For example, three
        // ids with one hidden product give 2 != 3, so the order is rejected.
        if (products.Count != ids.Count) return Error.Validation("unavailable");

        var variantIds = grouped.Keys.Where(k => k.VariantId.HasValue).Select(k => k.VariantId!.Value).Distinct().ToList();
        // With no variant keys the query is skipped. The empty dictionary is then never consulted,
        // since the lookup runs only for keys that carry a variant.
        var variants = variantIds.Count == 0
            ? new Dictionary<Guid, ProductVariant>()
            : await _db.ProductVariants.AsNoTracking()
                .Where(v => variantIds.Contains(v.Id) && v.IsActive)
                .ToDictionaryAsync(v => v.Id, ct);

        var priced = new List<PricedLine>();
        foreach (var p in products)
        {
            // Output order follows the product query results, not the input line order.
            foreach (var key in grouped.Keys.Where(k => k.ProductId == p.Id))
            {
                var unitPrice = p.SalePrice;
                // A secondary sale price is used only when one secondary unit holds fractions of
                // the base unit, i.e. factor > 1.
                decimal? secondaryPrice = p.SecondaryUnitFactor > 1m ? p.SecondarySalePrice : null;
                string? variantName = null;
                if (key.VariantId is Guid variantId)
                {
                    if (!variants.TryGetValue(variantId, out var variant) || variant.ProductId != p.Id)
                        return Error.Validation("unavailable");
                    unitPrice = variant.PriceOverride ?? p.SalePrice;
                    // A variant with only a base override gets a null secondary price, so it is
                    // later derived from unitPrice / factor. A variant with no overrides inherits
                    // the product's secondary price.
                    secondaryPrice = p.SecondaryUnitFactor > 1m
                        ? variant.SecondaryPriceOverride ?? (variant.PriceOverride is null ? p.SecondarySalePrice : null)
                        : null;
                    variantName = variant.VariantName;
                }
                else if (p.HasVariants && !p.IsService)
                {
                    // A variant product that is not a service must be ordered through a specific
                    // variant.
                    return Error.Validation("unavailable");
                }

                var quantity = Math.Round(grouped[key], 3);
                decimal? secondaryQuantity = null;
                decimal? secondaryUnitPrice = null;
                // Stays 0 for lines ordered in the base unit.
                var factor = 0m;
                decimal lineTotal;
                if (key.InSecondaryUnit)
                {
                    if (!p.SecondaryUnitId.HasValue || p.SecondaryUnitFactor <= 0m)
                        return Error.Validation("unavailable");
                    factor = p.SecondaryUnitFactor;
                    if (factor > 1m)
                    {
                        // Example: unitPrice 12, factor 12, no secondary price, 5 ordered.
                        // secondaryUnitPrice = 1.0000, quantity = 5/12 = 0.4167 base units,
                        // lineTotal = 5 * 12 / 12 = 5.00.
                        secondaryUnitPrice = secondaryPrice ?? Math.Round(unitPrice / factor, 4, MidpointRounding.AwayFromZero);
                        secondaryQuantity = Math.Round(grouped[key], 3);
                        quantity = Math.Round(secondaryQuantity.Value / factor, 4);
                        lineTotal = secondaryPrice is decimal sp
                            ? Math.Round(secondaryQuantity.Value * sp, 2, MidpointRounding.AwayFromZero)
                            : Math.Round(secondaryQuantity.Value * unitPrice / factor, 2, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        // A factor in (0, 1] treats the input as base quantity, and the secondary
                        // fields stay null.
                        quantity = Math.Round(grouped[key], 3);
                        lineTotal = Math.Round(quantity * unitPrice, 2, MidpointRounding.AwayFromZero);
                    }
                }
                else
                {
                    lineTotal = Math.Round(quantity * unitPrice, 2, MidpointRounding.AwayFromZero);
                }

                // Checked after conversion, so negative input and tiny amounts that round to 0
                // (e.g. 0.0004 rounds to 0.000 at three places) are rejected.
                if (quantity <= 0m) return Error.Validation("bad_qty");

                priced.Add(new PricedLine(
                    p.Id,
                    key.VariantId,
                    key.VariantId is null ? p.Name : string.Concat(p.Name, " (", variantName, ")"),
                    variantName,
                    quantity,
                    unitPrice,
                    lineTotal,
                    p.Unit,
                    key.InSecondaryUnit,
                    factor,
                    secondaryQuantity,
                    secondaryUnitPrice));
            }
        }
        // The subtotal sums the already rounded line totals, so it matches the displayed lines.
        return Result.Success<(IReadOnlyList<PricedLine>, decimal)>((priced, priced.Sum(l => l.LineTotal)));
    }
}
