using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Services;

/// <summary>One stock item a service uses up each time it is sold (its recipe line).</summary>
public class ServiceConsumable : TenantEntity
{
    public Guid ServiceProductId { get; set; }
    public Product ServiceProduct { get; set; } = null!;
    public Guid ComponentProductId { get; set; }
    public Guid? ComponentVariantId { get; set; }
    /// <summary>Quantity of the component, in its base unit, per unit of the service.</summary>
    public decimal Qty { get; set; }
}
