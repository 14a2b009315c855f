using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Capital;

/// <summary>
/// One shop-level owner capital movement: a top-up (cash in) or a drawing (cash out), posted as
/// two balanced lines against the Owner Equity control account, so the journal is a clean audit
/// trail of when and from which account the owner put money in or took it out.
/// </summary>
public class OwnerEquityEntry : TenantEntity
{
    /// <summary>OEQ-NNNNNN document number; may be null on legacy rows.</summary>
    public string? Number { get; set; }

    /// <summary>
    /// Top-up or drawing; Amount stays positive, and the direction decides which way the money
    /// moves.
    /// </summary>
    public OwnerEquityDirection Direction { get; set; }
    public DateOnly Date { get; set; }
    public decimal Amount { get; set; }

    /// <summary>
    /// The OTHER side of the balanced pair: for a top-up, the account the money came OUT of; for
    /// a drawing, the account the money went INTO. The Owner Equity line's own account is looked
    /// up from the shop rather than stored here.
    /// </summary>
    public Guid FinancialAccountId { get; set; }

    /// <summary>
    /// A free-text note on the entry.
    /// </summary>
    public string? Note { get; set; }

    /// <summary>
    /// Reversal stamp — a cancel posts a reversing entry rather than deleting the original pair.
    /// </summary>
    public DateTimeOffset? CancelledAtUtc { get; set; }
    /// <summary>
    /// Set together with CancelledAtUtc when the entry is reversed.
    /// </summary>
    public string? CancelReason { get; set; }
}
