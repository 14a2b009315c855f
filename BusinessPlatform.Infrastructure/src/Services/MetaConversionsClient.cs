/*
 * Turns a ConversionEvent into a Meta Conversions API request and posts it for the configured
 * pixel. SendAsync checks that a pixel id and access token exist, builds the URL, serialises the
 * dictionary from BuildPayload and reports back an (ok, detail) pair instead of throwing.
 * BuildPayload puts the subject's match keys into user_data, hashing each through Sha256 after
 * normalising it, and puts value, currency and catalog ids into custom_data. PhoneDigits prepares
 * the phone key before hashing. Every send reads the settings snapshot taken in the constructor.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BusinessPlatform.Application.Marketing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Meta (Facebook) Conversions API. Takes every event (the interface's default Handles and MaxAge:
/// a browser-mirrored event shares its event_id with the pixel, which Meta deduplicates within two
/// days). Match keys are hashed (SHA-256 of the normalised value); fbp/fbc, IP and user agent go
/// in plain, as the API expects.
/// </summary>
public sealed class MetaConversionsClient : IConversionDestination
{
    /// <summary>
    /// Web defaults camel-case property names, but the payload is built from dictionaries, and
    /// dictionary keys are not renamed by that policy, so keys such as "event_name" go out exactly
    /// as written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly IHttpClientFactory _http;
    private readonly TrackingSettings _settings;
    private readonly string _apiVersion;
    private readonly string _baseUrl;
    private readonly ILogger<MetaConversionsClient> _log;

    public MetaConversionsClient(IHttpClientFactory http, IOptions<MetaMarketingOptions> options, ITrackingSettings settings,
        ILogger<MetaConversionsClient> log)
    {
        _http = http;
        // The Effective settings are taken once here; IsConfigured, the URL and the test event
        // code all read this object.
        _settings = settings.Effective;
        // A blank or missing ApiVersion falls back to "v21.0"; any other value is trimmed before
        // it becomes a path segment.
        _apiVersion = string.IsNullOrWhiteSpace(options.Value.ApiVersion) ? "v21.0" : options.Value.ApiVersion.Trim();
        _baseUrl = options.Value.BaseUrl;
        _log = log;
    }

    /// <summary>The tracking admin screen reports this destination's source under "Meta".</summary>
    public string Name => "Meta";

    /// <summary>
    /// Both the pixel id and the access token must be non-blank; either one missing makes SendAsync
    /// refuse at once.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(_settings.MetaPixelId) && !string.IsNullOrWhiteSpace(_settings.MetaAccessToken);

    public async Task<(bool ok, string detail)> SendAsync(ConversionEvent conversion, CancellationToken ct)
    {
        // An unconfigured destination returns a failure detail without building a payload or
        // making any HTTP call.
        if (!IsConfigured) return (false, "Meta pixel is not configured.");

        // Both the pixel id and the token are trimmed and escaped; the token travels as the
        // access_token query parameter, not in a header.
        var url = $"{_baseUrl}/{_apiVersion}/{Uri.EscapeDataString(_settings.MetaPixelId!.Trim())}/events" +
                  $"?access_token={Uri.EscapeDataString(_settings.MetaAccessToken!.Trim())}";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonSerializer.Serialize(BuildPayload(conversion), Json), Encoding.UTF8, "application/json"),
            };
            // The client is asked for by the name of this class, so any named-client setup
            // registered under that name applies.
            using var res = await _http.CreateClient(nameof(MetaConversionsClient)).SendAsync(request, ct);
            if (res.IsSuccessStatusCode) return (true, "");
            var body = await res.Content.ReadAsStringAsync(ct);
            // Only the first 400 characters of the response body are kept, so a long error page
            // yields a status code plus a bounded excerpt, e.g. "400 {…}".
            var error = $"{(int)res.StatusCode} {(body.Length <= 400 ? body : body[..400])}";
            _log.LogWarning("Meta Conversions API rejected {Event}: {Error}", conversion.EventName, error);
            return (false, error);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter lets cancellation propagate to the caller; any other failure is logged
            // and reduced to its exception type name, such as "HttpRequestException".
            _log.LogWarning(ex, "Meta Conversions API call failed for {Event}", conversion.EventName);
            return (false, ex.GetType().Name);
        }
    }

    internal Dictionary<string, object> BuildPayload(ConversionEvent c)
    {
        var s = c.Subject;
        var user = new Dictionary<string, object>();
        // A null value adds nothing, so a missing key is left out of user_data entirely; a present
        // one becomes a one-element array holding its hex hash.
        void Hashed(string key, string? value) { if (value is not null) user[key] = new[] { Sha256(value) }; }
        Hashed("em", string.IsNullOrWhiteSpace(s.Email) || s.Email.EndsWith("@phone.cytanex", StringComparison.OrdinalIgnoreCase)
            ? null : s.Email.Trim().ToLowerInvariant());
        Hashed("ph", PhoneDigits(s.Phone));
        // The "N" format writes the Guid as 32 hex digits without hyphens, so the same user always
        // hashes to the same external_id.
        Hashed("external_id", s.UserId?.ToString("N"));
        if (!string.IsNullOrWhiteSpace(s.FullName))
        {
            // First name is the first word; last name the last one when there are two or more.
            var parts = s.FullName.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // "Rahim Uddin Ahmed" gives fn "rahim" and ln "ahmed"; a single word such as "Rahim"
            // gives fn only.
            Hashed("fn", parts[0]);
            if (parts.Length > 1) Hashed("ln", parts[^1]);
        }
        // Only letters survive, so "Dhaka-1205" hashes as "dhaka".
        Hashed("ct", string.IsNullOrWhiteSpace(s.City) ? null : new string(s.City.ToLowerInvariant().Where(char.IsLetter).ToArray()));
        Hashed("country", string.IsNullOrWhiteSpace(s.Country) ? null : s.Country.Trim().ToLowerInvariant());
        // Browser cookies, IP and user agent are sent as given, unhashed and not normalised.
        if (!string.IsNullOrWhiteSpace(s.Fbp)) user["fbp"] = s.Fbp;
        if (!string.IsNullOrWhiteSpace(s.Fbc)) user["fbc"] = s.Fbc;
        if (!string.IsNullOrWhiteSpace(s.IpAddress)) user["client_ip_address"] = s.IpAddress;
        if (!string.IsNullOrWhiteSpace(s.UserAgent)) user["client_user_agent"] = s.UserAgent;

        var custom = new Dictionary<string, object>();
        if (c.Value is { } value)
        {
            // The value is rounded to two places (1234.567 becomes 1234.57), and currency is added
            // only with it, defaulting to "BDT" when none is given.
            custom["value"] = decimal.Round(value, 2);
            custom["currency"] = c.CurrencyCode ?? "BDT";
        }
        // content_ids and content_type appear only when CatalogIds.From finds at least one id.
        if (CatalogIds.From(c.Properties) is { Length: > 0 } ids)
        {
            custom["content_ids"] = ids;
            custom["content_type"] = "product";
        }
        if (c.Properties?.GetValueOrDefault("content_name") is { } contentName) custom["content_name"] = contentName;

        var item = new Dictionary<string, object>
        {
            ["event_name"] = c.EventName,
            ["event_time"] = c.OccurredAtUtc.ToUnixTimeSeconds(),
            ["event_id"] = c.EventId,
            ["action_source"] = "website",
            ["user_data"] = user,
        };
        if (!string.IsNullOrWhiteSpace(s.SourceUrl)) item["event_source_url"] = s.SourceUrl;
        // custom_data is left out when it stays empty, i.e. no value, no ids and no content_name.
        if (custom.Count > 0) item["custom_data"] = custom;

        // The API takes a batch, so the single event is wrapped as a one-element data array.
        var payload = new Dictionary<string, object> { ["data"] = new[] { item } };
        // A test code only when one is configured: it routes events to the Test Events tab.
        if (!string.IsNullOrWhiteSpace(_settings.MetaTestEventCode)) payload["test_event_code"] = _settings.MetaTestEventCode;
        return payload;
    }

    /// <summary>
    /// Digits with the country code and no "+": "01712-345678" gives 8801712345678, a bare
    /// 10-digit "1712345678" gets 880 in front. No digits, no phone.
    /// </summary>
    private static string? PhoneDigits(string? phone)
    {
        // Every non-digit is dropped first, so "+880 1712-345678" becomes "8801712345678" and
        // returns unchanged at the 880 check.
        var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length == 0) return null;
        if (digits.StartsWith("880", StringComparison.Ordinal)) return digits;
        if (digits.StartsWith('0')) return "88" + digits;
        // Digit strings not caught above keep their form unless exactly 10 long; "12345" stays
        // "12345".
        return digits.Length == 10 ? "880" + digits : digits;
    }

    /// <summary>
    /// The hash is lower-case hex of the UTF-8 bytes, so callers must normalise case before
    /// hashing.
    /// </summary>
    private static string Sha256(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
