using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Sales;

/// <summary>
/// Invoice line. <see cref="CogsAmount"/> is stamped at confirm from the stock
/// cost of the goods sold.
/// </summary>
public class SalesInvoiceLine : TenantEntity
{
    public Guid SalesInvoiceId { get; set; }
    public SalesInvoice SalesInvoice { get; set; } = null!;

    public Guid ProductId { get; set; }
    public Guid? VariantId { get; set; }
    public Guid UnitId { get; set; }
    public string? BatchNo { get; set; }

    public decimal Qty { get; set; }
    public decimal QtyBase { get; set; }
    public decimal Rate { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal DiscountAmount { get; set; }
    /// <summary>Qty × Rate less the line discount, before tax.</summary>
    public decimal LineSubTotal { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal LineTotal { get; set; }
    public decimal CogsAmount { get; set; }
    public int LineNo { get; set; }
    public string? Note { get; set; }

    // Service provider commission
    public Guid? ServiceProviderId { get; set; }
    public decimal? CommissionPercent { get; set; }
    public decimal CommissionAmount { get; set; }
    // Referrer commission (denormalised from the invoice for the filtered index)
    public Guid? ReferrerId { get; set; }
    public decimal ReferrerCommissionPercent { get; set; }
    public decimal ReferrerCommission { get; set; }

    /// <summary>Container reconciliation: units charged at the container value.</summary>
    public decimal ContainerQty { get; set; }
    public decimal ContainerValue { get; set; }

    /// <summary>The consignment lot the goods came from, and the consignor's share of the line.</summary>
    public Guid? ConsignmentLotId { get; set; }
    public decimal ConsignmentAmount { get; set; }

    /// <summary>A prepaid pack redeemed by this line, and the value it covered.</summary>
    public Guid? RedeemedPackId { get; set; }
    public decimal PackAmount { get; set; }

    // Jewellery
    public decimal? GoldWeightRoti { get; set; }
    public string? GoldKarat { get; set; }
    public decimal? GoldRatePerVori { get; set; }
    public decimal GoldValue { get; set; }
    public MakingType? MakingType { get; set; }
    public decimal? MakingValue { get; set; }
    public decimal MakingAmount { get; set; }
    public decimal ExtraCharge { get; set; }
}
