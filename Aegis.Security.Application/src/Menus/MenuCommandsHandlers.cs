/*
 * MediatR request records for creating, updating, deleting and reordering menus; create and update
 * answer with a MenuDto, delete and reorder with Unit.
 */
using Aegis.Security.Application.Dtos;
using MediatR;

namespace Aegis.Security.Application.Menus;

public sealed record CreateMenuCommand(
    Guid? ParentId,
    string Name,
    string DisplayName,
    string? Icon,
    string? Url,
    string? RouteName,
    Guid? RouteId,
    Guid? ModuleId,
    int Order,
    bool IsVisible,
    bool OpenInNewTab,
    string? CssClass,
    IReadOnlyList<string> Permissions) : IRequest<MenuDto>;

/// <summary>
/// ParentId and ClearParent have defaults, so callers may leave them out.
/// </summary>
public sealed record UpdateMenuCommand(
    Guid Id,
    string DisplayName,
    string? Icon,
    string? Url,
    Guid? ModuleId,
    int? Order,
    bool? IsVisible,
    bool? OpenInNewTab,
    string? CssClass,
    Guid? ParentId = null,
    bool ClearParent = false) : IRequest<MenuDto>;

public sealed record DeleteMenuCommand(Guid Id) : IRequest<Unit>;

public sealed record ReorderMenusCommand(IReadOnlyList<MenuOrder> Items) : IRequest<Unit>;

/// <summary>
/// Element of ReorderMenusCommand.Items, pairing a menu Id with an Order and optional ParentId.
/// </summary>
public sealed record MenuOrder(Guid Id, int Order, Guid? ParentId);
