using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Sales;

/// <summary>
/// A parked basket (an open table or a held order) of one branch. One till at a
/// time may hold a billing claim on it; closing it records the invoice it became.
/// </summary>
public class OpenOrder : TenantEntity
{
    /// <summary>How long a billing claim lasts before another till may take the order.</summary>
    public static readonly TimeSpan ClaimWindow = TimeSpan.FromMinutes(5);

    public Guid? BranchId { get; set; }
    public string? Label { get; set; }
    /// <summary>The basket as the till sent it (JSON).</summary>
    public string BasketJson { get; set; } = "{}";

    public Guid? BillingClaimId { get; set; }
    public Guid? BillingClaimedByUserId { get; set; }
    public DateTimeOffset? BillingClaimedUntilUtc { get; set; }

    public DateTimeOffset? ClosedAtUtc { get; set; }
    public Guid? SalesInvoiceId { get; set; }
}
