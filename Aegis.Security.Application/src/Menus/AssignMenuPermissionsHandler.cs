/*
 * Loads a menu, clears its permission links first when Replace is set, then adds a link for each
 * named permission not already linked, saves, and dispatches a menu-changed event for that menu.
 * An unknown menu or permission name throws not-found before SaveAsync runs, so this handler saves
 * none of the links added earlier in the loop.
 */
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Core.Events;
using Aegis.Security.Core.Exceptions;
using MediatR;

namespace Aegis.Security.Application.Menus;

public sealed class AssignMenuPermissionsHandler : IRequestHandler<AssignMenuPermissionsCommand, Unit>
{
    private readonly IAegisRepo _repo;
    private readonly IDomainEventDispatcher _events;

    public AssignMenuPermissionsHandler(IAegisRepo repo, IDomainEventDispatcher events)
    { _repo = repo; _events = events; }

    public async Task<Unit> Handle(AssignMenuPermissionsCommand cmd, CancellationToken ct)
    {
        var menu = await _repo.GetMenuAsync(cmd.MenuId, ct)
            ?? throw new AegisNotFoundException("Menu", cmd.MenuId);

        if (cmd.Replace)
        {
            // Clearing first means the duplicate check below only sees links added in this call,
            // so Replace leaves exactly the given set.
            menu.MenuPermissions.Clear();
        }

        foreach (var pn in cmd.Permissions)
        {
            var perm = await _repo.GetPermissionByNameAsync(pn, ct)
                ?? throw new AegisNotFoundException("Permission", pn);
            // Skips names that resolve to an already-linked permission, including a name repeated
            // within the same request.
            if (menu.MenuPermissions.Any(x => x.PermissionId == perm.Id)) continue;
            menu.MenuPermissions.Add(new MenuPermission
            {
                MenuId = menu.Id,
                PermissionId = perm.Id,
                PermissionName = perm.Name
            });
        }
        await _repo.UpdateMenuAsync(menu, ct);
        await _repo.SaveAsync(ct);
        await _events.DispatchAsync(new Aegis.Security.Core.Events.MenuChangedEvent(menu.Id), ct);
        return Unit.Value;
    }
}
