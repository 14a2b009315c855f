/*
 * Starts a password reset by finding the account by email, storing a random token in the cache for
 * thirty minutes, and passing that token to a notifier. ResetPasswordHandler reads the same
 * "aegis:pwreset:" key and parses the value as an "N"-format id, so both formats must stay in
 * step.
 */
using Aegis.Security.Core.Abstractions;
using FluentValidation;
using MediatR;

namespace Aegis.Security.Application.Auth;

public sealed record ForgotPasswordCommand(string Email) : IRequest<ForgotPasswordResult>;
public sealed record ForgotPasswordResult(string? ResetTokenForTesting = null);

public sealed class ForgotPasswordCommandValidator : FluentValidation.AbstractValidator<ForgotPasswordCommand>
{
    public ForgotPasswordCommandValidator()
    {
        RuleFor(x => x.Email).NotEmpty().EmailAddress();
    }
}

public sealed class ForgotPasswordHandler : IRequestHandler<ForgotPasswordCommand, ForgotPasswordResult>
{
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromMinutes(30);

    private readonly IAegisRepo _repo;
    private readonly IAegisCache _cache;
    private readonly IPasswordResetNotifier _notifier;

    public ForgotPasswordHandler(IAegisRepo repo,
        IAegisCache cache,
        IPasswordResetNotifier notifier)
    {
        _repo = repo;
        _cache = cache;
        _notifier = notifier;
    }

    public async Task<ForgotPasswordResult> Handle(ForgotPasswordCommand cmd, CancellationToken ct)
    {
        // The lookup uses the upper-invariant email, so it only matches if stored normalized
        // emails use the same casing.
        var user = await _repo.GetUserByNormalizedEmailAsync(cmd.Email.ToUpperInvariant(), ct);
        if (user is null)
        {
            // An unknown email gets the same empty result as a known one, so the response does not
            // show whether the account exists.
            return new ForgotPasswordResult();
        }

        // 32 random bytes become a 64-character uppercase hex token.
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        var key = "aegis:pwreset:" + token;
        await _cache.SetAsync(key, user.Id.ToString("N"), TokenLifetime, ct);

        await _notifier.NotifyAsync(new PasswordResetNotification(user.Id, user.Email, user.DisplayName, token, TokenLifetime), ct);

        return new ForgotPasswordResult();
    }
}
