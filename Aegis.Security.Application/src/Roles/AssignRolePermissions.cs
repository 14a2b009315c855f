/*
 * Grants named permissions to an existing role, optionally replacing its current grants. The
 * handler loads the role and resolves each permission name. For each permission the role lacks, it
 * adds a RolePermission join stamped with the clock's time. It then updates and saves the role
 * and, only after saving, dispatches a RolePermissionsChangedEvent.
 */
using MediatR;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Core.Events;
using Aegis.Security.Core.Exceptions;

namespace Aegis.Security.Application.Roles;

public sealed record AssignRolePermissionsCommand(Guid RoleId, IReadOnlyList<string> Permissions, bool Replace = false) : IRequest<Unit>;

public sealed class AssignRolePermissionsHandler : IRequestHandler<AssignRolePermissionsCommand, Unit>
{
    private readonly IAegisRepo _repo;
    private readonly IAegisClock _clock;
    private readonly IDomainEventDispatcher _events;
    public AssignRolePermissionsHandler(IAegisRepo repo, IAegisClock clock, IDomainEventDispatcher events)
    {
        _repo = repo; _clock = clock; _events = events;
    }

    public async Task<Unit> Handle(AssignRolePermissionsCommand cmd, CancellationToken ct)
    {
        var role = await _repo.GetRoleAsync(cmd.RoleId, ct) ?? throw new AegisNotFoundException("Role", cmd.RoleId);

        // With Replace set, every existing grant is dropped first, so the resulting set is exactly
        // the listed permissions.
        if (cmd.Replace)
            role.RolePermissions.Clear();

        foreach (var pn in cmd.Permissions)
        {
            // An unknown name throws here, before SaveAsync, so the command stops on the first bad
            // name.
            var p = await _repo.GetPermissionByNameAsync(pn, ct) ?? throw new AegisNotFoundException("Permission", pn);
            // Skips a permission the role already has; this also covers a name repeated in the
            // list, because an earlier addition is already in the collection.
            if (!role.RolePermissions.Any(rp => rp.PermissionId == p.Id))
            {
                role.RolePermissions.Add(new RolePermission
                {
                    RoleId = role.Id,
                    PermissionId = p.Id,
                    GrantedAt = _clock.UtcNow
                });
            }
        }

        await _repo.UpdateRoleAsync(role, ct);
        await _repo.SaveAsync(ct);

        await _events.DispatchAsync(new RolePermissionsChangedEvent(role.Id), ct);

        return Unit.Value;
    }
}
