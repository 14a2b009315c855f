namespace Aegis.Security.Core.Abstractions;

/// <summary>
/// Delivers the password-reset URL/code to the user.
/// </summary>
public interface IPasswordResetNotifier
{
    /// <summary>
    /// Sends the password-reset URL or code to the user through the consumer's chosen channel.
    /// </summary>
    Task NotifyAsync(PasswordResetNotification notification, CancellationToken ct = default);
}
