/*
 * Holds one courier shipment record for a tenant, with the courier's identifiers, recipient and
 * phone details, raw and derived status fields, cash-on-delivery amounts and charges, and an
 * optional match to an invoice. Rows are tied to an import batch, a courier account, or both,
 * through optional ids. LastSyncedAtUtc stamps the latest refresh.
 */
using BusinessPlatform.Domain.Common;
namespace BusinessPlatform.Domain.Courier;

public class CourierConsignment : TenantEntity
{
    public CourierProvider Courier { get; set; }
    public string ConsignmentNo { get; set; } = default!;
    public string? ConsignmentKey { get; set; }
    public string? TrackingCode { get; set; }
    public string? InvoiceNo { get; set; }

    public string? RecipientName { get; set; }
    /// <summary>
    /// PhoneRaw keeps the input as given. PhoneNormalized and PhoneValid are held beside it, and
    /// PhoneValid starts true until code marks a number invalid.
    /// </summary>
    public string? PhoneRaw { get; set; }
    public string? PhoneNormalized { get; set; }
    public bool PhoneValid { get; set; } = true;
    public string? Address { get; set; }
    public string? District { get; set; }
    public string? Thana { get; set; }

    public string? RawStatus { get; set; }
    public string? ApprovalStatus { get; set; }
    public string? PaymentStatus { get; set; }
    public CourierOutcome Outcome { get; set; }
    /// <summary>
    /// OutcomeRank starts at 1 and is stored beside Outcome as a separate number.
    /// </summary>
    public int OutcomeRank { get; set; } = 1;

    public DateTimeOffset? OrderedAt { get; set; }
    public DateTimeOffset? DeliveredAt { get; set; }

    public decimal CodAmount { get; set; }
    public decimal DeliveryCharge { get; set; }
    public decimal CodCharge { get; set; }

    public string? Rider { get; set; }
    public string? Note { get; set; }

    /// <summary>
    /// The invoice link and the way it was matched are both nullable, so an unmatched consignment
    /// leaves both empty.
    /// </summary>
    public Guid? MatchedInvoiceId { get; set; }
    public CourierMatchMethod? MatchMethod { get; set; }

    public Guid? ImportBatchId { get; set; }
    public Guid? CourierAccountId { get; set; }
    public DateTimeOffset? LastSyncedAtUtc { get; set; }
}
