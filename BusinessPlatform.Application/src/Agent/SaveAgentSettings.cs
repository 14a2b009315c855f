namespace BusinessPlatform.Application.Agent;

/// <summary>
/// v2.8.2 Agent module — the agent settings as one payload: commission rules plus
/// optional float points, offer packs and float defaults.
/// </summary>
public sealed record SaveAgentSettings(
    IReadOnlyList<AgentCommissionRule> Rules,
    IReadOnlyList<AgentFloatPoint>? Points = null,
    IReadOnlyList<AgentOfferPack>? Offers = null,
    IReadOnlyList<AgentFloatDefault>? Defaults = null);
