using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Parties;

/// <summary>
/// Balance waiver / concession: clearing part of a standing balance. It posts one
/// clearing voucher (the bills untouched) and allocates FIFO the way a payment does.
/// Cancelling it reverses the voucher and the bills' paid figures — no edit, no
/// delete of any document.
/// </summary>
public class PartyWaiver : TenantEntity
{
    public string Number { get; set; } = null!;
    public Guid PartyId { get; set; }
    public DateOnly Date { get; set; }
    public decimal Amount { get; set; }
    /// <summary>True = waives the customer's due (receivable); false = the
    /// supplier waives the business's own due (payable).</summary>
    public bool Receivable { get; set; }
    public PartyWaiverReason Reason { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// A cancelled waiver keeps its allocations as history. Their effect is reversed, not removed.
    /// </summary>
    public bool IsCancelled { get; set; }

    public ICollection<PartyWaiverAllocation> Allocations { get; set; } = new List<PartyWaiverAllocation>();
}

public class PartyWaiverAllocation : TenantEntity
{
    public Guid PartyWaiverId { get; set; }
    public AllocationTargetType TargetType { get; set; }
    public Guid TargetDocumentId { get; set; }
    /// <summary>
    /// The allocation Amounts should sum to the waiver Amount. They are applied oldest bill first.
    /// </summary>
    public decimal Amount { get; set; }
}
