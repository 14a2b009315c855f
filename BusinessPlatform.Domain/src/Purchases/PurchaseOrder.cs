/*
 * Purchase order header and its lines: the order carries supplier, dates, status and totals, and
 * each line links back to it by id and by navigation. Nothing here computes the totals from the
 * lines.
 */
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Purchases;

/// <summary>
/// A planning document — no stock, no party balance. Statuses live on <see cref="DocumentStatus"/>.
/// </summary>
public class PurchaseOrder : TenantEntity
{
    public string Number { get; set; } = null!;
    public Guid PartyId { get; set; }                 // supplier
    public DateOnly Date { get; set; }
    public DateOnly? ExpectedDate { get; set; }
    /// <summary>
    /// New orders start as Draft, whereas Purchase defaults to Confirmed.
    /// </summary>
    public DocumentStatus Status { get; set; } = DocumentStatus.Draft;
    public decimal SubTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public string? Notes { get; set; }

    public ICollection<PurchaseOrderLine> Lines { get; set; } = new List<PurchaseOrderLine>();
}

public class PurchaseOrderLine : TenantEntity
{
    /// <summary>
    /// Keep this id and the PurchaseOrder navigation pointing at the same order.
    /// </summary>
    public Guid PurchaseOrderId { get; set; }
    public PurchaseOrder PurchaseOrder { get; set; } = null!;

    public Guid ProductId { get; set; }
    public Guid? VariantId { get; set; }
    public Guid UnitId { get; set; }
    public decimal Qty { get; set; }
    public decimal QtyBase { get; set; }
    public decimal Rate { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal LineTotal { get; set; }
    public int LineNo { get; set; }
}
