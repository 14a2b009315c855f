/*
 * Menu tree nodes that point up through ParentId and down through their own Children list, with
 * MenuTreeDto wrapping the top-level list.
 */
namespace Aegis.Security.Core.Models;

public sealed class MenuNode
{
    public Guid Id { get; init; }
    public Guid? ParentId { get; init; }
    public string Name { get; init; } = default!;
    public string DisplayName { get; init; } = default!;
    public string? Icon { get; init; }
    public string? Url { get; init; }
    public string? RouteName { get; init; }
    public Guid? ModuleId { get; init; }
    public int Order { get; init; }
    public bool OpenInNewTab { get; init; } = false;
    public string? CssClass { get; init; }
    /// <summary>
    /// Starts empty rather than null, so a leaf can be walked without a null check.
    /// </summary>
    public List<MenuNode> Children { get; set; } = new();
}

public sealed class MenuTreeDto
{
    public List<MenuNode> Nodes { get; set; } = new();
}
