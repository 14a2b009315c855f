/*
 * Keeps two sets of tracking settings. One is fixed when the store is built, from configuration
 * and options. The other is stored as JSON under the "tracking.config" platform setting and cached
 * in a volatile field. Effective merges the two field by field. TrackingSettingsRefresher calls
 * ReloadAsync once at start and then after each five-minute wait, and SaveAsync writes to the
 * settings service before it replaces the cache.
 */
using System.Text.Json;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Application.Subscriptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Runtime-editable tracking settings. The environment supplies a first value (deployment side), the store takes precedence
/// as soon as it holds something — cached in memory so request handling is not on a query, refreshed every five minutes in the background.
/// </summary>
public sealed class TrackingSettingsStore : ITrackingSettings
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly IServiceScopeFactory _scopes;
    private readonly TrackingSettings _env;
    private readonly ILogger<TrackingSettingsStore> _log;
    /// <summary>
    /// Starts empty, so until the first reload Effective returns the environment values.
    /// </summary>
    private volatile TrackingSettings _stored = new();

    public TrackingSettingsStore(IServiceScopeFactory scopes, IOptions<MetaMarketingOptions> meta, IOptions<Ga4MarketingOptions> ga4,
        IConfiguration config, ILogger<TrackingSettingsStore> log)
    {
        _scopes = scopes;
        _log = log;
        // The forwarder fields are always off or null here, so they can only come from the stored
        // settings.
        _env = new TrackingSettings(
            GtmId: config["NEXT_PUBLIC_GTM_ID"] ?? config["Marketing:GtmId"],
            MetaPixelId: meta.Value.PixelId,
            MetaAccessToken: meta.Value.AccessToken,
            MetaTestEventCode: meta.Value.TestEventCode,
            Ga4MeasurementId: ga4.Value.MeasurementId,
            Ga4ApiSecret: ga4.Value.ApiSecret,
            ForwarderEnabled: false,
            ForwarderUrl: null,
            ForwarderSecret: null,
            TikTokPixelCode: config["TIKTOK_PIXEL_CODE"],
            TikTokAccessToken: config["TIKTOK_ACCESS_TOKEN"]);
    }

    public TrackingSettings Stored => _stored;

    public TrackingSettings Effective
    {
        get
        {
            // Reads the volatile field once, so every merged field comes from the same stored
            // instance even if a reload swaps it meanwhile.
            var s = _stored;
            // Fields without an environment counterpart (forwarder, TikTok test code, Meta ad
            // account and ads token) are taken from the stored settings as they are.
            return new TrackingSettings(
                Pick(s.GtmId, _env.GtmId),
                Pick(s.MetaPixelId, _env.MetaPixelId),
                Pick(s.MetaAccessToken, _env.MetaAccessToken),
                Pick(s.MetaTestEventCode, _env.MetaTestEventCode),
                Pick(s.Ga4MeasurementId, _env.Ga4MeasurementId),
                Pick(s.Ga4ApiSecret, _env.Ga4ApiSecret),
                s.ForwarderEnabled, s.ForwarderUrl, s.ForwarderSecret,
                Pick(s.TikTokPixelCode, _env.TikTokPixelCode),
                Pick(s.TikTokAccessToken, _env.TikTokAccessToken),
                s.TikTokTestEventCode,
                s.MetaAdAccountId, s.MetaAdsToken);
        }
    }

    public TrackingSettings Environment => _env;

    public async Task ReloadAsync(CancellationToken ct)
    {
        try
        {
            // The settings service is resolved from a new scope on each call, so the store keeps
            // no scoped service alive.
            using var scope = _scopes.CreateScope();
            var raw = await scope.ServiceProvider.GetRequiredService<IPlatformSettingsService>().GetAsync("tracking.config", ct);
            // A blank value or a JSON "null" clears the stored settings, and Effective then falls
            // back fully to the environment.
            _stored = string.IsNullOrWhiteSpace(raw) ? new TrackingSettings() : JsonSerializer.Deserialize<TrackingSettings>(raw, Json) ?? new TrackingSettings();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation still propagates, but any other failure leaves the last good cache in
            // place.
            _log.LogWarning(ex, "Could not load tracking settings; keeping the previous ones.");
        }
    }

    public async Task SaveAsync(TrackingSettings settings, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IPlatformSettingsService>().SetAsync("tracking.config", JsonSerializer.Serialize(settings, Json), ct);
        // The cache is replaced only after SetAsync returns, so if the write throws, Effective
        // keeps the old values.
        _stored = settings;
    }

    /// <summary>
    /// A whitespace-only stored value counts as unset, so for example a stored GtmId of " " yields
    /// the environment GtmId.
    /// </summary>
    private static string? Pick(string? stored, string? env) => string.IsNullOrWhiteSpace(stored) ? env : stored;
}

public sealed class TrackingSettingsRefresher(ITrackingSettings settings) : Microsoft.Extensions.Hosting.BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await settings.ReloadAsync(stoppingToken);
            // Cancellation during the wait ends the loop quietly.
            try { await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken); } catch (OperationCanceledException) { break; }
        }
    }
}
