using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Catalog;

public class ProductUnit : TenantEntity
{
    /// <summary>
    /// One row per unit a product can be traded in.
    /// </summary>
    public Guid ProductId { get; set; }
    public Product Product { get; set; } = null!;
    public Guid UnitId { get; set; }

    /// <summary>1 of this unit = ConversionToBase of the product's base unit.</summary>
    public decimal ConversionToBase { get; set; } = 1m;

    /// <summary>Unit-specific retail price; null falls back to the price list / product base price.</summary>
    public decimal? SalePrice { get; set; }

    /// <summary>
    /// Flags for the base unit and the default units for buying and selling.
    /// </summary>
    public bool IsBaseUnit { get; set; }
    public bool IsPurchaseDefault { get; set; }
    public bool IsSaleDefault { get; set; }
}
