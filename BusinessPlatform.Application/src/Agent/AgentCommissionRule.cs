using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Agent;

/// <summary>One commission rule: what a float is paid per <see cref="Kind"/>.</summary>
/// <remarks>
/// Rules resolve with a fall-through: a rule for a <em>specific</em> float beats
/// the tenant-wide (default) rule of the same <see cref="Kind"/>. So the shop
/// defaults one rate for every float and overrides a single one.
/// </remarks>
public sealed record AgentCommissionRule(
    AgentTxnKind Kind,
    CommissionMode Mode,
    decimal Value,
    Guid? FloatAccountId = null,
    bool IsDefault = false);
