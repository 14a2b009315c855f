namespace Aegis.Security.Core.Entities;

/// <summary>
/// A functional area grouping permissions and menus.
/// </summary>
public class AegisModule : AegisEntity<Guid>
{
    public string Name { get; set; } = default!;
    public string DisplayName { get; set; } = default!;
    public string? Description { get; set; }
    public string? Icon { get; set; }
    public int Order { get; set; }
    public bool IsSystem { get; set; }
}
