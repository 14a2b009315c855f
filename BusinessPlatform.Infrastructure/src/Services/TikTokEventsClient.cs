/*
 * Sends conversion events to the TikTok Events API as server-side HTTP calls. IsConfigured,
 * Handles and Accepts report whether an event can go here. SendAsync maps the event name, builds a
 * JSON payload with hashed email, phone and user id, and posts it with the access token in a
 * header. A send counts as delivered only when the HTTP status is a success and the body's code
 * field is zero. Any other outcome returns false with a short detail string, while cancellation is
 * not caught.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BusinessPlatform.Application.Marketing;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// TikTok Events API — server-side conversions, signed with the advertiser's
/// Access Token and fed through the existing event pipeline like any other
/// destination, so a storefront doesn't also have to fire a browser
/// pixel for TikTok to learn about its orders.
/// https://business-api.tiktok.com/portal/docs?id=1771101027431425
/// </summary>
public sealed partial class TikTokEventsClient : BusinessPlatform.Application.Marketing.IConversionDestination
{
    /// <summary>
    /// Web defaults do not rename dictionary keys, so the snake_case keys built in BuildPayload are
    /// sent exactly as written.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);
    // Relative to the HttpClient's address (Marketing:TikTok:BaseUrl, https://business-api.tiktok.com/).
    private const string Endpoint = "open_api/v1.3/event/track/";
    private readonly IHttpClientFactory _http;
    private readonly TrackingSettings _settings;
    private readonly ILogger<TikTokEventsClient> _log;

    public TikTokEventsClient(IHttpClientFactory http, ITrackingSettings settings, ILogger<TikTokEventsClient> log)
    {
        _http = http;
        // Settings are read from Effective once, at construction, and that snapshot is used for
        // every later call.
        _settings = settings.Effective;
        _log = log;
    }

    public string Name => "TikTok";

    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(_settings.TikTokPixelCode) && !string.IsNullOrWhiteSpace(_settings.TikTokAccessToken);

    /// <summary>
    /// Lifecycle events are excluded even when their name maps; otherwise only the five names
    /// listed in TikTokName pass.
    /// </summary>
    public bool Handles(string eventName, bool mirroredInBrowser) =>
        !ConversionEvents.IsLifecycle(eventName) && TikTokName(eventName) is not null;

    public bool Accepts(ConversionEvent conversion)
    {
        if (!Handles(conversion.EventName, conversion.MirroredInBrowser))
        {
            return false;
        }
        var subject = conversion.Subject;
        // At least one identifying field must be present; a user agent or source URL alone does
        // not qualify an event.
        return subject.UserId is not null || subject.Email is not null || subject.Phone is not null ||
               subject.IpAddress is not null;
    }

    /// <summary>
    /// Names map to themselves, and null marks any event TikTok is not sent.
    /// </summary>
    private static string TikTokName(string eventName) => eventName switch
    {
        "CompleteRegistration" => "CompleteRegistration",
        "InitiateCheckout" => "InitiateCheckout",
        "AddPaymentInfo" => "AddPaymentInfo",
        "Purchase" => "Purchase",
        "StartTrial" => "StartTrial",
        _ => null,
    };

    public async Task<(bool ok, string detail)> SendAsync(ConversionEvent conversion, CancellationToken ct)
    {
        // These checks are repeated here so a direct call that skipped Accepts returns a failure
        // instead of posting an incomplete request.
        if (!IsConfigured)
        {
            return (false, "TikTok pixel is not configured.");
        }
        var name = TikTokName(conversion.EventName);
        if (name is null)
        {
            return (false, "Not a TikTok event.");
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint);
            request.Content = new StringContent(JsonSerializer.Serialize(BuildPayload(conversion, name), JsonOpts), Encoding.UTF8, "application/json");
            request.Headers.Add("Access-Token", _settings.TikTokAccessToken);
            // The named client supplies the base address that the relative Endpoint is resolved
            // against.
            using var response = await _http.CreateClient(nameof(TikTokEventsClient)).SendAsync(request, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            // Both checks must pass, because a 2xx response can still carry a non-zero error code
            // in its body.
            if (response.IsSuccessStatusCode && ResponseCode(body) == 0)
            {
                return (true, null);
            }
            // Detail looks like "400 " plus at most the first 400 characters of the body.
            var error = $"{(int)response.StatusCode} {Truncate(body, 400)}";
            _log.LogWarning("TikTok Events API rejected {Event}: {Error}", conversion.EventName, error);
            return (false, error);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The filter lets cancellation propagate to the caller; every other exception is
            // logged and turned into a failed result.
            _log.LogWarning(e, "TikTok Events API call failed for {Event}", conversion.EventName);
            return (false, Truncate(e.Message, 400));
        }
    }

    private object BuildPayload(ConversionEvent c, string name)
    {
        var subject = c.Subject;
        var user = new Dictionary<string, object>();
        // Email is trimmed and lower-cased before hashing, so the same address always produces the
        // same hash.
        var email = Normalize(subject.Email);
        if (email is not null)
        {
            user["email"] = Sha256(email);
        }
        var phone = E164(subject.Phone);
        if (phone is not null)
        {
            user["phone"] = Sha256(phone);
        }
        if (subject.UserId is { } id)
        {
            // The id is hashed in its compact "N" text form.
            user["external_id"] = Sha256(id.ToString("N"));
        }
        if (!string.IsNullOrWhiteSpace(subject.IpAddress))
        {
            user["ip"] = subject.IpAddress;
        }
        if (!string.IsNullOrWhiteSpace(subject.UserAgent))
        {
            user["user_agent"] = subject.UserAgent;
        }

        var properties = new Dictionary<string, object>();
        if (c.Value is { } value)
        {
            // decimal.Round defaults to banker's rounding, so 12.345 becomes 12.34; currency falls
            // back to BDT only when a value is present.
            properties["value"] = decimal.Round(value, 2);
            properties["currency"] = c.CurrencyCode ?? "BDT";
        }
        var catalogIds = CatalogIds.From(c.Properties);
        if (catalogIds is not null && catalogIds.Length > 0)
        {
            properties["content_type"] = "product";
            // Each catalog id becomes one content entry with a fixed quantity of 1.
            properties["contents"] = catalogIds.Select(i => new Dictionary<string, object> { ["content_id"] = i, ["quantity"] = 1 }).ToArray();
        }

        // event_time is in Unix seconds, and each request carries exactly one item in its data
        // array.
        var item = new Dictionary<string, object>
        {
            ["event"] = name,
            ["event_time"] = c.OccurredAtUtc.ToUnixTimeSeconds(),
            ["event_id"] = c.EventId,
            ["user"] = user,
        };
        if (!string.IsNullOrWhiteSpace(subject.SourceUrl))
        {
            item["page"] = new Dictionary<string, object> { ["url"] = subject.SourceUrl };
        }
        if (properties.Count > 0)
        {
            item["properties"] = properties;
        }

        var payload = new Dictionary<string, object>
        {
            ["event_source"] = "web",
            ["event_source_id"] = _settings.TikTokPixelCode,
            ["data"] = new[] { item },
        };
        // A test event code is sent only when one is configured.
        if (!string.IsNullOrWhiteSpace(_settings.TikTokTestEventCode))
        {
            payload["test_event_code"] = _settings.TikTokTestEventCode;
        }
        return payload;
    }

    /// <summary>
    /// A call that made it through TikTok's HTTP layer can still carry a
    /// non-zero body code for its own reasons (a malformed attribute, say), and
    /// that is not a delivery we get the benefit of the doubt over.
    /// </summary>
    private static int ResponseCode(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A missing code, a non-integer code or an unparsable body (including an empty one)
            // yields -1, which never equals success.
            return doc.RootElement.TryGetProperty("code", out var code) && code.TryGetInt32(out var i) ? i : -1;
        }
        catch (JsonException)
        {
            return -1;
        }
    }

    /// <summary>
    /// Blank emails and emails ending in the suffix checked here return null and are left out of
    /// the payload.
    /// </summary>
    private static string Normalize(string email) =>
        string.IsNullOrWhiteSpace(email) || email.EndsWith("@phone.cytanex", StringComparison.OrdinalIgnoreCase)
            ? null
            : email.Trim().ToLowerInvariant();

    private static string E164(string phone)
    {
        // Non-digits are stripped first. For example, "01712-345678" becomes "+8801712345678",
        // "1712345678" (10 digits) gains "+880", a number already starting with 880 gains only
        // "+", and any other number just gets "+".
        var digits = new string((phone ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
        {
            return null;
        }
        if (digits.StartsWith("880"))
        {
            return "+" + digits;
        }
        if (digits.StartsWith('0'))
        {
            return "+88" + digits;
        }
        return digits.Length == 10 ? "+880" + digits : "+" + digits;
    }

    /// <summary>
    /// The result is 64 lowercase hex characters of the UTF-8 digest.
    /// </summary>
    private static string Sha256(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Longer strings keep only their first max characters.
    /// </summary>
    private static string Truncate(string value, int max) => value.Length <= max ? value : value[..max];
}
