namespace Aegis.Security.Core.Entities;

/// <summary>
/// İstifadəçi sessiyaları üçün refresh tokenlar — anında revoke üçün DB-də saxlanılır.
/// Hər access JWT-də <see cref="JwtId"/> olur ki, bircə-bircə access token ləğv edilə bilsin.
/// </summary>
public class RefreshToken : AegisEntity<Guid>
{
    public Guid UserId { get; set; }

    /// <summary>SHA256(plain) olaraq saxlanılır, plain response-da bir dəfə qaytarılır.</summary>
    public string TokenHash { get; set; } = default!;

    /// <summary>
    /// Ties this refresh token to one access JWT so that access token can be revoked on its own.
    /// </summary>
    public string JwtId { get; set; } = default!; // access JWT-ni linkleyən

    public DateTimeOffset ExpiresAt { get; set; }

    public string? CreatedByIp { get; set; }

    public string? UserAgent { get; set; }

    public string? DeviceId { get; set; }

    public string? DeviceName { get; set; } // parsed UA
    
    public DateTimeOffset? RevokedAt { get; set; }

    /// <summary>
    /// Hash of the token that replaced this one on rotation; following it walks the chain.
    /// </summary>
    public string? ReplacedByTokenHash { get; set; } // rotation chain

    public string? RevokedReason { get; set; }

    /// <summary>
    /// All tokens rotated from the same first token share this value, so reuse of an old one can
    /// revoke the whole family.
    /// </summary>
    public Guid? FamilyId { get; set; } // birinci token yaradıldıqda eyni family — reuse detect üçün

    public AegisUser User { get; set; } = default!;

    /// <summary>
    /// Reads the system clock directly, so it ignores any injected IAegisClock; expiry exactly at
    /// now counts as inactive.
    /// </summary>
    public bool IsActive => RevokedAt is null && ExpiresAt > DateTimeOffset.UtcNow;
}
