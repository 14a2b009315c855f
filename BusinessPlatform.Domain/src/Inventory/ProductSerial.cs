using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Inventory;

/// <summary>
/// <para><b>Correctness model:</b> quantity source of truth is <c>stock_balances</c>.
/// <c>Status</c> IS the sale state — <c>Sold</c> requires <c>SalesInvoiceId</c>, and
/// the reservation predicate <c>Status = Available AND SalesInvoiceId IS NULL</c> means
/// the first to commit wins: it physically transitions <c>Available→Sold</c>, so the
/// second predicate-UPDATE matches 0 rows and loses. Per-customer history is the
/// indexed join of <c>sales_invoice_lines.ProductSerialId</c> to <c>product_serials.Id</c>.</para>
/// </summary>
public class ProductSerial : TenantEntity
{
    /// <summary>
    /// Product and optional variant the serial unit belongs to.
    /// </summary>
    public Guid ProductId { get; set; }
    public Guid? VariantId { get; set; }
    /// <summary>
    /// Null when the unit currently has no warehouse.
    /// </summary>
    public Guid? WarehouseId { get; set; }
    /// <summary>
    /// Required serial text; Serial2 is an optional second one.
    /// </summary>
    public string Serial { get; set; } = null!;
    /// <summary>Persisted second serial slot; an empty/whitespace value normalizes to NULL in the repository.</summary>
    public string? Serial2 { get; set; }
    /// <summary>
    /// Null when no cost was captured for this unit.
    /// </summary>
    public decimal? UnitCost { get; set; }
    /// <summary>
    /// A Sold serial must carry SalesInvoiceId; the reservation UPDATE matches only Available rows
    /// with no invoice.
    /// </summary>
    public SerialStatus Status { get; set; }
    /// <summary>
    /// The date the unit came into stock.
    /// </summary>
    public DateOnly ReceivedOn { get; set; }

    /// <summary>
    /// Each of these ids links the unit to the document that last moved it.
    /// </summary>
    public Guid? PurchaseId { get; set; }
    public Guid? AdjustmentId { get; set; }
    /// <summary>
    /// Set together with the Available→Sold transition and checked by the reservation predicate.
    /// </summary>
    public Guid? SalesInvoiceId { get; set; }
    /// <summary>
    /// The line within SalesInvoiceId that sold this unit.
    /// </summary>
    public Guid? SalesInvoiceLineId { get; set; }
    /// <summary>
    /// Set when the unit went back to the supplier.
    /// </summary>
    public Guid? PurchaseReturnId { get; set; }
    /// <summary>
    /// Set when the unit moved between warehouses.
    /// </summary>
    public Guid? TransferId { get; set; }

    /// <summary>Set when this serial came back via a SalesReturn. Null on every other inflow.</summary>
    public Guid? SalesReturnId { get; set; }

    // Jewellery: per-unit jewellery detail CAPTURED on the serial at inflow time (a
    // purchase line) and carried onto the slip at sale. All nullable: a non-jewellery
    // unit, or any unit captured before this existed, simply has none (slip falls back
    // to the line-level/default treatment).
    /// <summary>Unit weight in roti (the tenant-configured weight unit); null when absent / non-jewellery.</summary>
    public decimal? WeightRoti { get; set; }
    /// <summary>This unit's karat/purity (e.g. 21 / 18 / 14); null when absent.</summary>
    public string? Karat { get; set; }
    /// <summary>This unit's making charge basis; null when absent.</summary>
    public MakingType? MakingType { get; set; }
    /// <summary>The making-charge value, per the unit's <see cref="MakingType"/>; null when absent.</summary>
    public decimal? MakingValue { get; set; }
    /// <summary>Per-unit extra charge carried with the serial; defaults to 0.</summary>
    public decimal ExtraCharge { get; set; }
}
