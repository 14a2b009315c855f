namespace Aegis.Security.Core.Entities;

/// <summary>
/// A named permission (e.g. "Aegis.User.List"), optionally grouped under a module.
/// </summary>
public class AegisPermission : AegisEntity<Guid>
{
    public string Name { get; set; } = default!;
    public string DisplayName { get; set; } = default!;
    public string? Description { get; set; }
    public Guid? ModuleId { get; set; }
    public bool IsSystem { get; set; }
}
