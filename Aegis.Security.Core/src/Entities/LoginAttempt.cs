namespace Aegis.Security.Core.Entities;

/// <summary>
/// Every login attempt — successful or not — for audit. The attempted user name is stored alongside
/// the optional user id so an administrator can correlate failures with a known user.
/// </summary>
public class LoginAttempt : AegisEntity<Guid>
{
    /// <summary>
    /// Null when the attempted user name matched no user; UserNameAttempted still records what was
    /// typed.
    /// </summary>
    public Guid? UserId { get; set; }

    public string? UserNameAttempted { get; set; }

    public bool Successful { get; set; }

    public string? FailureReason { get; set; }

    public string? Ip { get; set; }

    public string? UserAgent { get; set; }

    public AegisUser? User { get; set; }

    /// <summary>
    /// Marks this attempt as failed with the given reason; returns the same instance so call-sites can
    /// chain <c>resultAttempt.Fail("BadPassword")</c>. Keeps the failure shape consistent between the
    /// different login flows.
    /// </summary>
    public LoginAttempt Fail(string reason)
    {
        // Successful is reset as well, so calling Fail on an instance already marked successful
        // yields a consistent failure.
        Successful = false;
        FailureReason = reason;
        return this;
    }

    /// <summary>Marks this attempt as successful; returns the same instance for chaining.</summary>
    public LoginAttempt Success()
    {
        Successful = true;
        // Clears any earlier reason so a success never carries a stale failure text.
        FailureReason = null;
        return this;
    }
}
