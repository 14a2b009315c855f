using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Inventory;

/// <summary>
/// An append-only stock event — the audit ledger and the FIFO/moving-average
/// cost source. "Current stock" is NEVER read from this table. Signed:
/// positive quantities are inflows, negative quantities are outflows.
/// Tenant-scoped.
///
/// <para><see cref="RunningValue"/>/<see cref="RunningQty"/> hold the cell's
/// quantity and value at write time.</para>
/// </summary>
public class StockMovement : TenantEntity
{
    /// <summary>
    /// These fields name the same cell a StockBalance row keys on.
    /// </summary>
    public Guid ProductId { get; set; }
    public Guid? VariantId { get; set; }
    public Guid WarehouseId { get; set; }
    /// <summary>
    /// Matches StockBalance.BatchNo for the cell this movement touches.
    /// </summary>
    public string BatchNo { get; set; } = null!;
    public DateOnly ReceivedOn { get; set; }
    public DateOnly? ExpiryDate { get; set; }

    /// <summary>
    /// The event kind; QtyBaseDelta's sign says direction.
    /// </summary>
    public StockMovementType MovementType { get; set; }
    /// <summary>Positive = inflow, negative = outflow — the claim path and FIFO depend on the sign.</summary>
    public decimal QtyBaseDelta { get; set; }
    /// <summary>Unit cost at write time.</summary>
    public decimal UnitCost { get; set; }
    /// <summary>Cell qty AFTER this action.</summary>
    public decimal RunningQty { get; set; }
    /// <summary>Cell value (qty × mac) AFTER this action.</summary>
    public decimal RunningValue { get; set; }

    /// <summary>When the movement happened.</summary>
    public DateTimeOffset OccurredAtUtc { get; set; }

    /// <summary>Originating document TYPE — <see cref="AllocationTargetType"/>
    /// doubles as the source-document enum. Null = legacy.</summary>
    public AllocationTargetType? SourceDocumentType { get; set; }

    /// <summary>The originating document's primary key (the invoice / return / transfer /
    /// adjustment id).</summary>
    public Guid? SourceDocumentId { get; set; }

    /// <summary>Per-line discriminator within <see cref="SourceDocumentId"/>; used to
    /// disambiguate same-batch allocations on the same document.</summary>
    public Guid? SourceLineId { get; set; }

    /// <summary>
    /// Free text for the event.
    /// </summary>
    public string? Note { get; set; }
}
