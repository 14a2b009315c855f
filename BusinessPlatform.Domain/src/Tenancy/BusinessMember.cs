using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Tenancy;

/// <summary>A user's role within a business. Must be granted before that user can access the business.</summary>
public class BusinessMember : TenantEntity
{
    /// <summary>null = the whole business; otherwise the branch this membership is limited to.</summary>
    public Guid? BranchId { get; set; }
    /// <summary>
    /// The same user may hold memberships in many businesses, and possibly more than one per
    /// business when each is scoped to a different branch.
    /// </summary>
    public Guid AegisUserId { get; set; }
    /// <summary>
    /// Role is the coarse tier. Permissions below is what grants modules.
    /// </summary>
    public BusinessRole Role { get; set; }
    /// <summary>Display name of the permission bundle (e.g. "Cashier"). The enforced access is Permissions.</summary>
    public string? RoleName { get; set; }
    /// <summary>Module switches combined from this member's granted roles.</summary>
    public ModuleAccess Permissions { get; set; }
    /// <summary>
    /// An inactive membership stays on record but should not grant access.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public DateTimeOffset? JoinedAtUtc { get; set; }
}
