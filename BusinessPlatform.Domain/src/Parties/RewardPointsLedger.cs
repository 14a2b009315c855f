using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Parties;

/// <summary>
/// Reward points movement (earned or redeemed); the tip is
/// <see cref="Party.RewardPoints"/>, this is its history/statement series.
/// </summary>
public class RewardPointsLedger : TenantEntity
{
    public Guid PartyId { get; set; }
    public DateOnly Date { get; set; }
    public RewardPointsEntryType Type { get; set; }
    /// <summary>+ = earned/reversed, − = redeemed.</summary>
    public int Points { get; set; }
    /// <summary>Balance after this movement.</summary>
    public int RunningBalance { get; set; }
    public Guid? SalesInvoiceId { get; set; }
    public string? Note { get; set; }
}
