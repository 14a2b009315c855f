/*
 * Changes the signed-in user's password after checking the current one, then signs that user out
 * everywhere. The validator rejects an empty current password and a new password shorter than the
 * configured minimum or longer than 256 characters. The handler takes the caller's id from the
 * user context and loads the user. It verifies the current password against the stored hash, then
 * stores a new hash and a fresh security stamp. Finally it revokes all of the user's tokens,
 * saves, and only then publishes the stamp change.
 */
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Options;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Exceptions;
using Aegis.Security.Core.Events;
using Aegis.Security.Core.Options;

namespace Aegis.Security.Application.Auth;

public sealed record ChangePasswordCommand(string CurrentPassword, string NewPassword) : IRequest<Unit>;

public sealed class ChangePasswordCommandValidator : AbstractValidator<ChangePasswordCommand>
{
    public ChangePasswordCommandValidator(IOptions<AegisOptions> opts)
    {
        var pw = opts.Value.Password;
        RuleFor(x => x.CurrentPassword).NotEmpty();
        RuleFor(x => x.NewPassword).NotEmpty().MinimumLength(pw.MinLength).MaximumLength(256);
    }
}

public sealed class ChangePasswordHandler : IRequestHandler<ChangePasswordCommand, Unit>
{
    private readonly IAegisRepo _repo;
    private readonly IPasswordHasher _hasher;
    private readonly IAegisUserContext _user;
    private readonly ITokenService _tokens;
    private readonly IDomainEventDispatcher _events;

    public ChangePasswordHandler(IAegisRepo repo, IPasswordHasher hasher, IAegisUserContext user,
        ITokenService tokens, IDomainEventDispatcher events)
    {
        _repo = repo; _hasher = hasher; _user = user; _tokens = tokens; _events = events;
    }

    public async Task<Unit> Handle(ChangePasswordCommand cmd, CancellationToken ct)
    {
        var userId = _user.UserId ?? throw new AegisAuthException("unauthenticated", "Not signed in.");
        var user = await _repo.GetUserAsync(userId, ct) ?? throw new AegisNotFoundException("User", userId);
        if (!await _hasher.VerifyAsync(cmd.CurrentPassword, user.PasswordHash, ct))
            throw new AegisAuthException("invalid_password", "Current password is incorrect.");

        user.PasswordHash = await _hasher.HashAsync(cmd.NewPassword, ct);
        // A new stamp in "N" format (32 hex digits, no dashes) is made on every change, and the
        // same value is carried by the event below.
        user.SecurityStamp = Guid.NewGuid().ToString("N");
        await _repo.UpdateUserAsync(user, ct);
        // Sign out everywhere.
        await _tokens.RevokeAllForUserAsync(user.Id, "Password changed", ct);
        await _repo.SaveAsync(ct);

        // This is dispatched after SaveAsync, so if saving throws, no event is published.
        await _events.DispatchAsync(new SecurityStampChangedEvent(user.Id, user.SecurityStamp), ct);
        return Unit.Value;
    }
}
