using BusinessPlatform.Domain.Common;
namespace BusinessPlatform.Domain.Hardware;

/// <summary>
/// A hardware online order. Intentionally NOT tenant-scoped: the order is created by a
/// customer on the public storefront, so it carries no BusinessId.
/// </summary>
public class HardwareOrder : AuditableEntity
{
    /// <summary>Admin-facing serial number.</summary>
    public long Number { get; set; }

    /// <summary>
    /// Status and the timestamps below move together; each *AtUtc is stamped when the order reaches
    /// that stage and stays null until then.
    /// </summary>
    public HardwareOrderStatus Status { get; set; }

    public string CustomerName { get; set; } = default!;
    public string CustomerPhone { get; set; } = default!;
    public string? CustomerEmail { get; set; }
    public string Address { get; set; } = default!;

    public string District { get; set; } = default!;
    public bool InsideDhaka { get; set; }
    public string? Note { get; set; }

    public HardwarePaymentOption PaymentOption { get; set; }
    /// <summary>
    /// Every money field on the order is in this currency; no other currency field exists, so all
    /// totals share it.
    /// </summary>
    public string CurrencyCode { get; set; } = "BDT";

    /// <summary>
    /// Money is held as decimal so totals add up exactly, with no binary rounding drift.
    /// </summary>
    public decimal Subtotal { get; set; }
    public decimal DeliveryCharge { get; set; }
    public decimal Total { get; set; }
    /// <summary>
    /// The amount asked up front; the rest is carried in BalanceOnDelivery and collected when the
    /// order is handed over.
    /// </summary>
    public decimal AdvanceDue { get; set; }
    public decimal BalanceOnDelivery { get; set; }

    public string? PayMethod { get; set; }
    public string? PayMethodLabel { get; set; }

    public string? TrxId { get; set; }
    public string? SenderNumber { get; set; }

    /// <summary>
    /// Lets a resubmitted storefront request be recognised as the same order; null when the client
    /// sent none.
    /// </summary>
    public Guid? IdempotencyKey { get; set; }

    /// <summary>Short human code returned to the customer and typed back to look the order up — NOT the serial.</summary>
    public string? LookupCode { get; set; }

    /// <summary>UTM/referrer captured at order creation.</summary>
    public string? AttributionJson { get; set; }

    /// <summary>
    /// Records whether stock has already been taken for this order, so it is not deducted twice.
    /// </summary>
    public bool StockTaken { get; set; }

    public DateTimeOffset SubmittedAtUtc { get; set; }
    public DateTimeOffset? ConfirmedAtUtc { get; set; }
    public Guid? ConfirmedByUserId { get; set; }
    public DateTimeOffset? ShippedAtUtc { get; set; }
    public DateTimeOffset? DeliveredAtUtc { get; set; }
    public DateTimeOffset? ClosedAtUtc { get; set; }
    public Guid? ClosedByUserId { get; set; }
    public string? CloseReason { get; set; }
    public string? ShippingNote { get; set; }

    /// <summary>
    /// Cost side of the order; CostComplete says whether every line had a known cost when CostTotal
    /// was summed.
    /// </summary>
    public decimal CostTotal { get; set; }
    public bool CostComplete { get; set; }
    public decimal? ShippingCost { get; set; }

    /// <summary>
    /// Serial numbers kept as raw JSON text; the shape is whatever the writer stores.
    /// </summary>
    public string? SerialsJson { get; set; }

    /// <summary>
    /// Collection expression starts the list empty, so Lines is never null on a new order.
    /// </summary>
    public List<HardwareOrderLine> Lines { get; set; } = [];
}
