namespace Aegis.Security.Core.Entities;

/// <summary>
/// ABAC policy bound to routes, menus or roles. Effect is "allow" or "deny"; Combinator "any" or
/// "all" says how its rules combine. Lower Priority is evaluated first.
/// </summary>
public class AegisPolicy : AegisEntity<Guid>
{
    public string Name { get; set; } = default!;
    public string DisplayName { get; set; } = default!;
    public string? Description { get; set; }
    public string Effect { get; set; } = default!;
    public string Combinator { get; set; } = default!;
    public int Priority { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsSystem { get; set; }

    public ICollection<AegisPolicyRule> Rules { get; set; } = new List<AegisPolicyRule>();
}
