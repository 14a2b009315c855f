namespace BusinessPlatform.Infrastructure.Courier;

using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Failure that is safe to show: status + the courier's own message, never an
/// API key, never a stack trace. The interesting cases are a rejected key
/// (401/403), in-band errors the gateways send with HTTP 200, and a timeout
/// that leaves the booking's true state UNKNOWN.
/// </summary>
internal sealed class CourierApiException : Exception
{
    public CourierApiException(string message, int? status = null, bool outcomeUnknown = false)
        : base(message)
    {
        Status = status;
        OutcomeUnknown = outcomeUnknown;
    }

    public int? Status { get; }

    /// <summary>
    /// The request may still have reached the courier and been actioned after
    /// we gave up. Distinct from "went out with no tracking", which is
    /// genuinely waiting for a tracking to arrive.
    /// </summary>
    public bool OutcomeUnknown { get; }
}

internal sealed record CourierScore(
    int? Total, int? Delivered, int? DeliveryRatio,
    string? Rating, int? Reports = null);

internal sealed record CourierBooking(
    string ConsignmentId, string TrackingCode,
    string Status, decimal DeliveryFee);

/// <summary>Shared failure policy for the couriers.</summary>
internal static class CourierHttp
{
    public const string ClientName = "couriers";

    /// <summary>
    /// Reads (and read-only lookups, flagged with <c>lookup</c>) retry on
    /// transport failures and 429/5xx; writes retry ONLY on a 429 (rejected
    /// before processing, provably).
    ///
    /// A timeout, transport failure or 5xx on a non-idempotent write means the
    /// parcel MAY already be booked, and there is no idempotency key — a retry
    /// would book a second, real parcel and COD-charge the customer twice. So
    /// it surfaces as `OutcomeUnknown` with a retry-SAFE message ("might still
    /// be booked"), not as a plain send-failure.
    /// </summary>
    public static async Task<JsonNode?> SendAsync(
        HttpClient http, HttpMethod method, string url, object? body,
        Action<HttpRequestMessage> auth, string courier, CancellationToken ct,
        bool lookup = false)
    {
        // Only a GET or a POST flagged as a lookup is retried on transport errors and 5xx; every
        // other method counts as a write.
        var isWrite = method != HttpMethod.Get && !lookup;
        // At most three attempts, numbered 0 to 2; each retry path checks attempt < 2 before
        // continuing.
        for (var attempt = 0; ; attempt++)
        {
            // A request message can be sent only once, so each attempt builds a fresh one with new
            // content and headers.
            using var req = new HttpRequestMessage(method, url);
            if (body is not null)
            {
                req.Content = JsonContent.Create(body);
            }
            req.Headers.Accept.ParseAdd("application/json");
            auth(req);

            HttpResponseMessage res;
            try
            {
                res = await http.SendAsync(req, ct);
            }
            // A timeout arrives as TaskCanceledException too; only OUR token
            // means cancellation, everything else is a transport failure.
            catch (Exception ex) when (
                (ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                if (!isWrite && attempt < 2)
                {
                    // Backoff for reads after a transport failure is 200 ms, then 400 ms.
                    await Task.Delay(200 * (attempt + 1), ct);
                    continue;
                }
                // A write that never got a response is reported as outcome-unknown, since the
                // courier may have acted on it.
                throw isWrite
                    ? new CourierApiException(
                        $"{courier} did not answer in time — the parcel MAY still have been booked. Check before sending again.",
                        outcomeUnknown: true)
                    : new CourierApiException($"Could not reach {courier}. Please try again in a minute.");
            }

            using (res)
            {
                // The body is read before the status check so its message can go into the error
                // text.
                var text = await res.Content.ReadAsStringAsync(ct);
                JsonNode? json = null;
                try
                { json = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); }
                catch (JsonException) { /* HTML error page — keep the status */ }

                // Errors may come back with HTTP 200 + an in-band status field.
                // Treating 200 as always-success is how a booking "succeeds"
                // with no consignment id.
                var inBand = res.IsSuccessStatusCode ? InBandStatus(json) : null;
                // An in-band error code takes precedence over the HTTP 200, so a 200 carrying
                // status 500 gets the same retry and write handling as a real 500.
                var status = inBand ?? (int)res.StatusCode;

                if (res.IsSuccessStatusCode && inBand is null)
                {
                    return json;
                }

                // Writes retry only on 429; reads also retry on 500, 502, 503 and 504. The backoff
                // here is 400 ms, then 800 ms.
                if ((isWrite ? status == 429 : RetryableRead.Contains(status)) && attempt < 2)
                {
                    await Task.Delay(400 * (attempt + 1), ct);
                    continue;
                }

                // A short raw body is used when the JSON gives no message; an HTML page is
                // replaced by the reason phrase, and raw text is capped at 200 characters.
                var detail = Describe(json) ??
                    (text.Length > 0 && !text.TrimStart().StartsWith('<')
                        ? text[..Math.Min(text.Length, 200)]
                        : res.ReasonPhrase);

                throw status is 401 or 403
                    ? new CourierApiException($"{courier} refused the keys ({status}). Check them in Settings → Couriers. {detail}", status)
                    // A 5xx on a write is NOT a routing/auth failure — the
                    // parcel may already be booked, so send-path callers need
                    // to know before they retry and book a second one.
                    : isWrite && status >= 500
                        ? new CourierApiException(
                            $"{courier} had an error ({status}) — the parcel MAY still have been booked. Check before sending again.",
                            status, outcomeUnknown: true)
                        : new CourierApiException($"{courier}: {detail}", status);
            }
        }
    }

    // An in-band `status`/`code` of 400 or more in a 200 body is a failure.
    // Reject only errors (>= 400) so the documented in-band 200s
    // ({status:200,message:"Success!"}) still pass.
    static int? InBandStatus(JsonNode? json)
    {
        if (json is not JsonObject o)
        {
            return null;
        }
        foreach (var key in new[] { "status", "code" })
        {
            // An integer value and a numeric string such as "422" both count.
            if (o[key] is JsonValue v &&
                (v.TryGetValue<int>(out var n) ||
                 (v.TryGetValue<string>(out var s) && int.TryParse(s, out n))) &&
                n >= 400)
            {
                return n;
            }
        }
        return null;
    }

    static string? Describe(JsonNode? json)
    {
        if (json is not JsonObject o)
        {
            return null;
        }
        if (o["errors"] is JsonObject errors && errors.Count > 0)
        {
            // Example: {"errors":{"phone":["invalid","required"]}} becomes "phone: invalid
            // required".
            return string.Join("; ", errors.Select(kv =>
                kv.Key + ": " + (kv.Value is JsonArray arr
                    ? string.Join(" ", arr.Select(x => x?.ToString()))
                    : kv.Value?.ToString())));
        }
        // An empty message gives null, so the caller falls back to the body or the reason phrase.
        return o["message"]?.ToString() is { Length: > 0 } m ? m : null;
    }

    public static JsonNode? At(this JsonNode? n, string key) =>
        n is JsonObject o ? o[key] : null;

    /// <summary>
    /// Non-string values fall back to their JSON text with quotes trimmed, so the number 42 gives
    /// "42".
    /// </summary>
    public static string? Str(JsonNode? n) =>
        n is null
            ? null
            : n is JsonValue v && v.TryGetValue<string>(out var s)
                ? s
                : n.ToJsonString().Trim('"');

    /// <summary>
    /// Accepts a JSON number or a numeric string parsed with the invariant culture; anything else,
    /// including null, gives 0.
    /// </summary>
    public static decimal Dec(JsonNode? n) =>
        n is JsonValue v &&
        (v.TryGetValue<decimal>(out var d) || (v.TryGetValue<string>(out var s) && decimal.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, out d)))
            ? d : 0;

    static readonly HashSet<int> RetryableRead = [429, 500, 502, 503, 504];
}
