/*
 * Lets an administrator set a new password for a user by ID. It hashes the password, rotates the
 * security stamp, revokes all the user's tokens, saves once, then dispatches
 * SecurityStampChangedEvent with the new stamp.
 */
using MediatR;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Events;
using Aegis.Security.Core.Exceptions;

namespace Aegis.Security.Application.Users;

public sealed class AdminResetPasswordHandler : IRequestHandler<AdminResetPasswordCommand, Unit>
{
    private readonly IAegisRepo _repo;
    private readonly IPasswordHasher _hasher;
    private readonly ITokenService _tokens;
    private readonly IDomainEventDispatcher _events;

    public AdminResetPasswordHandler(IAegisRepo repo, IPasswordHasher hasher, ITokenService tokens, IDomainEventDispatcher events)
    {
        _repo = repo;
        _hasher = hasher;
        _tokens = tokens;
        _events = events;
    }

    public async Task<Unit> Handle(AdminResetPasswordCommand cmd, CancellationToken ct)
    {
        var user = await _repo.GetUserAsync(cmd.UserId, ct)
            ?? throw new AegisNotFoundException("User", cmd.UserId);

        user.PasswordHash = await _hasher.HashAsync(cmd.NewPassword, ct);
        // The "N" format gives 32 hex digits with no hyphens.
        user.SecurityStamp = Guid.NewGuid().ToString("N");
        await _repo.UpdateUserAsync(user, ct);
        await _tokens.RevokeAllForUserAsync(user.Id, "Admin password reset", ct);
        await _repo.SaveAsync(ct);
        // Dispatched after SaveAsync, so listeners see the stamp only once it is stored.
        await _events.DispatchAsync(new SecurityStampChangedEvent(user.Id, user.SecurityStamp), ct);
        return Unit.Value;
    }
}
