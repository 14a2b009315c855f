using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Messaging;

/// <summary>
/// One short-lived verification code. Platform application data —
/// tenantless (Aegis identity is), so AuditableEntity, not TenantEntity. Only a
/// salted+peppered CSPRNG hash is ever stored (<see cref="OtpHasher"/>), never
/// the plaintext; the challenge id alone is useless without the customer's
/// actual phone/email AND the code itself. <see cref="UserId"/> is nullable
/// ONLY for <see cref="OtpPurpose.SignUp"/> (no Aegis user exists yet).
/// </summary>
public class OtpChallenge : AuditableEntity
{
    /// <summary>
    /// What the code proves; SignUp is the only purpose allowed a null UserId.
    /// </summary>
    public OtpPurpose Purpose { get; set; }
    /// <summary>
    /// Whether the code goes by SMS or by email.
    /// </summary>
    public OtpChannel Channel { get; set; }
    /// <summary>Normalized E.164 for Sms, lowercased trimmed address for Email.</summary>
    public string Destination { get; set; }
    /// <summary>
    /// Salted and peppered hash only; the plaintext code is never stored.
    /// </summary>
    public string CodeHash { get; set; }
    /// <summary>
    /// The Aegis user the code is for; null only during sign-up, before an account exists.
    /// </summary>
    public Guid? UserId { get; set; }
    /// <summary>
    /// The code is refused after this time.
    /// </summary>
    public DateTimeOffset ExpiresAtUtc { get; set; }
    /// <summary>
    /// Wrong guesses counted against the code.
    /// </summary>
    public int Attempts { get; set; }
    /// <summary>
    /// Set on successful use, so the same code can't be used twice.
    /// </summary>
    public DateTimeOffset? ConsumedAtUtc { get; set; }
    public bool IsConsumed => ConsumedAtUtc != null;
}
