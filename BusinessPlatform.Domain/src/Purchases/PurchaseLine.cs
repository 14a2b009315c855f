using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Purchases;

/// <summary>
/// Supplier-bill line. <see cref="LandedUnitCost"/> is stamped at confirm by
/// distribution of purchase-level charges.
/// </summary>
public class PurchaseLine : TenantEntity
{
    public Guid PurchaseId { get; set; }
    public Purchase Purchase { get; set; } = null!;

    public Guid ProductId { get; set; }
    public Guid? VariantId { get; set; }
    public Guid UnitId { get; set; }
    public string? BatchNo { get; set; }
    public DateOnly? MfgDate { get; set; }
    public DateOnly? ExpiryDate { get; set; }

    public decimal Qty { get; set; }
    /// <summary>
    /// FreeQty is received at no cost. It adds stock but not value.
    /// </summary>
    public decimal FreeQty { get; set; }
    public decimal QtyBase { get; set; }
    public decimal Rate { get; set; }
    /// <summary>
    /// LandedUnitCost is Rate plus this line's share of freight and charges. Do not use it before
    /// confirm, because it is zero until then.
    /// </summary>
    public decimal LandedUnitCost { get; set; }

    public decimal DiscountAmount { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal LineTotal { get; set; }
    public int LineNo { get; set; }

    /// <summary>Container reconciliation: how many units were charged at the container value.</summary>
    public decimal ContainerQty { get; set; }
    public decimal ContainerValue { get; set; }
}
