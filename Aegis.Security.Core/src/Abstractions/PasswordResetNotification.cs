namespace Aegis.Security.Core.Abstractions;

/// <summary>
/// Mail dispatched after a password-reset request, so the host's notification service can deliver
/// the one-time reset token out of band. This is the only channel by which a reset token ever
/// leaves the server — it is never returned from the API (that would let anyone take over any
/// account just by knowing its email).
/// </summary>
public sealed record PasswordResetNotification(
    Guid UserId,
    string Email,
    string DisplayName,
    string Token,
    TimeSpan TokenLifetime);
