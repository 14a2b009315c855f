namespace BusinessPlatform.Application.Marketing;

/// <summary>
/// Wijzigbare marketing-tracking-instellingen + tijdelijke API-token voor
/// de server-side Meta- en GA4-verzendingen.
/// </summary>
public sealed record SaveTrackingSettingsInput(string? GtmId, string? MetaPixelId, string? MetaAccessToken,
    string? MetaTestEventCode, string? Ga4MeasurementId, string? Ga4ApiSecret, bool ForwarderEnabled,
    string? ForwarderUrl, string? ForwarderSecret,
    string? TikTokPixelCode = null, string? TikTokAccessToken = null, string? TikTokTestEventCode = null,
    string? MetaAdAccountId = null, string? MetaAdsToken = null);
