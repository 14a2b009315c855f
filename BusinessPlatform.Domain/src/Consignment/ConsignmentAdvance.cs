using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Consignment;

public class ConsignmentAdvance : TenantEntity, ICancelStamped
{
    /// <summary>
    /// New advances start Confirmed; the cancel stamps below record who cancelled and when.
    /// </summary>
    public DocumentStatus Status { get; set; } = DocumentStatus.Confirmed;
    public Guid? CancelledByUserId { get; set; }
    public DateTimeOffset? CancelledAtUtc { get; set; }
    public Guid ConsignorPartyId { get; set; }
    public Guid? BranchId { get; set; }                 // null = core shop's own advance
    public Guid PaymentId { get; set; }
    public Guid FinancialAccountId { get; set; }
    public DateOnly Date { get; set; }
    public decimal Amount { get; set; }
    public decimal AppliedAmount { get; set; }
    public string? Note { get; set; }
    public Guid? ClientRef { get; set; }

    /// <summary>The batch the advance was booked from — so the POS can pair it with sale lines of
    /// the SAME batch. Null for an advance booked before lots existed (backfilled from Note),
    /// matched by consignor+branch as before.</summary>
    public Guid? StorageLotId { get; set; }

    /// <summary>
    /// Positive while some of the advance is still unapplied. Example: Amount 1000 and
    /// AppliedAmount 400 leave 600; nothing here stops AppliedAmount exceeding Amount, which would
    /// turn this negative.
    /// </summary>
    public decimal Outstanding => Amount - AppliedAmount;
}
