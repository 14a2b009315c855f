/*
 * Links roles to a menu by name the same way permissions are linked: load the menu or throw
 * not-found, clear existing role links when Replace is set, add each role not yet linked, save,
 * then dispatch a menu-changed event.
 */
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Core.Events;
using Aegis.Security.Core.Exceptions;
using MediatR;

namespace Aegis.Security.Application.Menus;

public sealed class AssignMenuRolesHandler : IRequestHandler<AssignMenuRolesCommand, Unit>
{
    private readonly IAegisRepo _repo;
    private readonly IDomainEventDispatcher _events;

    public AssignMenuRolesHandler(IAegisRepo repo, IDomainEventDispatcher events)
    { _repo = repo; _events = events; }

    public async Task<Unit> Handle(AssignMenuRolesCommand cmd, CancellationToken ct)
    {
        var menu = await _repo.GetMenuAsync(cmd.MenuId, ct)
            ?? throw new AegisNotFoundException("Menu", cmd.MenuId);

        if (cmd.Replace)
        {
            menu.MenuRoles.Clear();
        }

        foreach (var rn in cmd.Roles)
        {
            // Role names are upper-cased before lookup, so "admin" and "Admin" resolve to the same
            // role, while the not-found exception reports the name as given.
            var role = await _repo.GetRoleByNameAsync(rn.ToUpperInvariant(), ct)
                ?? throw new AegisNotFoundException("Role", rn);
            if (menu.MenuRoles.Any(x => x.RoleId == role.Id)) continue;
            menu.MenuRoles.Add(new MenuRole { MenuId = menu.Id, RoleId = role.Id });
        }
        await _repo.UpdateMenuAsync(menu, ct);
        await _repo.SaveAsync(ct);
        await _events.DispatchAsync(new Aegis.Security.Core.Events.MenuChangedEvent(menu.Id), ct);
        return Unit.Value;
    }
}
