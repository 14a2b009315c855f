namespace BusinessPlatform.Application.Abstractions;

/// <summary>
/// The one place dashboard cache keys are minted, so the key a write clears is the key a read built.
/// </summary>
public static class TenantCacheKeys
{
    /// <summary>A tenant's cache epoch — rotated to drop every dashboard reading at once, which no
    /// per-key invalidation reliably can.</summary>
    public static string Version(Guid businessId) => $"tenantver:{businessId:N}";

    /// <summary>
    /// A dashboard reading's cache key: the business, the tenant's current epoch,
    /// the calendar day it was read for, and the scope.
    /// </summary>
    public static string Dashboard(Guid businessId, string version, DateOnly asOf, string scopeToken) =>
        $"dashboard:{businessId:N}:{version}:{asOf:yyyyMMdd}:{scopeToken}";
}
