/*
 * Immutable records describe a paged public storefront: a page holds the shop, its categories and
 * a list of products, and each product can carry variants and secondary-unit pricing.
 */
namespace BusinessPlatform.Application.Public;

/// <summary>
/// Optional members default to zero, false, an empty string or null, so callers may omit them.
/// </summary>
public sealed record PublicStoreProduct(
    Guid Id,
    string Name,
    string Description,
    decimal Price,
    decimal? Mrp,
    string ImageUrl,
    string UnitSymbol,
    bool InStock,
    Guid CategoryId,
    decimal StockQty = 0m,
    bool IsCombo = false,
    bool HasVariants = false,
    IReadOnlyList<PublicStoreVariant>? Variants = null,
    // v2.8.2: متغيّر العرض الثانوي.
    string SecondaryUnitSymbol = "",
    decimal SecondaryUnitFactor = 0m,
    decimal? SecondaryPrice = null);

public sealed record PublicStoreCategory(Guid Id, string Name, int Count);

public sealed record PublicStorePage(
    PublicShopDto Shop,
    IReadOnlyList<PublicStoreCategory> Categories,
    IReadOnlyList<PublicStoreProduct> Products,
    int Total,
    int Page,
    int PageSize);
