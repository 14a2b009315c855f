using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Constants;
using Aegis.Security.Core.Entities;

namespace Aegis.Security.Infrastructure.Services;

/// <summary>
/// No-op default. Logs but does not deliver — host registers a real
/// implementation that mails the reset link to let the user finish the reset.
/// </summary>
public sealed class NullPasswordResetNotifier : IPasswordResetNotifier
{
    private readonly ILogger<NullPasswordResetNotifier> _log;
    public NullPasswordResetNotifier(ILogger<NullPasswordResetNotifier> log) => _log = log;

    /// <summary>
    /// Logs a warning on every call and returns. The reset token is never delivered, so the user
    /// cannot finish the reset through this path.
    /// </summary>
    public Task NotifyAsync(PasswordResetNotification notification, CancellationToken ct = default)
    {
        _log.LogWarning(
            "Password reset requested for user {UserId} but no IPasswordResetNotifier is registered — the reset token was NOT delivered. Register an implementation to e-mail the reset link.",
            notification.UserId);
        return Task.CompletedTask;
    }
}
