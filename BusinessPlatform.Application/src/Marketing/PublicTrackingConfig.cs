namespace BusinessPlatform.Application.Marketing;

/// <summary>
/// Alleen het publiek-veilige deel van de tracking-configuratie — geen ad-pixel-
/// of API-secrets — dat naar de marketing-site gaat via de tracking.js-boot-endpoint.
/// </summary>
public sealed record PublicTrackingConfig(string? GtmId);
