namespace Aegis.Security.Core.Entities;

/// <summary>
/// Linked external OAuth provider (Google, Microsoft, Apple, GitHub).
/// </summary>
public class ExternalLogin : AegisEntity<Guid>
{
    /// <summary>
    /// A user can have several external logins; Provider plus ProviderKey identify the external
    /// account.
    /// </summary>
    public Guid UserId { get; set; }

    public string Provider { get; set; } = default!;

    public string ProviderKey { get; set; } = default!; // sub or equivalent

    public string? ProviderDisplayName { get; set; }

    public string? Email { get; set; }

    /// <summary>
    /// Defaults to the time the object is built, not the time it is saved.
    /// </summary>
    public DateTimeOffset LinkedAt { get; set; } = DateTimeOffset.UtcNow;

    public AegisUser User { get; set; } = default!;
}
