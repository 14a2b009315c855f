using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Inventory;

/// <summary>
/// One batch bucket's current on-hand at one warehouse, in the product's base
/// unit. Rows persist at zero balance to preserve batch identity.
/// </summary>
public class StockBalance : TenantEntity
{
    /// <summary>
    /// One row per product, variant, warehouse and batch.
    /// </summary>
    public Guid ProductId { get; set; }
    /// <summary>
    /// Null when the product has no variants.
    /// </summary>
    public Guid? VariantId { get; set; }
    public Guid WarehouseId { get; set; }
    /// <summary>Batch identity. Default batching: <see cref="ReceivedOn"/>.
    /// Production: the batch number. Direct Stock In: user-supplied or defaulted.</summary>
    public string BatchNo { get; set; } = null!;
    /// <summary>
    /// Part of the batch identity and, by default, the batch number itself.
    /// </summary>
    public DateOnly ReceivedOn { get; set; }
    /// <summary>
    /// Null when the batch has no expiry.
    /// </summary>
    public DateOnly? ExpiryDate { get; set; }
    /// <summary>
    /// In base units; may be zero while the row is kept.
    /// </summary>
    public decimal QtyBase { get; set; }
    /// <summary>Weighted mean cost per base unit, recomputed on every inflow with a unit cost.</summary>
    public decimal MovingAvgCost { get; set; }
}
