using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Support;

/// <summary>
/// One opening of a workspace through an identity that is not the visitor's own: support signed in as a
/// customer, or a staff member opening a business without having been invited into it.
///
/// Aegis issues a real token for the target, marked with this row's Jti. One row per window - the
/// evidence of who touched whose books. The IP and agent are the caller's as Aegis saw them.
/// </summary>
public class ImpersonationSession : EntityBase
{
    /// <summary>The person who opened the window.</summary>
    public Guid ActorUserId { get; set; }
    /// <summary>
    /// Names and emails are copied at open time, so the audit row still reads correctly after
    /// either account is renamed or removed.
    /// </summary>
    public string ActorName { get; set; } = null!;
    public string? ActorEmail { get; set; }
    public Guid TargetUserId { get; set; }
    public string TargetName { get; set; } = null!;
    public string? TargetEmail { get; set; }

    /// <summary>Null for account-level support (subscription, settings) that needs no tenant.</summary>
    public Guid? BusinessId { get; set; }
    public string? BusinessName { get; set; }

    public string? Reason { get; set; }
    /// <summary>
    /// What the window allows, separate from whether the window is tied to a business.
    /// </summary>
    public ImpersonationScope Scope { get; set; }
    /// <summary>Aegis token identifier - the audit join key.</summary>
    public string Jti { get; set; } = null!;
    public DateTimeOffset StartedAtUtc { get; set; }
    /// <summary>The hard deadline of the window.</summary>
    public DateTimeOffset ExpiresAtUtc { get; set; }
    /// <summary>When the token currently held expires.</summary>
    public DateTimeOffset TokenExpiresAtUtc { get; set; }
    /// <summary>
    /// Counts token renewals inside the window. Renewals move TokenExpiresAtUtc but never
    /// ExpiresAtUtc.
    /// </summary>
    public int RenewCount { get; set; }
    /// <summary>
    /// Writes made through the window, kept as evidence of whether the books were changed.
    /// </summary>
    public int WriteCount { get; set; }
    /// <summary>
    /// Null while the window is open. It is set together with EndedReason.
    /// </summary>
    public DateTimeOffset? EndedAtUtc { get; set; }
    /// <summary>expired | exited | superseded | revoked - superseded covers a new open.</summary>
    public string? EndedReason { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
}
