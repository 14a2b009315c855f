namespace BusinessPlatform.Application.Reports;

/// <summary>A sold line's warranty status, computed from its end date.</summary>
public enum WarrantyComputedStatus
{
    /// <summary>
    /// Lifetime is kept apart from Active because a lifetime line has no end date to count down.
    /// </summary>
    Active = 0,
    Expired = 1,
    Lifetime = 2,
}
