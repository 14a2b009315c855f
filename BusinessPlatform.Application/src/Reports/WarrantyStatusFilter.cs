namespace BusinessPlatform.Application.Reports;

/// <summary>Which warranty statuses the warranty register lists.</summary>
public enum WarrantyStatusFilter
{
    /// <summary>
    /// All is zero, so an unset filter lists every status.
    /// </summary>
    All = 0,
    Active = 1,
    Expired = 2,
    Lifetime = 3,
}
