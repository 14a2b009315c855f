using Aegis.Security.Core.Entities.Joins;

namespace Aegis.Security.Core.Entities;

/// <summary>
/// A role; looked up by NormalizedName (upper-invariant Name). System roles cannot be deleted.
/// </summary>
public class AegisRole : AegisEntity<Guid>
{
    public string Name { get; set; } = default!;
    public string NormalizedName { get; set; } = default!;
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public bool IsSystem { get; set; }

    public ICollection<RolePermission> RolePermissions { get; set; } = new List<RolePermission>();
}
