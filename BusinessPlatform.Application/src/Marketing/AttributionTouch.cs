namespace BusinessPlatform.Application.Marketing;

/// <summary>
/// Eén attributie-raak uit de 5-deel-cookie — herbruikbaar binnen BC Marketing
/// (bron/campagne-rapport) en voor later cross-BC hergebruik (visie: attributie over
/// funnel/Project Manager/Presentation heen). De Application-laag kent de cookie-codering niet.
/// </summary>
public sealed record AttributionTouch(
    string? Source,
    string? Medium,
    string? Campaign,
    string? Content,
    string? Term,
    string? ClickType,
    string? Referrer,
    string? LandingPage,
    DateTimeOffset? At);
