/*
 * Sends lifecycle conversion events from the server to the GA4 Measurement Protocol. The
 * constructor takes the measurement id and API secret from live tracking settings, and Debug and
 * BaseUrl from bound options. Handles and Accepts pick only events that have a GA4 name and are
 * not mirrored in the browser. SendAsync rechecks those rules, builds the event parameters, the
 * client id, and an optional timestamp and user id, then posts JSON to the collect endpoint. It
 * reports the outcome as an (ok, detail) pair, and lets only cancellation escape as an exception.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using BusinessPlatform.Application.Marketing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// GA4 server mirror for lifecycle conversions. The browser tag
/// carries the same event id and wins deduplication when present.
/// </summary>
public sealed class Ga4MarketingOptions
{
    public const string SectionName = "Marketing:Ga4";

    public string? MeasurementId { get; set; }
    public string? ApiSecret { get; set; }
    public bool Debug { get; set; }

    /// <summary>The Measurement Protocol's address (Marketing:Ga4:BaseUrl).</summary>
    public string BaseUrl { get; set; } = "https://www.google-analytics.com";
}

public sealed class Ga4MeasurementClient : IConversionDestination
{
    private readonly IHttpClientFactory _http;
    private readonly Ga4MarketingOptions _options;
    private readonly ILogger<Ga4MeasurementClient> _log;

    public Ga4MeasurementClient(
        IHttpClientFactory http,
        IOptions<Ga4MarketingOptions> options,
        ITrackingSettings settings,
        ILogger<Ga4MeasurementClient> log)
    {
        _http = http;
        var live = settings.Effective;
        // Only Debug and BaseUrl come from the bound options; the id and secret come from
        // settings.Effective when this instance is built.
        _options = new Ga4MarketingOptions
        {
            MeasurementId = live.Ga4MeasurementId,
            ApiSecret = live.Ga4ApiSecret,
            Debug = options.Value.Debug,
            BaseUrl = options.Value.BaseUrl,
        };
        _log = log;
    }

    public string Name => "GA4";

    /// <summary>
    /// Both values are required: SendAsync refuses to send without them and puts both in the query
    /// string.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(_options.MeasurementId) &&
        !string.IsNullOrWhiteSpace(_options.ApiSecret);

    /// <summary>
    /// Any name not listed maps to null. Handles then returns false and SendAsync rejects the
    /// event, so extending coverage means adding a case here.
    /// </summary>
    private static string? Ga4Name(string eventName) => eventName switch
    {
        "Purchase" => "purchase",
        "CompleteRegistration" => "sign_up",
        "InitiateCheckout" => "begin_checkout",
        "AddPaymentInfo" => "add_payment_info",
        "StartTrial" => "start_trial",
        "SubscriptionCancel" => "subscription_cancel",
        "PaymentRejected" => "payment_rejected",
        _ => null,
    };

    /// <summary>
    /// Events the browser tag already sends are skipped so that GA4 does not receive them twice.
    /// </summary>
    public bool Handles(string eventName, bool mirroredInBrowser) =>
        !mirroredInBrowser && Ga4Name(eventName) is not null;

    /// <summary>
    /// GA4 Measurement Protocol accepts backdated events only up to
    /// 72 hours old.
    /// </summary>
    public TimeSpan MaxAge(bool mirroredInBrowser) =>
        TimeSpan.FromHours(71);

    public bool Accepts(ConversionEvent conversion) =>
        Handles(conversion.EventName, conversion.MirroredInBrowser);

    public async Task<(bool ok, string? detail)> SendAsync(
        ConversionEvent conversion, CancellationToken ct)
    {
        if (!IsConfigured)
        {
            return (false, "GA4 is not configured.");
        }

        // This repeats the Handles rules, so a direct call with an unhandled event returns a
        // failure instead of posting.
        var ga4 = Ga4Name(conversion.EventName);
        if (ga4 is null || conversion.MirroredInBrowser)
        {
            return (false, "Not a GA4 server event.");
        }

        // engagement_time_msec makes otherwise server-initiated
        // events eligible for GA4 user/session reporting.
        var parameters = new Dictionary<string, object?>
        {
            ["engagement_time_msec"] = 1,
        };
        // Value and currency are set only when present; empty or whitespace currency codes are
        // left out.
        if (conversion.Value is { } value)
        {
            parameters["value"] = value;
        }
        if (!string.IsNullOrWhiteSpace(conversion.CurrencyCode))
        {
            parameters["currency"] = conversion.CurrencyCode;
        }

        // For purchases, the event id becomes transaction_id, and one item is built. item_id is
        // the first catalog id, else the lower-cased plan; for example, content_name "Pro" with no
        // catalog ids gives item_id "pro" and item_name "Pro".
        if (ga4 == "purchase")
        {
            parameters["transaction_id"] = conversion.EventId;
            var plan = conversion.Properties?.GetValueOrDefault("content_name")
                ?? "subscription";
            parameters["items"] = new object?[]
            {
                new Dictionary<string, object?>
                {
                    ["item_id"] = CatalogIds.From(
                        conversion.Properties).FirstOrDefault()
                            ?? plan.ToLowerInvariant(),
                    ["item_name"] = plan,
                    ["item_brand"] = "Cytanex",
                    ["item_category"] = conversion.Properties?
                        .GetValueOrDefault("content_type")
                        ?? "subscription",
                    ["item_variant"] = conversion.Properties?
                        .GetValueOrDefault("billing_cycle"),
                    ["price"] = conversion.Value,
                    ["quantity"] = 1,
                },
            };
        }

        if (conversion.Properties is not null)
        {
            // Only billing_cycle and content_name are copied as top-level params, with
            // content_name renamed to "plan"; other properties are dropped.
            foreach (var (key, value2) in conversion.Properties)
            {
                if (key is "billing_cycle" or "content_name")
                {
                    parameters[key == "content_name" ? "plan" : key] = value2;
                }
            }
        }

        var body = new Dictionary<string, object?>
        {
            ["client_id"] = ClientIdFor(conversion.Subject),
            ["events"] = new object?[]
            {
                new Dictionary<string, object?>
                {
                    ["name"] = ga4,
                    ["params"] = parameters,
                },
            },
        };
        // The timestamp is set only for events younger than 71 hours; older ones go without it. It
        // converts milliseconds to microseconds, so 1,700,000,000,000 ms becomes
        // 1,700,000,000,000,000.
        if (DateTimeOffset.UtcNow - conversion.OccurredAtUtc <
            TimeSpan.FromHours(71))
        {
            body["timestamp_micros"] = conversion.OccurredAtUtc
                .ToUnixTimeMilliseconds() * 1000L;
        }
        if (conversion.Subject.UserId is { } userId)
        {
            // The "N" format writes the Guid as 32 hex digits with no hyphens, matching the seed
            // ClientIdFor hashes.
            body["user_id"] = userId.ToString("N");
        }

        // The debug path is used when Debug is set, and its success response body is logged below.
        var endpoint = _options.Debug
            ? $"{_options.BaseUrl}/debug/mp/collect"
            : $"{_options.BaseUrl}/mp/collect";
        var url = $"{endpoint}" +
            $"?measurement_id={Uri.EscapeDataString(_options.MeasurementId!)}" +
            $"&api_secret={Uri.EscapeDataString(_options.ApiSecret!)}";

        try
        {
            var client = _http.CreateClient(nameof(Ga4MeasurementClient));
            using var res = await client.PostAsJsonAsync(url, body, ct);
            if (res.IsSuccessStatusCode)
            {
                if (_options.Debug)
                {
                    _log.LogInformation(
                        "GA4 debug response: {Body}",
                        await res.Content.ReadAsStringAsync(ct));
                }
                return (true, null);
            }
            // A non-success reply becomes a detail such as "HTTP 400"; the response body is not
            // read.
            return (false, $"HTTP {(int)res.StatusCode}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "GA4 Measurement Protocol send failed for {Event}",
                conversion.EventName);
            // Cancellation is rethrown, while any other failure is logged and reported by its
            // exception type name.
            return (false, ex.GetType().Name);
        }
    }

    /// <summary>
    /// Deterministic fallback for server-first lifecycle events. Prefer
    /// the real browser _ga value when the report supplied one.
    /// </summary>
    private static string ClientIdFor(ConversionSubject subject)
    {
        if (!string.IsNullOrWhiteSpace(subject.GaClientId))
        {
            return subject.GaClientId;
        }

        // A user id gives the same client id on every call, while no user id seeds a new random
        // Guid, so each such event gets a different client id.
        var seed = subject.UserId?.ToString("N") ?? Guid.NewGuid().ToString("N");
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        // Each half is the first or second four hash bytes, reduced below 2,000,000,000, giving an
        // id of the form "left.right".
        var left = BitConverter.ToUInt32(hash, 0) % 2_000_000_000u;
        var right = BitConverter.ToUInt32(hash, 4) % 2_000_000_000u;
        return $"{left}.{right}";
    }
}
