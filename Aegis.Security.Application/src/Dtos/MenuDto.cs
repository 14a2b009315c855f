namespace Aegis.Security.Application.Dtos;

/// <summary>
/// Data transfer object for menu items.
/// </summary>
/// <param name="Id">The unique identifier of the menu item.</param>
/// <param name="ParentId">The optional parent menu item identifier.</param>
/// <param name="Name">The system name of the menu item.</param>
/// <param name="DisplayName">The human-readable display name of the menu item.</param>
/// <param name="Icon">The optional icon associated with the menu item.</param>
/// <param name="Url">The optional URL for the menu item.</param>
/// <param name="RouteName">The optional route name for the menu item.</param>
/// <param name="RouteId">The optional route identifier associated with the menu item.</param>
/// <param name="ModuleId">The optional module identifier associated with the menu item.</param>
/// <param name="Order">The display order of the menu item.</param>
/// <param name="IsVisible">Indicates whether the menu item is visible.</param>
/// <param name="OpenInNewTab">Indicates whether the menu item opens in a new tab.</param>
/// <param name="CssClass">The optional CSS class name for styling.</param>
/// <param name="Permissions">The list of permission names required to access the menu item.</param>
/// <param name="Roles">The list of role names required to access the menu item.</param>
/// <param name="PolicyIds">The list of policy identifiers explicitly assigned to this menu item.</param>
public sealed record MenuDto(
    Guid Id,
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
    IReadOnlyList<string> Permissions,
    IReadOnlyList<string> Roles,
    IReadOnlyList<Guid>? PolicyIds = null);
