using Aegis.Security.Core.Entities.Joins;

namespace Aegis.Security.Core.Entities;

/// <summary>
/// A menu node; ParentId is null for a root. Visibility per user follows its permission and role
/// links (and RequiredPermission, when set).
/// </summary>
public class AegisMenu : AegisEntity<Guid>
{
    public Guid? ParentId { get; set; }
    public string Name { get; set; } = default!;
    public string DisplayName { get; set; } = default!;
    public string? Icon { get; set; }
    public string? Url { get; set; }
    public string? RouteName { get; set; }
    public Guid? RouteId { get; set; }
    public Guid? ModuleId { get; set; }
    public int Order { get; set; }
    public bool IsVisible { get; set; }
    public bool OpenInNewTab { get; set; }
    public string? CssClass { get; set; }
    public string? RequiredPermission { get; set; }

    public ICollection<MenuPermission> MenuPermissions { get; set; } = new List<MenuPermission>();
    public ICollection<MenuRole> MenuRoles { get; set; } = new List<MenuRole>();
}
