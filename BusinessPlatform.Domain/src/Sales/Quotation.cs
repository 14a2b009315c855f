using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Sales;

/// <summary>
/// A price offer to a customer — no stock, no party balance, until it is
/// converted into an invoice.
/// </summary>
public class Quotation : TenantEntity
{
    public Guid? BranchId { get; set; }
    /// <summary>The store the goods would leave from (a van SR sees only their van's).</summary>
    public Guid? WarehouseId { get; set; }
    public string Number { get; set; } = null!;
    public Guid PartyId { get; set; }
    public DateOnly Date { get; set; }
    public DateOnly? ValidUntil { get; set; }
    public DocumentStatus Status { get; set; } = DocumentStatus.Draft;
    public bool IsWholesale { get; set; }
    public Guid? SalesPersonId { get; set; }
    /// <summary>The storefront order this quotation was raised from.</summary>
    public Guid? StorefrontOrderId { get; set; }

    public decimal SubTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal ChargesTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal RoundOff { get; set; }
    public decimal GrandTotal { get; set; }
    public string? Notes { get; set; }

    public ICollection<QuotationLine> Lines { get; set; } = new List<QuotationLine>();
    public ICollection<QuotationCharge> Charges { get; set; } = new List<QuotationCharge>();
}

public class QuotationLine : TenantEntity
{
    public Guid QuotationId { get; set; }
    public Quotation Quotation { get; set; } = null!;

    public Guid ProductId { get; set; }
    public Guid? VariantId { get; set; }
    public Guid UnitId { get; set; }
    public decimal Qty { get; set; }
    public decimal QtyBase { get; set; }
    public decimal Rate { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal LineSubTotal { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal LineTotal { get; set; }
    public int LineNo { get; set; }
}

/// <summary>A labelled extra charge on a quotation — a snapshot, tied to no product.</summary>
public class QuotationCharge : TenantEntity
{
    public Guid QuotationId { get; set; }
    public string Label { get; set; } = null!;
    public decimal Amount { get; set; }
}
