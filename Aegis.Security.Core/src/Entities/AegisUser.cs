using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Core.Enums;

namespace Aegis.Security.Core.Entities;

/// <summary>
/// İstifadəçi. 2FA, lockout və recovery dəstəyi əlavə edilib.
/// </summary>
public class AegisUser : AegisEntity<Guid>
{
    /// <summary>
    /// Prefix used both to tombstone identifiers and, by IdentifiersReleased, to detect that it
    /// already happened; changing it leaves earlier tombstoned rows looking unreleased.
    /// </summary>
    private const string TombstonePrefix = "deleted+";

    public string UserName { get; set; } = default!;
    public string NormalizedUserName { get; set; } = default!;
    public string Email { get; set; } = default!;
    public string NormalizedEmail { get; set; } = default!;
    public bool EmailConfirmed { get; set; }

    public string? PhoneNumber { get; set; }
    public bool PhoneNumberConfirmed { get; set; }

    public string? PasswordHash { get; set; }  // OAuth-only istifadəçilər üçün null

    // Identity tokens
    public string? SecurityStamp { get; set; }
    public string? ConcurrencyStamp { get; set; }

    // 2FA
    public bool TwoFactorEnabled { get; set; }

    public string? TwoFactorSecret { get; set; }  // TOTP base32
    public string? TwoFactorRecoveryCodesHash { get; set; } // codes joined '|' then hashed

    public bool LockoutEnabled { get; set; } = true;

    public DateTimeOffset? LockoutEnd { get; set; }

    public int AccessFailedCount { get; set; }

    // Aegis specific
    public UserStatus Status { get; set; }

    public DateTimeOffset? LastLoginAt { get; set; }
    public string? DisplayName { get; set; }
    public string? AvatarUrl { get; set; }

    /// <summary>
    /// True once <see cref="ReleaseIdentifiers"/> has tombstoned this row — a GDPR-erased account. Its
    /// stored identifiers then carry the <c>deleted+</c> prefix, so any affordance that would REUSE them
    /// (re-deleting, reactivating) must refuse rather than build on them.
    /// </summary>
    public bool IdentifiersReleased => NormalizedUserName.StartsWith(TombstonePrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Frees the unique login/email identifiers of a DELETED account so they can be registered again.
    /// <para>
    /// A GDPR Art. 17 erasure anonymises PII, but if a soft-deleted row keeps its original
    /// <c>UserName</c>/<c>Email</c>, the erased person stays blocked from that credential and a fresh
    /// registration collides as a duplicate user name against a row the admin list never shows.
    /// Tombstoning the unique pair frees the credentials while keeping the row in place for the
    /// erasure audit/export. Idempotent; only meant to be called on a row that is already soft-deleted.
    /// </para>
    /// </summary>
    public void ReleaseIdentifiers()
    {
        // Without this guard a second call would stack another prefix and Id onto an already
        // tombstoned value.
        if (IdentifiersReleased) return;

        // The prefixed value must still fit the column (UserName nvarchar(256), Email nvarchar(320)) —
        // clamp the tail so a long original identifier can never turn the erasure into a DbUpdateException.
        static string Clamp(string value, int max) => value.Length <= max ? value : value[..max];

        // The N-format Id makes each tombstone unique, so two erased accounts with the same
        // original name never collide on the unique index.
        string tombstone = $"{TombstonePrefix}{Id:N}+";

        // Prefix goes in front, so clamping cuts the tail of the original name, never the prefix
        // that IdentifiersReleased checks.
        UserName = Clamp(tombstone + UserName, 256);
        // Normalized values are rebuilt from the clamped value so they always match the stored
        // identifier.
        NormalizedUserName = UserName.ToUpperInvariant();
        Email = Clamp(tombstone + Email, 320);
        NormalizedEmail = Email.ToUpperInvariant();
    }

    
    // Navigation (runtime)
    public ICollection<UserRole> UserRoles { get; set; } = new List<UserRole>();

    public ICollection<UserPermission> UserPermissions { get; set; } = new List<UserPermission>();

    public ICollection<UserClaim> UserClaims { get; set; } = new List<UserClaim>();

    public ICollection<ExternalLogin> ExternalLogins { get; set; } = new List<ExternalLogin>();

    public ICollection<RefreshToken> RefreshTokens { get; set; } = new List<RefreshToken>();
}
