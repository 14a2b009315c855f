using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Inventory;

/// <summary>
/// A branch/godown-to-branch/godown stock move — header for the transfer-out
/// and receive-in documents.
/// </summary>
public class StockTransfer : TenantEntity
{
    /// <summary>
    /// The document number shared by the out and in sides.
    /// </summary>
    public string Number { get; set; } = null!;
    /// <summary>
    /// Stock leaves From on the out confirm and arrives at To on receive.
    /// </summary>
    public Guid FromWarehouseId { get; set; }
    public Guid ToWarehouseId { get; set; }
    public DateOnly Date { get; set; }
    /// <summary>
    /// Status tracks the out and receive steps of the move.
    /// </summary>
    public TransferStatus Status { get; set; }
    /// <summary>
    /// Free text on the header.
    /// </summary>
    public string? Note { get; set; }
    /// <summary>Short-close timestamp; null = open.</summary>
    public DateTimeOffset? ClosedAtUtc { get; set; }
    /// <summary>The short-closing user, when the transfer was short-closed.</summary>
    public Guid? ClosedByUserId { get; set; }
    /// <summary>Optional close annotation.</summary>
    public string? CloseNote { get; set; }
    /// <summary>
    /// Each line carries sent, received and damaged quantities.
    /// </summary>
    public ICollection<StockTransferLine> Lines { get; set; } = new List<StockTransferLine>();
}

/// <summary>
/// A transfer line: <see cref="QtyBase"/> leaves the source warehouse on the
/// out confirm; the receive-in side records
/// <see cref="ReceivedQtyBase"/>/<see cref="DamagedQtyBase"/>.
/// </summary>
public class StockTransferLine : TenantEntity
{
    /// <summary>
    /// Lines belong to one transfer header.
    /// </summary>
    public Guid StockTransferId { get; set; }
    public StockTransfer StockTransfer { get; set; } = null!;
    /// <summary>
    /// Product and optional variant of the moved item.
    /// </summary>
    public Guid ProductId { get; set; }
    public Guid? VariantId { get; set; }
    /// <summary>
    /// Null for lines that are not batch-tracked.
    /// </summary>
    public string? BatchNo { get; set; }
    /// <summary>Confirmed-out quantity — leaves source on the out confirm.</summary>
    public decimal QtyBase { get; set; }
    /// <summary>
    /// Cost per base unit at the out confirm.
    /// </summary>
    public decimal UnitCost { get; set; }
    /// <summary>
    /// CostAmount is QtyBase × UnitCost, e.g. 10 × 25 = 250.
    /// </summary>
    public decimal CostAmount { get; set; }
    /// <summary>Quantity received at the destination.</summary>
    public decimal ReceivedQtyBase { get; set; }
    /// <summary>Quantity received damaged at the destination.</summary>
    public decimal DamagedQtyBase { get; set; }
}
