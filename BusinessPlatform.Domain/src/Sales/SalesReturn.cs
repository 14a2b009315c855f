using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Sales;

/// <summary>
/// Reverse of a sale: the goods come back from the customer, raising stock and
/// reducing the receivable and the original's paid/credit state.
/// </summary>
public class SalesReturn : TenantEntity, ICancelStamped
{
    public Guid? CancelledByUserId { get; set; }
    public DateTimeOffset? CancelledAtUtc { get; set; }
    public Guid? BranchId { get; set; }
    public Guid? ShiftId { get; set; }
    public string Number { get; set; } = null!;
    public Guid PartyId { get; set; }
    /// <summary>Where the goods come back into.</summary>
    public Guid WarehouseId { get; set; }
    /// <summary>The invoice this return reverses; null for a return without a bill.</summary>
    public Guid? SalesInvoiceId { get; set; }
    /// <summary>The new sale of an exchange this return is part of.</summary>
    public Guid? ExchangeInvoiceId { get; set; }
    public Guid? SalesPersonId { get; set; }
    public DateOnly Date { get; set; }
    /// <summary>A return is confirmed on creation, so it affects stock and balances immediately.</summary>
    public DocumentStatus Status { get; set; } = DocumentStatus.Confirmed;
    public decimal SubTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    /// <summary>Value of the goods returned, before any deduction.</summary>
    public decimal GoodsTotal { get; set; }
    public decimal CogsTotal { get; set; }
    public string? Notes { get; set; }
    /// <summary>Where the refund leaves from when this return is settled at the counter.</summary>
    public Guid? RefundAccountId { get; set; }
    /// <summary>
    /// How <see cref="GrandTotal"/> was settled: the goods accrual reversed (credit note), the
    /// cash handed back, and the cash-back reward this return freed.
    /// </summary>
    public decimal? CreditNoteTotal { get; set; }
    public decimal? CashRefunded { get; set; }
    public decimal? RewardRestored { get; set; }
    /// <summary>The part of the original bill's coupon discount this return takes back.</summary>
    public decimal CouponReversed { get; set; }
    /// <summary>Client-generated idempotency key for the reconnect queue.</summary>
    public Guid? ClientRef { get; set; }

    public ICollection<SalesReturnLine> Lines { get; set; } = new List<SalesReturnLine>();
}

public class SalesReturnLine : TenantEntity
{
    public Guid SalesReturnId { get; set; }
    public SalesReturn SalesReturn { get; set; } = null!;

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
    public decimal CogsAmount { get; set; }
    public int LineNo { get; set; }

    /// <summary>Container reconciliation: units returned at the container value.</summary>
    public decimal ContainerQty { get; set; }
    public decimal ContainerValue { get; set; }
}
