namespace BusinessPlatform.Application.Tenancy;

/// <summary>What happens when a party goes over its credit limit.</summary>
public enum CreditLimitPolicy
{
    /// <summary>
    /// Credit limits are not checked at all.
    /// </summary>
    Off,
    /// <summary>
    /// Going over the limit is allowed but flagged.
    /// </summary>
    Warn,
    /// <summary>
    /// Going over the limit is refused.
    /// </summary>
    Block,
}
