/*
 * Keys returned goods by product and variant, with the variant dropped for products without
 * variants.
 */
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Infrastructure.Services;

internal readonly record struct ReturnItem(Guid ProductId, Guid? VariantId)
{
    public static ReturnItem Of(Product product, Guid? variantId) =>
        new(product.Id, product.HasVariants ? variantId : null);
}
