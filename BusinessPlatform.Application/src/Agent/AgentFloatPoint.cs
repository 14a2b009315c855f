namespace BusinessPlatform.Application.Agent;

/// <summary>Where a float's cash sits — the point a mobile till moves it to and from.</summary>
public sealed record AgentFloatPoint(
    Guid FloatAccountId,
    AgentCommissionPoint Point,
    bool IsDefault = false);
