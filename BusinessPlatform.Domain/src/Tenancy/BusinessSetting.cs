using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Tenancy;

/// <summary>A per-business key/value setting (printer config, invoice prefix, low-stock threshold, etc.).</summary>
public class BusinessSetting : TenantEntity
{
    /// <summary>
    /// Each key is expected once per business. The meaning and format of Value depend on the key.
    /// </summary>
    public string Key { get; set; } = null!;
    /// <summary>JSON or plain string depending on the key.</summary>
    public string? Value { get; set; }
}
