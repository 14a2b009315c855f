/*
 * Builds a new menu entity with a fresh id from the command's fields, links any permissions that
 * resolve by name, adds and saves it, dispatches a menu-changed event and returns the menu as a
 * DTO.
 */
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Core.Events;
using MediatR;

namespace Aegis.Security.Application.Menus;

public sealed class CreateMenuHandler
    : IRequestHandler<CreateMenuCommand, MenuDto>
{
    private readonly IAegisRepo _repo;
    private readonly IDomainEventDispatcher _events;

    public CreateMenuHandler(IAegisRepo repo, IDomainEventDispatcher events)
    { _repo = repo; _events = events; }

    public async Task<MenuDto> Handle(CreateMenuCommand cmd, CancellationToken ct)
    {
        // The id is generated here, before saving, so the permission links built below can already
        // carry it as their MenuId.
        var menu = new AegisMenu
        {
            Id = Guid.NewGuid(),
            ParentId = cmd.ParentId,
            Name = cmd.Name,
            DisplayName = cmd.DisplayName,
            Icon = cmd.Icon,
            Url = cmd.Url,
            RouteName = cmd.RouteName,
            RouteId = cmd.RouteId,
            ModuleId = cmd.ModuleId,
            Order = cmd.Order,
            IsVisible = cmd.IsVisible,
            OpenInNewTab = cmd.OpenInNewTab,
            CssClass = cmd.CssClass,
        };
        // A null or empty permission list adds no links, and names that do not resolve to a
        // permission are skipped without error rather than throwing as the assign handler does.
        if (cmd.Permissions is { Count: > 0 })
        {
            foreach (var pn in cmd.Permissions)
            {
                var p = await _repo.GetPermissionByNameAsync(pn, ct);
                if (p is not null)
                {
                    menu.MenuPermissions.Add(new MenuPermission
                    {
                        MenuId = menu.Id,
                        PermissionId = p.Id,
                        PermissionName = p.Name,
                    });
                }
            }
        }
                        await _repo.AddMenuAsync(menu, ct);
        await _repo.SaveAsync(ct);
        // The event is dispatched after SaveAsync, so it is raised only if saving did not throw.
        await _events.DispatchAsync(new Aegis.Security.Core.Events.MenuChangedEvent(menu.Id), ct);
        return menu.ToDto();
    }
}
