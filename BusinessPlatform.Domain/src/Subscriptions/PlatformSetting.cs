using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Subscriptions;

/// <summary>A platform-wide key/value setting (not tenant-scoped).</summary>
public class PlatformSetting : AuditableEntity
{
    public string Key { get; set; } = null!;
    public string? Value { get; set; }
}

/// <summary>One running cost of the platform itself (salary, hosting…), for the owner's P&amp;L.</summary>
public class PlatformCost : AuditableEntity
{
    public DateOnly Date { get; set; }
    public PlatformCostCategory Category { get; set; }
    public string? Description { get; set; }
    public decimal Amount { get; set; }
}
