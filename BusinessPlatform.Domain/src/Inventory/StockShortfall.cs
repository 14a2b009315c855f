using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Inventory;

/// <summary>
/// One rejected-but-recorded sale line — the gap between daily sales and
/// stock. A row lives exactly as long as its source line stays rejected.
/// Grouped by <c>(SalesInvoiceId, Source)</c> at the page layer.
/// </summary>
public class StockShortfall : TenantEntity
{
    /// <summary>Parent document id — the sales group key (invoice/return).</summary>
    public Guid SalesInvoiceId { get; set; }
    /// <summary>
    /// Line identity; the row lives only while this line stays rejected.
    /// </summary>
    public Guid SalesInvoiceLineId { get; set; }
    /// <summary>Carried for the report's Product/Var./Warehouse/Qty columns.</summary>
    public Guid ProductId { get; set; }
    /// <summary>
    /// Null when the product has no variants.
    /// </summary>
    public Guid? VariantId { get; set; }
    /// <summary>
    /// The warehouse the rejected line would have drawn from.
    /// </summary>
    public Guid WarehouseId { get; set; }
    /// <summary>The line's base quantity.</summary>
    public decimal QtyBase { get; set; }
    /// <summary>Frozen MAC at record time; Amount = QtyBase × UnitCost computed at read.</summary>
    public decimal UnitCost { get; set; }
    /// <summary>From the parent document — the date anchor.</summary>
    public DateOnly OccurredOn { get; set; }
    /// <summary>
    /// ShortfallSource pairs with SalesInvoiceId as the group key, separating invoice from return
    /// rows.
    /// </summary>
    public ShortfallSource Source { get; set; }

    /// <summary>When and by whom the shortfall was reviewed.</summary>
    public DateTimeOffset? ReviewedAtUtc { get; set; }
    /// <summary>
    /// Both review fields are null until reviewed, then set together.
    /// </summary>
    public Guid? ReviewedByUserId { get; set; }
}
