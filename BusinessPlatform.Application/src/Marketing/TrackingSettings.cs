namespace BusinessPlatform.Application.Marketing;

/// <summary>
/// Server-rendered destination credentials/settings held as a single plain-text
/// <c>SiteSetting</c> — the same pattern as <see cref="SenderSettings"/>, since
/// these are not secrets and must be readable at <c>/api/public/boot</c>.
/// Empty / never-saved fields resolve to the pre-existing <c>appsettings</c> /
/// environment values so deployed config keeps working unchanged.
///
/// Server-side conversion APIs are configured in the same record as the pixels:
/// <c>MetaAccessToken</c> — Meta Conversions API; <c>Ga4*</c> — GA4 Measurement
/// Protocol; <c>TikTok*</c> — TikTok Events API.
/// </summary>
public sealed record TrackingSettings(
    string? GtmId = null,
    string? MetaPixelId = null,
    string? MetaAccessToken = null,
    string? MetaTestEventCode = null,
    string? Ga4MeasurementId = null,
    string? Ga4ApiSecret = null,
    bool ForwarderEnabled = false,
    string? ForwarderUrl = null,
    string? ForwarderSecret = null,
    string? TikTokPixelCode = null,
    string? TikTokAccessToken = null,
    string? TikTokTestEventCode = null,
    string? MetaAdAccountId = null,
    string? MetaAdsToken = null)
{
    /// <summary>
    /// Key of the single SiteSetting row that holds the whole record. Renaming it orphans
    /// previously saved values, so every field would fall back to config. New fields go at the end
    /// with a null or false default, so records saved before they existed still read, with the new
    /// field unset and resolving to its appsettings value.
    /// </summary>
    public const string SettingKey = "tracking.config";
}

/// <summary>
/// The read shape for the admin general-settings page. Secret fields are
/// write-only: only their "is set" flag is exposed. <c>Destinations</c> says what
/// actually fires right now (setting first, config fallback).
/// </summary>
public sealed record TrackingSettingsView(
    string? GtmId,
    string? MetaPixelId,
    bool MetaAccessTokenSet,
    string? MetaTestEventCode,
    string? Ga4MeasurementId,
    bool Ga4ApiSecretSet,
    bool ForwarderEnabled,
    string? ForwarderUrl,
    bool ForwarderSecretSet,
    IReadOnlyList<TrackingDestinationStatus> Destinations,
    string? TikTokPixelCode = null,
    bool TikTokAccessTokenSet = false,
    string? TikTokTestEventCode = null,
    string? MetaAdAccountId = null,
    bool MetaAdsTokenSet = false);
