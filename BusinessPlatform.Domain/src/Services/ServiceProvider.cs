using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Services;

/// <summary>
/// A person who performs services (a doctor, a stylist, a mechanic) and earns
/// commission on the lines billed under them; a referrer earns on the sales
/// they send in.
/// </summary>
public class ServiceProvider : TenantSoftDeleteEntity
{
    public string Code { get; set; } = null!;
    public string Name { get; set; } = null!;
    /// <summary>The staff record behind the provider, when they are an employee.</summary>
    public Guid? EmployeeId { get; set; }
    public string? Designation { get; set; }
    public string? Phone { get; set; }
    public string? PhotoUrl { get; set; }
    public decimal DefaultCommissionPercent { get; set; }
    /// <summary>The provider's usual fee, proposed on a new line; null = none.</summary>
    public decimal? DefaultFee { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsReferrer { get; set; }
}

/// <summary>
/// A referrer's commission rate, for one product category or (CategoryId null)
/// for every category without its own rule.
/// </summary>
public class ReferrerCommissionRule : TenantEntity
{
    public Guid ProviderId { get; set; }
    public Guid? CategoryId { get; set; }
    public decimal Percent { get; set; }
}
