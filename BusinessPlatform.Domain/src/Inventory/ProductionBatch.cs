using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Inventory;

/// <summary>
/// A production run: a recipe consumes stock at <see cref="WarehouseId"/> (cost
/// captured at consume time) and produces a stock-in of the recipe product
/// carrying that captured cost.
/// </summary>
public class ProductionBatch : TenantEntity, ICancelStamped
{
    /// <summary>
    /// The production document number.
    /// </summary>
    public string Number { get; set; } = null!;
    /// <summary>
    /// The business date of the run.
    /// </summary>
    public DateOnly Date { get; set; }
    /// <summary>The warehouse where stock is consumed (ingredients) and then deposited (output).</summary>
    public Guid WarehouseId { get; set; }
    /// <summary>Production station; null = company-level warehouse.</summary>
    public Guid? BranchId { get; set; }
    /// <summary>The Product (or Variant product) being produced.</summary>
    public Guid ProductId { get; set; }
    /// <summary>
    /// Null when the output product has no variants.
    /// </summary>
    public Guid? VariantId { get; set; }
    /// <summary>Total base units produced by this batch.</summary>
    public decimal QtyBase { get; set; }
    /// <summary>The output batch number (batch tracking).</summary>
    public string? BatchNo { get; set; }
    /// <summary>The output expiry date.</summary>
    public DateOnly? ExpiryDate { get; set; }
    /// <summary>Total ingredient value consumed (QtyBase × MAC per consumed bucket).</summary>
    public decimal IngredientCost { get; set; }
    /// <summary>Non-ingredient additions (packing/labour) baked into the output unit cost.</summary>
    public decimal OtherCost { get; set; }
    /// <summary>The ledger account the other cost is booked against (null = plain cost).</summary>
    public Guid? OtherCostAccountId { get; set; }
    /// <summary>
    /// Itemized non-ingredient costs — a JSON array <c>[{"name","account","amount"}]</c> persisted verbatim so a reopened/audited batch shows each expense, not just the single-account <see cref="OtherCost"/> total (the scalar stays the financial source of truth). <c>null</c> = no itemized breakdown recorded.
    /// </summary>
    public string? OtherCostsJson { get; set; }
    /// <summary>
    /// Optional alternate output value, used to back out a UnitCost; when zero the
    /// planner falls back to the fair share.
    /// </summary>
    public decimal OutputValue { get; set; }
    /// <summary>
    /// The priced UnitCost baked into the output's MAC (ingredient cost +
    /// other cost): the batch UnitCost = total cost / total output qty.
    /// </summary>
    public decimal UnitCost { get; set; }
    /// <summary>Free text — shown in the labels/slip and history.</summary>
    public string? Note { get; set; }

    /// <summary>Cross-device idempotency key.</summary>
    public Guid? ClientRef { get; set; }
    /// <summary>Cancel reason, null unless cancelled.</summary>
    public string? CancelNote { get; set; }
    /// <summary>Who cancelled the batch.</summary>
    public Guid? CancelledByUserId { get; set; }
    /// <summary>When the batch was cancelled.</summary>
    public DateTimeOffset? CancelledAtUtc { get; set; }
    /// <summary>
    /// Cancelled batches keep their rows; the cancel fields say who and when.
    /// </summary>
    public DocumentStatus Status { get; set; } = DocumentStatus.Confirmed;

    /// <summary>
    /// Consumed ingredient cells; their Value adds up to IngredientCost.
    /// </summary>
    public ICollection<ProductionBatchLine> Lines { get; set; } = new List<ProductionBatchLine>();
    /// <summary>
    /// Outputs split the total cost by SharePercent, or equally when it is null.
    /// </summary>
    public ICollection<ProductionBatchOutput> Outputs { get; set; } = new List<ProductionBatchOutput>();
}

/// <summary>
/// One Production output row: a product produced at a variant.
/// <see cref="SharePercent"/> null = equal split.
/// </summary>
public class ProductionBatchOutput : TenantEntity
{
    /// <summary>
    /// Outputs belong to one production batch.
    /// </summary>
    public Guid ProductionBatchId { get; set; }
    public ProductionBatch ProductionBatch { get; set; } = null!;
    /// <summary>
    /// Product and optional variant produced on this row.
    /// </summary>
    public Guid ProductId { get; set; }
    /// <summary>
    /// Null when the output product has no variants.
    /// </summary>
    public Guid? VariantId { get; set; }
    /// <summary>
    /// The base quantity this output row adds to stock.
    /// </summary>
    public decimal QtyBase { get; set; }
    /// <summary>Cost share this row should take; null = equal split.</summary>
    public decimal? SharePercent { get; set; }
    /// <summary>Per-output batch number; null falls back to the header's.</summary>
    public string? BatchNo { get; set; }
    /// <summary>Per-output expiry; null falls back to the header's.</summary>
    public DateOnly? ExpiryDate { get; set; }
    /// <summary>Per-base-unit cost this output's MAC was baked with.</summary>
    public decimal UnitCost { get; set; }
    /// <summary>Total value of this output's resolved qty.</summary>
    public decimal Value { get; set; }
}

/// <summary>
/// One ingredient consumption row. Each row is a concrete
/// (product, variant, batch cell).
/// </summary>
public class ProductionBatchLine : TenantEntity
{
    /// <summary>
    /// Consumption rows belong to one production batch.
    /// </summary>
    public Guid ProductionBatchId { get; set; }
    public ProductionBatch ProductionBatch { get; set; } = null!;

    /// <summary>The physical grain: product + variant + batch cell for stock/cost/name resolution.</summary>
    public Guid ProductId { get; set; }
    /// <summary>
    /// Null when the ingredient has no variants.
    /// </summary>
    public Guid? VariantId { get; set; }

    /// <summary>The batch cell identity.</summary>
    public string? BatchNo { get; set; }
    /// <summary>
    /// Together with BatchNo these name the consumed cell.
    /// </summary>
    public DateOnly? ReceivedOn { get; set; }
    /// <summary>
    /// Null when the consumed cell had no expiry.
    /// </summary>
    public DateOnly? ExpiryDate { get; set; }
    /// <summary>Snapshot: how much of this cell was consumed.</summary>
    public decimal QtyBase { get; set; }

    /// <summary>Snapshot: moving-average cost per base unit at consumption time.</summary>
    public decimal UnitCost { get; set; }
    /// <summary>
    /// Value is QtyBase × UnitCost, e.g. 3 × 40 = 120.
    /// </summary>
    public decimal Value { get; set; }
}
