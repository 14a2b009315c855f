namespace BusinessPlatform.Application.Marketing;

/// <summary>Payload — visitorId + קליקים נצפים.</summary>
public sealed record AttributionInput(string VisitorId, AttributionTouch First, AttributionTouch Last);
