/*
 * Writes per-user permission entries, storing the command's Grant value on each. Every name is
 * resolved to a permission, then the user's existing entry is updated or a new one added.
 * Afterwards the security stamp is rotated, the user is saved once, and two events follow in
 * order.
 */
using MediatR;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Core.Events;
using Aegis.Security.Core.Exceptions;

namespace Aegis.Security.Application.Users;

public sealed class GrantUserPermissionsHandler : IRequestHandler<GrantUserPermissionsCommand, Unit>
{
    private readonly IAegisRepo _repo;
    private readonly IAegisClock _clock;
    private readonly IDomainEventDispatcher _events;

    public GrantUserPermissionsHandler(IAegisRepo repo, IAegisClock clock, IDomainEventDispatcher events)
    {
        _repo = repo;
        _clock = clock;
        _events = events;
    }

    public async Task<Unit> Handle(GrantUserPermissionsCommand cmd, CancellationToken ct)
    {
        var user = await _repo.GetUserAsync(cmd.UserId, ct)
            ?? throw new AegisNotFoundException("User", cmd.UserId);

        foreach (var permName in cmd.Permissions)
        {
            // An unknown name throws before any save, even if earlier names were already applied
            // in memory.
            var perm = await _repo.GetPermissionByNameAsync(permName, ct)
                ?? throw new AegisNotFoundException("Permission", permName);

            // Matching by permission ID keeps one entry per permission; a repeated name just
            // writes the same Grant again.
            var existing = user.UserPermissions.FirstOrDefault(x => x.PermissionId == perm.Id);
            if (existing is null)
            {
                user.UserPermissions.Add(new UserPermission
                {
                    UserId = user.Id,
                    PermissionId = perm.Id,
                    Grant = cmd.Grant,
                    GrantedAt = _clock.UtcNow
                });
            }
            else
            {
                // An updated entry keeps its original GrantedAt.
                existing.Grant = cmd.Grant;
            }
        }

        // Rotated even for an empty permission list, so every call changes the stamp.
        user.SecurityStamp = Guid.NewGuid().ToString("N");
        await _repo.UpdateUserAsync(user, ct);
        await _repo.SaveAsync(ct);
        await _events.DispatchAsync(new UserPermissionsChangedEvent(user.Id), ct);
        await _events.DispatchAsync(new SecurityStampChangedEvent(user.Id, user.SecurityStamp), ct);
        return Unit.Value;
    }
}
