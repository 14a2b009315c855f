/*
 * Applies a partial update to an existing menu: each nullable command field overwrites the entity
 * only when set, and the parent is either cleared or moved after checks that the move forms no
 * cycle. The result is saved, a menu-changed event is dispatched, and the updated menu is returned
 * as a DTO.
 */
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Events;
using Aegis.Security.Core.Exceptions;
using MediatR;

namespace Aegis.Security.Application.Menus;

public sealed class UpdateMenuHandler
    : IRequestHandler<UpdateMenuCommand, MenuDto>
{
    private readonly IAegisRepo _repo;
    private readonly IDomainEventDispatcher _events;

    public UpdateMenuHandler(IAegisRepo repo, IDomainEventDispatcher events)
    { _repo = repo; _events = events; }

    public async Task<MenuDto> Handle(UpdateMenuCommand cmd, CancellationToken ct)
    {
        var menu = await _repo.GetMenuAsync(cmd.Id, ct)
            ?? throw new AegisNotFoundException("Menu", cmd.Id);
        // Null means leave unchanged, so these fields cannot be set to null through this command.
        if (cmd.DisplayName is not null) menu.DisplayName = cmd.DisplayName;
        if (cmd.Icon is not null)        menu.Icon = cmd.Icon;
        if (cmd.Url is not null)         menu.Url = cmd.Url;
        if (cmd.ModuleId is not null)    menu.ModuleId = cmd.ModuleId;
        if (cmd.Order is not null)       menu.Order = cmd.Order.Value;
        if (cmd.IsVisible is not null)   menu.IsVisible = cmd.IsVisible.Value;
        if (cmd.OpenInNewTab is not null) menu.OpenInNewTab = cmd.OpenInNewTab.Value;
        if (cmd.CssClass is not null)     menu.CssClass = cmd.CssClass;
        // ClearParent takes precedence over ParentId when both are set.
        if (cmd.ClearParent)              menu.ParentId = null;
        else if (cmd.ParentId is { } parentId)
        {
            if (parentId == menu.Id)
                throw new AegisConflictException("A menu cannot be its own parent.");
            // ── Cycle detection: walk parent chain and ensure we never
            // reach back to this menu.
            var visited = new HashSet<Guid> { menu.Id };
            var p = await _repo.GetMenuAsync(parentId, ct)
                ?? throw new AegisNotFoundException("Parent menu", parentId);
            // Example: moving A under B while B's parent is A, visited starts as {A}, B is added,
            // then A fails to add and the move is rejected. The walk ends at a root, or when a
            // parent id no longer resolves to a menu.
            while (p is not null)
            {
                if (!visited.Add(p.Id))
                    throw new AegisConflictException("Cannot move menu — would create a cycle.");
                if (p.ParentId is null) break;
                p = await _repo.GetMenuAsync(p.ParentId.Value, ct);
            }
            menu.ParentId = parentId;
        }
        await _repo.UpdateMenuAsync(menu, ct);
        await _repo.SaveAsync(ct);
        await _events.DispatchAsync(new Aegis.Security.Core.Events.MenuChangedEvent(menu.Id), ct);
        return menu.ToDto();
    }
}
