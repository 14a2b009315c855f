using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Tenancy;

/// <summary>A user's working state — open tabs, cached values, UI preferences — synced across devices.</summary>
public class UserPreference : TenantEntity
{
    public Guid AegisUserId { get; set; }
    /// <summary>
    /// A free-form map. A null value keeps the key but clears its content.
    /// </summary>
    public Dictionary<string, string?> Preferences { get; set; } = new();
}
