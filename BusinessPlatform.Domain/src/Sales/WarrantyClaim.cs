using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Sales;

/// <summary>
/// A repair/warranty intake. One row per unit (serial) or aggregated
/// (product + fault). The dashboard moves it ReceivedFromCustomer →
/// SentToVendor → VendorReturned → ReturnedToCustomer; the resolution
/// records how it ended (repaired / replaced).
/// </summary>
public class WarrantyClaim : TenantEntity
{
    /// <summary>
    /// Number is the printed claim number. It is the identifier staff quote for the claim.
    /// </summary>
    public string Number { get; set; } = null!;
    /// <summary>The warranty record it's claimed against (null = manual intake).</summary>
    public Guid? WarrantyRecordId { get; set; }
    /// <summary>
    /// PartyId is the customer who brought the unit in.
    /// </summary>
    public Guid PartyId { get; set; }
    public Guid ProductId { get; set; }
    public Guid? VariantId { get; set; }
    /// <summary>Suggested from the record, but editable — the customer's
    /// invoice doesn't always carry the unit's IMEI.</summary>
    public string? Serial { get; set; }
    public string? Fault { get; set; }
    public DateOnly ReceivedOn { get; set; }
    public WarrantyClaimStatus Status { get; set; }
    /// <summary>The supplier the unit is sent to (only when it's gone).</summary>
    public Guid? VendorPartyId { get; set; }
    public DateOnly? SentOn { get; set; }
    public DateOnly? BackOn { get; set; }
    public WarrantyResolution? Resolution { get; set; }
    public string? ReplacementSerial { get; set; }
    public string? Notes { get; set; }

    /// <summary>
    /// OutOfWarranty is set when the unit falls outside its warranty window. It marks a claim that
    /// is accepted anyway.
    /// </summary>
    public bool OutOfWarranty { get; set; }
    public DateOnly? ExpectedOn { get; set; }

    /// <summary>Replacement handed over from own stock.</summary>
    public bool ReplacedFromStock { get; set; }
    public Guid? ReplacementProductId { get; set; }
    public Guid? ReplacementVariantId { get; set; }
    public Guid? WarehouseId { get; set; }
    /// <summary>
    /// ReplacementCost is the cost of the unit handed over from stock. ReceivableAmount is the part
    /// of that cost recovered from someone.
    /// </summary>
    public decimal ReplacementCost { get; set; }
    public decimal ReceivableAmount { get; set; }
    public DateOnly? ReplacedOn { get; set; }
    public Guid? ReplaceVoucherId { get; set; }

    /// <summary>Unit received back from the supplier.</summary>
    public bool VendorUnitReceived { get; set; }
    /// <summary>
    /// VendorUnitValue is the value booked for the unit the supplier sent back. It goes on the
    /// voucher recorded in VendorVoucherId.
    /// </summary>
    public decimal VendorUnitValue { get; set; }
    public string? VendorUnitSerial { get; set; }
    public Guid? VendorVoucherId { get; set; }
    /// <summary>
    /// VendorRejected means the supplier refused the claim. Its reversal is booked on
    /// RejectVoucherId.
    /// </summary>
    public bool VendorRejected { get; set; }
    public Guid? RejectVoucherId { get; set; }

    public DateOnly? DeliveredOn { get; set; }
    /// <summary>
    /// DeliveredOn is the calendar day the unit went back to the customer. DeliveredAtUtc is the
    /// exact instant.
    /// </summary>
    public DateTimeOffset? DeliveredAtUtc { get; set; }
}
