using Aegis.Security.Application.Auth;
using BusinessPlatform.Application.Messaging;
using MediatR;

namespace BusinessPlatform.Api.Security;

/// <summary>
/// Holds the plain password-reset token issued during one armed operation.
/// </summary>
public sealed class PasswordResetCapture
{
    private bool _armed;

    /// <summary>The freshly issued plain token, for the one request it was armed for.</summary>
    public string? Token { get; private set; }

    /// <summary>Arms the capture for exactly one Aegis operation; disarms on dispose.</summary>
    public IDisposable Arm()
    {
        _armed = true;
        // Clears any token from an earlier operation, so a stale value is never returned for this
        // one.
        Token = null;
        return new Disarm(this);
    }

    /// <summary>Captures a token while armed. Overwrites rather than ignores a
    /// previously captured token.</summary>
    public bool TryTake(string token)
    {
        // Outside an armed window, tokens are left alone and the caller learns they were not
        // taken.
        if (!_armed) return false;
        Token = token;
        return true;
    }

    private sealed class Disarm(PasswordResetCapture owner) : IDisposable
    {
        public void Dispose() => owner._armed = false;
    }
}

/// <summary>
/// Issues a password-reset token through Aegis's ordinary forgot-password flow.
/// </summary>
/// <remarks>
/// The token is taken from <see cref="PasswordResetCapture"/> while it is armed
/// for the single <c>ForgotPasswordCommand</c> sent here.
/// </remarks>
public sealed class AegisPasswordResetTokenIssuer(
    ISender mediator,
    PasswordResetCapture capture,
    ILogger<AegisPasswordResetTokenIssuer> log) : IPasswordResetTokenIssuer
{
    public async Task<string?> IssueAsync(string email, CancellationToken ct)
    {
        // Blank or whitespace-only addresses never reach the forgot-password flow.
        if (string.IsNullOrWhiteSpace(email)) return null;
        try
        {
            // Disarms even when Send throws, so a failed request leaves the capture closed.
            using (capture.Arm())
                await mediator.Send(new ForgotPasswordCommand(email.Trim()), ct);
            // Read after the using block has disarmed the capture, so no later token can overwrite
            // it. Stays null when the flow issued no token, for example an unknown address, and
            // callers get null then too.
            return capture.Token;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A refusal to mint a token is logged and reported as no token.
            log.LogError(ex, "Aegis refused to mint a password-reset token.");
            return null;
        }
    }
}
