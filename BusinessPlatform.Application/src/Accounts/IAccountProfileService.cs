using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Accounts;

/// <summary>Account profile — preferences, contact verification and related
/// columns, keyed by Identity userId. The local Identity user stays authoritative
/// for account lifecycle; this carries the extras.</summary>
public interface IAccountProfileService
{
    /// <summary>Load a user's profile, creating the default row on demand so read
    /// paths never 404.</summary>
    Task<AccountProfileDto> GetAsync(Guid userId, CancellationToken ct);

    /// <summary>Toggle marketing consent without a full profile round-trip.
    /// Returns false when the user does not exist.</summary>
    Task<bool> SetMarketingAsync(Guid userId, bool optIn, CancellationToken ct);

    /// <summary>Whether any profile row already carries this phone — the
    /// uniqueness probe the ADD-form duplicate guard runs.</summary>
    Task<bool> PhoneExistsAsync(string phone, CancellationToken ct);

    /// <summary>Every profile's UserId carrying <paramref name="phone"/>.</summary>
    Task<IReadOnlyList<Guid>> UserIdsByPhoneAsync(string phone, CancellationToken ct);

    /// <summary>Login-time ENSURE: load the user's profile — or CREATE it when this
    /// account has none — populating the identity fields. Idempotent (returns the
    /// existing profile when present). <paramref name="preferredLocale"/> is null when
    /// not known.</summary>
    Task<AccountProfileDto> EnsureAsync(Guid userId, string? email, string? fullName, string? phone, string? preferredLocale, bool marketingOptIn, CancellationToken ct);

    /// <summary>Local Identity email verification: ensures the profile row exists,
    /// records the email when the profile had none, and marks it email-verified.</summary>
    Task<AccountProfileDto> MarkEmailVerifiedAsync(Guid userId, string? email, string? fullName, CancellationToken ct);
}
