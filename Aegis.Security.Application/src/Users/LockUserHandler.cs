/*
 * Locks a user for a number of minutes or indefinitely, rotates the security stamp and revokes all
 * of the user's tokens. It then saves and publishes a stamp-change event. An unknown id throws
 * not-found.
 */
using System;
using MediatR;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Events;
using Aegis.Security.Core.Exceptions;

namespace Aegis.Security.Application.Users;

public sealed class LockUserHandler : IRequestHandler<LockUserCommand, Unit>
{
    private readonly IAegisRepo _repo;
    private readonly IAegisClock _clock;
    private readonly ITokenService _tokens;
    private readonly IDomainEventDispatcher _events;

    public LockUserHandler(IAegisRepo repo, IAegisClock clock, ITokenService tokens, IDomainEventDispatcher events)
    { _repo = repo; _clock = clock; _tokens = tokens; _events = events; }

    public async Task<Unit> Handle(LockUserCommand cmd, CancellationToken ct)
    {
        var user = await _repo.GetUserAsync(cmd.Id, ct) ?? throw new AegisNotFoundException("User", cmd.Id);
        user.LockoutEnabled = true;
        // A null Minutes means no end, so LockoutEnd becomes DateTimeOffset.MaxValue; Minutes = 30
        // at 10:00 UTC gives 10:30 UTC.
        user.LockoutEnd = cmd.Minutes is null ? DateTimeOffset.MaxValue : _clock.UtcNow.AddMinutes(cmd.Minutes.Value);
        user.SecurityStamp = Guid.NewGuid().ToString("N");          // invalidate outstanding access tokens
        await _repo.UpdateUserAsync(user, ct);
        // Revocation is awaited before SaveAsync, and the event is published only after the save.
        await _tokens.RevokeAllForUserAsync(user.Id, "Account locked", ct);
        await _repo.SaveAsync(ct);
        await _events.DispatchAsync(new SecurityStampChangedEvent(user.Id, user.SecurityStamp), ct);
        return Unit.Value;
    }
}
