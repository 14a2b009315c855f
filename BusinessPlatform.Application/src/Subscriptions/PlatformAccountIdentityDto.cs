/*
 * Carries a platform user's identity, contact and verification state, and recent activity as one
 * immutable value compared by value equality.
 */
namespace BusinessPlatform.Application.Subscriptions;

/// <summary>
/// The six trailing activity fields default to null, so callers without that data can omit them.
/// </summary>
public sealed record PlatformAccountIdentityDto(
    Guid UserId,
    string Name,
    string Email,
    string? Phone,
    bool EmailVerified,
    bool PhoneVerified,
    string Status,
    string PreferredLocale,
    bool MarketingOptIn,
    DateTimeOffset? SignedUpAtUtc,
    DateTimeOffset? LastLoginAtUtc,
    string? LastIp = null,
    string? LastCountry = null,
    string? LastCity = null,
    DateTimeOffset? LastSeenAtUtc = null,
    DateTimeOffset? LastActiveAtUtc = null,
    string? LastDevice = null);
