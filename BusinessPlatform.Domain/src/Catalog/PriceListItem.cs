/*
 * One price within a price list for a product in a given unit, optionally narrowed to one variant.
 */
using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Catalog;

public class PriceListItem : TenantEntity
{
    public Guid PriceListId { get; set; }
    public PriceList PriceList { get; set; } = null!;
    public Guid ProductId { get; set; }
    public Guid? VariantId { get; set; }
    public Guid UnitId { get; set; }
    public decimal Price { get; set; }
}
