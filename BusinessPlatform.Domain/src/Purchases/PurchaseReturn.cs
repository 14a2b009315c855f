using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Purchases;

/// <summary>
/// Reverse of a purchase: the goods go back to the supplier, reducing stock,
/// the supplier payable and the original's paid/credit state.
/// </summary>
public class PurchaseReturn : TenantEntity, ICancelStamped
{
    public Guid? CancelledByUserId { get; set; }
    public DateTimeOffset? CancelledAtUtc { get; set; }
    public Guid? BranchId { get; set; }
    public string Number { get; set; } = null!;
    public Guid PartyId { get; set; }       // supplier
    public Guid WarehouseId { get; set; }   // where the goods come back from
    /// <summary>
    /// The original bill this return reverses; null when the returned goods have
    /// no purchase bill behind them.
    /// </summary>
    public Guid? PurchaseId { get; set; }
    public DateOnly Date { get; set; }
    public decimal SubTotal { get; set; }
    public decimal TaxTotal { get; set; }
    /// <summary>
    /// A return is confirmed on creation, so it affects stock and balances immediately.
    /// </summary>
    public DocumentStatus Status { get; set; } = DocumentStatus.Confirmed;
    public decimal GrandTotal { get; set; }
    public string? Notes { get; set; }
    /// <summary>Where the refund lands when this return is settled at the counter.
    /// Null = the supplier bill carries the return and nothing is settled now.</summary>
    public Guid? RefundAccountId { get; set; }
    /// <summary>
    /// The part of <see cref="GrandTotal"/> refunded in cash, and the part settled
    /// against the bill.
    /// </summary>
    public decimal? CashRefunded { get; set; }
    public decimal? SettledOnBill { get; set; }
    /// <summary>Client-generated idempotency key for the reconnect queue.</summary>
    public Guid? ClientRef { get; set; }

    public ICollection<PurchaseReturnLine> Lines { get; set; } = new List<PurchaseReturnLine>();
}

public class PurchaseReturnLine : TenantEntity
{
    public Guid PurchaseReturnId { get; set; }
    public PurchaseReturn PurchaseReturn { get; set; } = null!;

    public Guid ProductId { get; set; }
    public Guid? VariantId { get; set; }
    public Guid UnitId { get; set; }
    public string? BatchNo { get; set; }
    public decimal Qty { get; set; }
    public decimal QtyBase { get; set; }
    public decimal Rate { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal LineTotal { get; set; }
    public int LineNo { get; set; }

    /// <summary>Container reconciliation: how many units are returned at the container value
    /// (0 = a plain goods return).</summary>
    public decimal ContainerQty { get; set; }
    public decimal ContainerValue { get; set; }
}
