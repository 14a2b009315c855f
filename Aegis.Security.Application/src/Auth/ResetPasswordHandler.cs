/*
 * Completes a password reset with a token issued by ForgotPasswordHandler. The token's cache entry
 * gives the user id. The user then gets a new password hash and security stamp, and their lockout
 * is cleared. Their tokens are revoked, the changes are saved, the token is deleted, and a
 * stamp-changed event goes out.
 */
using FluentValidation;
using Microsoft.Extensions.Options;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Exceptions;
using Aegis.Security.Core.Options;
using MediatR;

namespace Aegis.Security.Application.Auth;

public sealed record ResetPasswordCommand(string Token, string NewPassword) : IRequest<Unit>;

public sealed class ResetPasswordCommandValidator : AbstractValidator<ResetPasswordCommand>
{
    public ResetPasswordCommandValidator(IOptions<AegisOptions> opts)
    {
        RuleFor(x => x.Token).NotEmpty();
        // The length and character-class rules come from configuration, as at registration, and
        // the 256 cap keeps hashing input bounded.
        RuleFor(x => x.NewPassword).PasswordRules(opts.Value.Password);
    }
}

public sealed class ResetPasswordHandler : IRequestHandler<ResetPasswordCommand, Unit>
{
    private readonly IAegisRepo _repo;
    private readonly IAegisCache _cache;
    private readonly IPasswordHasher _hasher;
    private readonly ITokenService _tokens;
    private readonly IDomainEventDispatcher _events;

    public ResetPasswordHandler(IAegisRepo repo,
        IAegisCache cache,
        IPasswordHasher hasher,
        ITokenService tokens,
        IDomainEventDispatcher events)
    {
        _repo = repo;
        _cache = cache;
        _hasher = hasher;
        _tokens = tokens;
        _events = events;
    }

    public async Task<Unit> Handle(ResetPasswordCommand cmd, CancellationToken ct)
    {
        var key = "aegis:pwreset:" + cmd.Token;
        var stored = await _cache.GetAsync<string>(key, ct);
        // A missing entry, an expired entry, and a value that is not 32 hex digits without hyphens
        // all fail with the same invalid_token error.
        if (string.IsNullOrEmpty(stored) || !Guid.TryParseExact(stored, "N", out var userId))
            throw new AegisAuthException("invalid_token", "Reset token is invalid or has expired.");

        // A token whose user no longer exists raises a not-found error rather than an auth error.
        var user = await _repo.GetUserAsync(userId, ct)
            ?? throw new AegisNotFoundException("User", userId);

        user.PasswordHash = await _hasher.HashAsync(cmd.NewPassword, ct);
        // The new stamp makes anything bound to the old one stale; VerifyMfaHandler, for example,
        // rejects MFA tokens checked against a different stamp.
        user.SecurityStamp = Guid.NewGuid().ToString("N");
        // Resetting the failure count and lockout end lets a locked-out user sign in with the new
        // password at once.
        user.AccessFailedCount = 0;
        user.LockoutEnd = null;

        await _repo.UpdateUserAsync(user, ct);
        await _tokens.RevokeAllForUserAsync(user.Id, "Password reset", ct);
        // SaveAsync runs only after both the user update and the revocation call have completed.
        await _repo.SaveAsync(ct);

        // The token is removed only after the save succeeds, so if an earlier step throws, the
        // token stays usable until it expires.
        await _cache.RemoveAsync(key, ct);

        // The event carries the new stamp and is sent only after the changes are saved and the
        // token is removed.
        await _events.DispatchAsync(new Core.Events.SecurityStampChangedEvent(user.Id, user.SecurityStamp), ct);
        return Unit.Value;
    }
}
