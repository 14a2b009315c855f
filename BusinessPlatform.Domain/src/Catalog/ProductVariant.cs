using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Catalog;

public class ProductVariant : TenantSoftDeleteEntity
{
    /// <summary>
    /// A variant always belongs to one base product.
    /// </summary>
    public Guid ProductId { get; set; }
    public Product Product { get; set; } = null!;
    public string? Sku { get; set; }
    public string? VariantName { get; set; }

    /// <summary>JSON object of attribute name → value, e.g. { "size": "9", "color": "Yellow" }.</summary>
    public string AttributesJson { get; set; } = "{}";

    /// <summary>
    /// Null overrides fall back to the product's own values; a non-null one replaces that single
    /// value for this variant.
    /// </summary>
    public decimal? PriceOverride { get; set; }

    /// <summary>When <see cref="PriceOverride"/> was last CHANGED — the variant's counterpart of
    /// <see cref="Product.SalePriceChangedAtUtc"/>.</summary>
    public DateTimeOffset? PriceChangedAtUtc { get; set; }
    /// <summary>
    /// Each override is independent of the others, so one variant can override MRP alone.
    /// </summary>
    public decimal? MrpOverride { get; set; }
    public decimal? WholesalePriceOverride { get; set; }
    public decimal? CostPriceOverride { get; set; }
    public decimal? ReorderLevelOverride { get; set; }

    /// <summary>Optional secondary-unit price override for THIS variant; null = no override.</summary>
    public decimal? SecondaryPriceOverride { get; set; }

    /// <summary>
    /// Inactive variants stay linked to the product and are kept separate from soft delete.
    /// </summary>
    public bool IsActive { get; set; } = true;
}
