using Aegis.Security.Core.Abstractions;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Email;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Api.Security;

/// <summary>
/// Aegis <see cref="IPasswordResetNotifier"/> → BusinessPlatform's <see cref="IAccountMailer"/>.
/// Aegis supplies the raw reset token and the email's lifetime; BusinessPlatform supplies the
/// account's DISPLAY NAME and builds the reset link from <see cref="EmailOptions.AppBaseUrl"/> +
/// the SPA's <c>/reset-password</c> route.
/// </summary>
public sealed class AegisPasswordResetNotifier(
    IAccountMailer mailer, IOptions<EmailOptions> email, PasswordResetCapture capture)
    : IPasswordResetNotifier
{
    private readonly IAccountMailer _mailer = mailer;
    private readonly EmailOptions _email = email.Value;
    private readonly PasswordResetCapture _capture = capture;

    /// <summary>
    /// A token taken from the capture is consumed, so a second notification with the same token
    /// would send an email.
    /// </summary>
    public Task NotifyAsync(PasswordResetNotification notification, CancellationToken ct = default)
    {
        // The in-process forgot-password flow captured this token — then there's no email to send
        // and nothing to do here.
        if (_capture.TryTake(notification.Token))
        {
            return Task.CompletedTask;
        }

        var link = $"{_email.AppBaseUrl.TrimEnd('/')}/reset-password"
            + $"?token={Uri.EscapeDataString(notification.Token)}&email={Uri.EscapeDataString(notification.Email)}";
        // A blank or whitespace-only display name falls back to the email address as the greeting.
        var name = string.IsNullOrWhiteSpace(notification.DisplayName)
            ? notification.Email : notification.DisplayName;
        // The lifetime is truncated to whole minutes: 90 seconds becomes 1, and anything under a
        // minute becomes 0.
        return _mailer.SendPasswordResetAsync(notification.Email, name, link,
            (int)notification.TokenLifetime.TotalMinutes, ct);
    }
}
