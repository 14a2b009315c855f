/*
 * Assigns named roles to an existing user, either adding to the current set or replacing it. It
 * then rotates the user's security stamp, saves, and publishes role-change and stamp-change
 * events. Each role name is looked up upper-cased, and an unknown user or role throws not-found.
 */
using System.Linq;
using MediatR;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Core.Events;
using Aegis.Security.Core.Exceptions;

namespace Aegis.Security.Application.Users;

public sealed class AssignRolesHandler : IRequestHandler<AssignRolesCommand, Unit>
{
    private readonly IAegisRepo _repo;
    private readonly IAegisClock _clock;
    private readonly IDomainEventDispatcher _events;
    public AssignRolesHandler(IAegisRepo repo, IAegisClock clock, IDomainEventDispatcher events)
    { _repo = repo; _clock = clock; _events = events; }

    public async Task<Unit> Handle(AssignRolesCommand cmd, CancellationToken ct)
    {
        var user = await _repo.GetUserAsync(cmd.UserId, ct) ?? throw new AegisNotFoundException("User", cmd.UserId);
        // With Replace, links are cleared before any lookup, so an unknown role name later throws
        // after the in-memory collection is already empty; SaveAsync is never reached in that
        // case.
        if (cmd.Replace) user.UserRoles.Clear();

        foreach (var rn in cmd.RoleNames)
        {
            var role = await _repo.GetRoleByNameAsync(rn.ToUpperInvariant(), ct) ?? throw new AegisNotFoundException("Role", rn);
            // Skips roles the user already holds, so a duplicate name in the request or an
            // existing role never adds a second link.
            if (!user.UserRoles.Any(x => x.RoleId == role.Id))
                user.UserRoles.Add(new UserRole { UserId = user.Id, RoleId = role.Id, AssignedAt = _clock.UtcNow });
        }
        user.SecurityStamp = System.Guid.NewGuid().ToString("N");   // role changes invalidate outstanding access tokens
        await _repo.UpdateUserAsync(user, ct);
        await _repo.SaveAsync(ct);
        // Both events are published only after SaveAsync returns, and the stamp event carries the
        // new stamp value.
        await _events.DispatchAsync(new UserRolesChangedEvent(user.Id), ct);
        await _events.DispatchAsync(new SecurityStampChangedEvent(user.Id, user.SecurityStamp), ct);
        return Unit.Value;
    }
}
