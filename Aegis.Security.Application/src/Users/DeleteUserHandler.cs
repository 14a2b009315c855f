/*
 * Soft-deletes a user: it sets the deleted status and flag, releases the user's identifiers,
 * rotates the security stamp and revokes all of the user's tokens. It then saves and publishes a
 * stamp-change event. An unknown id throws not-found.
 */
using System;
using MediatR;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Enums;
using Aegis.Security.Core.Events;
using Aegis.Security.Core.Exceptions;

namespace Aegis.Security.Application.Users;

public sealed class DeleteUserHandler : IRequestHandler<DeleteUserCommand, Unit>
{
    private readonly IAegisRepo _repo;
    private readonly ITokenService _tokens;
    private readonly IDomainEventDispatcher _events;

    public DeleteUserHandler(IAegisRepo repo, ITokenService tokens, IDomainEventDispatcher events)
    { _repo = repo; _tokens = tokens; _events = events; }

    public async Task<Unit> Handle(DeleteUserCommand cmd, CancellationToken ct)
    {
        var user = await _repo.GetUserAsync(cmd.Id, ct) ?? throw new AegisNotFoundException("User", cmd.Id);
        user.Status = UserStatus.Deleted;
        user.IsDeleted = true;
        user.ReleaseIdentifiers();
        // As in LockUserHandler, a new stamp invalidates access tokens issued before the delete.
        user.SecurityStamp = Guid.NewGuid().ToString("N");
        await _repo.UpdateUserAsync(user, ct);
        await _tokens.RevokeAllForUserAsync(user.Id, "Account deleted", ct);
        await _repo.SaveAsync(ct);
        await _events.DispatchAsync(new SecurityStampChangedEvent(user.Id, user.SecurityStamp), ct);
        return Unit.Value;
    }
}
