using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Inventory;

/// <summary>
/// A physical-count / count-correction / return-recovery document — signed
/// stock deltas (gain or loss) routed through the same cell+movement seam the
/// inflow paths use. One draft→confirm shape.
/// </summary>
public class StockAdjustment : TenantEntity
{
    /// <summary>
    /// The document number for the adjustment.
    /// </summary>
    public string Number { get; set; } = null!;
    /// <summary>
    /// All lines apply to this one warehouse.
    /// </summary>
    public Guid WarehouseId { get; set; }
    public DateOnly Date { get; set; }
    public AdjustmentReason Reason { get; set; }
    /// <summary>
    /// Draft lines do not move stock; only confirming applies the deltas.
    /// </summary>
    public DocumentStatus Status { get; set; }
    public string? Note { get; set; }
    /// <summary>Set when a confirmed Correction nets this adjustment back out — stamped on both sides.</summary>
    public Guid? ReversesAdjustmentId { get; set; }
    /// <summary>
    /// The reverse link; set on the original when a Correction nets it out.
    /// </summary>
    public Guid? ReversedByAdjustmentId { get; set; }
    /// <summary>
    /// Each line carries its own signed delta and unit cost.
    /// </summary>
    public ICollection<StockAdjustmentLine> Lines { get; set; } = new List<StockAdjustmentLine>();

    /// <summary>Cross-device idempotency key.</summary>
    public Guid? ClientRef { get; set; }
}

/// <summary>
/// One signed delta line. <see cref="VariantId"/> is carried as product
/// identity. Non-batch lines set only product (+ variant).
/// </summary>
public class StockAdjustmentLine : TenantEntity
{
    /// <summary>
    /// Lines belong to a single adjustment header.
    /// </summary>
    public Guid StockAdjustmentId { get; set; }
    public StockAdjustment StockAdjustment { get; set; } = null!;
    /// <summary>
    /// Product and optional variant identify the item a delta applies to.
    /// </summary>
    public Guid ProductId { get; set; }
    /// <summary>
    /// Null when the product has no variants.
    /// </summary>
    public Guid? VariantId { get; set; }
    /// <summary>The batch identity on batch-tracked lines; null otherwise.</summary>
    public string? BatchNo { get; set; }
    /// <summary>
    /// Signed: positive is a gain, negative a loss.
    /// </summary>
    public decimal QtyBaseDelta { get; set; }
    /// <summary>0 on negative deltas; &gt; 0 on positive ones.</summary>
    public decimal UnitCost { get; set; }
}
