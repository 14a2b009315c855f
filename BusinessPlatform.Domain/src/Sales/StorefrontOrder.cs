using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Sales;

/// <summary>
/// An order placed on the public storefront. The shop confirms it, then bills
/// it directly (<see cref="SalesInvoiceId"/>) or through a quotation.
/// </summary>
public class StorefrontOrder : TenantEntity
{
    public string Number { get; set; } = null!;
    public Guid PartyId { get; set; }
    public string Phone { get; set; } = null!;
    public DateOnly Date { get; set; }
    public StorefrontOrderStatus Status { get; set; }
    public DateTimeOffset? StatusChangedAtUtc { get; set; }
    public string? Note { get; set; }
    public string? DeliveryAddress { get; set; }

    public decimal SubTotal { get; set; }
    public decimal DeliveryCharge { get; set; }
    /// <summary>Merchant promotion discount.</summary>
    public decimal DiscountAmount { get; set; }
    public string? CouponCode { get; set; }
    public decimal CouponDiscount { get; set; }
    public decimal OtherCharge { get; set; }
    public string? OtherChargeLabel { get; set; }
    public decimal? TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal Total { get; set; }
    public bool UseRewardPoints { get; set; }

    public Guid? QuotationId { get; set; }
    public Guid? SalesInvoiceId { get; set; }

    public ICollection<StorefrontOrderLine> Lines { get; set; } = new List<StorefrontOrderLine>();
}

/// <summary>One line of a storefront order; names are snapshots taken when ordered.</summary>
public class StorefrontOrderLine : TenantEntity
{
    public Guid StorefrontOrderId { get; set; }
    public Guid ProductId { get; set; }
    public Guid? VariantId { get; set; }
    public string ProductName { get; set; } = null!;
    public string? VariantName { get; set; }
    public string? UnitSymbol { get; set; }
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    /// <summary>Quantity and rate in the product's secondary unit, when ordered in it.</summary>
    public decimal? SecondaryQty { get; set; }
    public decimal? SecondaryRate { get; set; }
    public decimal LineTotal { get; set; }
}
