using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Support;

/// <summary>
/// A deliberate refusal of traffic from an IP. Cidr is either a single address
/// (a "/32" or "/128" for a bare one) or a real network, so one row can ban a whole range.
/// CreatedAtUtc says when, ExpiresAtUtc says when it ends.
/// </summary>
public class IpBan : AuditableEntity
{
    /// <summary>Exactly "address/prefix" as the platform wrote it, so the list shows operators what they entered.</summary>
    public string Cidr { get; set; } = null!;
    /// <summary>
    /// Free text shown to operators. It has no effect on matching.
    /// </summary>
    public string? Reason { get; set; }
    /// <summary>Null is a ban until someone lifts it.</summary>
    public DateTimeOffset? ExpiresAtUtc { get; set; }
}
