namespace Aegis.Security.Core.Entities;

/// <summary>
/// One condition of a policy (RuleType e.g. "claim", "time_window", "day_of_week", "ip_cidr").
/// </summary>
public class AegisPolicyRule : AegisEntity<Guid>
{
    public Guid PolicyId { get; set; }
    public string RuleType { get; set; } = default!;
    public string Operator { get; set; } = default!;
    public string? Attribute { get; set; }
    public string ExpectedValue { get; set; } = default!;
    public int Order { get; set; }
}
