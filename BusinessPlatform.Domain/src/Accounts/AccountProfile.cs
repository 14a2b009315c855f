/*
 * Keeps a user's contact profile and the user's email verification tokens. Verification is stored
 * only as timestamps. IsEmailVerified, IsPhoneVerified and IsVerified are computed from whether
 * those timestamps are set, so clearing a timestamp unverifies that channel.
 */
using BusinessPlatform.Domain.Common;
namespace BusinessPlatform.Domain.Accounts;
public class AccountProfile : AuditableEntity
{
    public Guid UserId { get; set; }
    public string Email { get; set; } = default!;
    public string? FullName { get; set; }
    public string? Phone { get; set; }
    public DateTimeOffset? EmailVerifiedAtUtc { get; set; }
    public DateTimeOffset? PhoneVerifiedAtUtc { get; set; }
    public string? PreferredLocale { get; set; }
    public bool MarketingOptIn { get; set; }
    public DateTimeOffset? MarketingUnsubscribedAtUtc { get; set; }

    // Derived, not stored.
    public bool IsEmailVerified => EmailVerifiedAtUtc != null;
    public bool IsPhoneVerified => PhoneVerifiedAtUtc != null;
    /// <summary>Verified through either channel.</summary>
    public bool IsVerified => IsEmailVerified || IsPhoneVerified;
}
public class EmailVerificationToken : AuditableEntity
{
    public Guid UserId { get; set; }
    public string Email { get; set; } = default!;
    public string TokenHash { get; set; } = default!;
    public DateTimeOffset ExpiresAtUtc { get; set; }
    public DateTimeOffset? ConsumedAtUtc { get; set; }
    /// <summary>
    /// True once ConsumedAtUtc is set. ExpiresAtUtc is not consulted here, so an expired token
    /// still reads as unconsumed.
    /// </summary>
    public bool IsConsumed => ConsumedAtUtc != null;
}
