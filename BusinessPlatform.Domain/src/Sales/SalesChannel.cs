using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Sales;

/// <summary>Where a sale came from (walk-in, phone, a marketplace…), with its commission rate.</summary>
public class SalesChannel : TenantEntity
{
    public string Name { get; set; } = null!;
    public bool IsOnline { get; set; }
    public string? PlatformUrl { get; set; }
    public decimal CommissionPercent { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>A default channel: it can be deactivated but never deleted.</summary>
    public bool IsSystem { get; set; }
}
