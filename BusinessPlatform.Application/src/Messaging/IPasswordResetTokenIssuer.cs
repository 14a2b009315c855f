namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// Narrow command that mints and stores a password-reset token for an email
/// address, WITHOUT sending it anywhere, so the SMS support-bot can ride the
/// same token store as email reset.
/// </summary>
public interface IPasswordResetTokenIssuer
{
    /// <summary>
    /// Issue a fresh reset token for the account registered under this email
    /// and return the raw token. Returns null when no such account exists —
    /// the caller decides how to phrase that.
    /// </summary>
    Task<string?> IssueAsync(string email, CancellationToken ct);
}
