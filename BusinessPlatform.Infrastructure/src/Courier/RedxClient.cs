/*
 * Books parcels on RedX's open API, reads a parcel's status, and lists delivery areas and pickup
 * stores. Every call goes through CourierHttp.SendAsync against Base, which uses the sandbox or
 * live URL depending on c.Sandbox; either can be overridden by a setting. Auth adds the
 * access-token header to each request. Answers come back as JSON nodes, and single fields are
 * picked out with CourierHttp.At and Str.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace BusinessPlatform.Infrastructure.Courier;

/// <summary>
/// RedX. Booking and reading run off the token from their business portal, and a booking
/// names the pickup store it goes out from.
/// </summary>
internal sealed class RedxClient(HttpClient http, CourierCredentials c)
{
    private const string Name = "RedX";
    /// <summary>
    /// A configured URL wins over the built-in default. When c.Settings is null, the default is
    /// used.
    /// </summary>
    private string Base => c.Sandbox
        ? c.Settings?["Couriers:RedX:SandboxBaseUrl"] ?? "https://sandbox.redx.com.bd/v1.0.0-beta"
        : c.Settings?["Couriers:RedX:BaseUrl"] ?? "https://openapi.redx.com.bd/v1.0.0-beta";

    /// <summary>The courier's own count of the deliveries made to a phone number.</summary>
    private const string StatsUrl = "https://redx.com.bd/api/redx_se/admin/parcel/customer-success-return-rate";

    /// <summary>
    /// RedX takes its token in a custom API-ACCESS-TOKEN header rather than in Authorization. The
    /// header value still carries the "Bearer " prefix.
    /// </summary>
    private void Auth(HttpRequestMessage r) => r.Headers.TryAddWithoutValidation("API-ACCESS-TOKEN", "Bearer " + c.AccessToken);

    /// <summary>There is no link in the booking response, so one is built from the tracking id
    /// the courier returned.</summary>
    public static string TrackingUrl(string id) => "https://redx.com.bd/track-parcel/?trackingId=" + Uri.EscapeDataString(id);

    /// <summary>
    /// The COD amount and the weight are sent as invariant-culture strings. This way a
    /// comma-decimal server culture cannot change them.
    /// </summary>
    public async Task<CourierBooking> CreateAsync(string invoice, string name, string phone, string address,
        decimal cod, decimal weightKg, int areaId, string areaName, string note, CancellationToken ct)
    {
        // The weight is floored at 0.1 kg, then turned into whole grams. For example, 1.25 kg
        // becomes "1250", and 0.05 kg becomes "100". The declared value is never below 1, so a
        // prepaid order with COD 0 sends value "1" and cash_collection_amount "0".
        var id = CourierHttp.Str(CourierHttp.At(await CourierHttp.SendAsync(http, HttpMethod.Post, Base + "/parcel",
            new
            {
                customer_name = name, customer_phone = phone,
                area = areaName, area_id = areaId, address,
                cash_collection_amount = cod.ToString("0.##", CultureInfo.InvariantCulture),
                weight = ((int)Math.Round(Math.Max(weightKg, new decimal(1, 0, 0, false, 1)) * 1000)).ToString(CultureInfo.InvariantCulture),
                merchant_invoice_id = invoice,
                instruction = note,
                value = Math.Max(cod, 1).ToString("0.##", CultureInfo.InvariantCulture),
                pickup_store_id = c.RedxPickupStoreId,
            },
            Auth, Name, ct), "tracking_id"));
        // A reply that has no tracking_id is treated as a failed booking, even if the HTTP call
        // itself succeeded.
        if (string.IsNullOrEmpty(id))
            throw new CourierApiException("RedX answered but returned no tracking id — nothing was booked.");
        // Only the tracking id is read from the reply, and it fills both of the first two fields.
        // The status starts as "pickup-pending" and the fee as 0 because neither is taken from the
        // response.
        return new(id, id, "pickup-pending", 0m);
    }

    /// <summary>
    /// The status is the parcel.status field of the info reply, as RedX words it.
    /// </summary>
    public async Task<string?> StatusAsync(string trackingId, CancellationToken ct) =>
        CourierHttp.Str(CourierHttp.At(CourierHttp.At(await CourierHttp.SendAsync(http, HttpMethod.Get, Base + "/parcel/info/" + Uri.EscapeDataString(trackingId), null, Auth, Name, ct), "parcel"), "status"));

    public async Task<IReadOnlyList<(int Id, string Name, string? Section)>> AreasAsync(CancellationToken ct)
    {
        // If "areas" is missing or is not an array, the method returns an empty list rather than
        // throwing.
        var j = CourierHttp.At(await CourierHttp.SendAsync(http, HttpMethod.Get, Base + "/areas", null, Auth, Name, ct), "areas") as JsonArray;
        return j is null ? [] : j.Select(a =>
        {
            var v = CourierHttp.At(a, "id") as JsonValue;
            // An id that does not read as an int becomes 0, and a missing name becomes "". The
            // division name can stay null.
            return (v?.TryGetValue<int>(out var id) == true ? id : 0, CourierHttp.Str(CourierHttp.At(a, "name")) ?? "", CourierHttp.Str(CourierHttp.At(a, "division_name")));
        }).Where(a => a.Item1 > 0).ToList();
    }

    // Keep the portal token rather than logging in again for every request.
    private static readonly ConcurrentDictionary<string, (string Token, DateTimeOffset Expires)> PortalTokens = new();

    private async Task<string> PortalTokenAsync(CancellationToken ct)
    {
        var key = $"{c.RedxPortalPhone}:{c.RedxPortalPassword?.GetHashCode()}";
        if (PortalTokens.TryGetValue(key, out var cached) && cached.Expires > DateTimeOffset.UtcNow) return cached.Token;
        var p = new string((c.RedxPortalPhone ?? "").Where(char.IsDigit).ToArray());
        var j = await CourierHttp.SendAsync(http, HttpMethod.Post, "https://api.redx.com.bd/v4/auth/login",
            new { phoneNumber = p.StartsWith("88", StringComparison.Ordinal) ? p : "88" + p, password = c.RedxPortalPassword },
            _ => { }, Name, ct, true);
        var token = CourierHttp.Str(CourierHttp.At(CourierHttp.At(j, "data"), "accessToken"))
            ?? throw new CourierApiException("RedX did not accept the portal login — check the phone and password.");
        PortalTokens[key] = (token, DateTimeOffset.UtcNow.AddHours(2));
        return token;
    }

    public async Task<string> TestAsync(CancellationToken ct)
    {
        // The number of pickup stores only enriches the message. A reply without the array still
        // counts as connected.
        var j = CourierHttp.At(await CourierHttp.SendAsync(http, HttpMethod.Get, Base + "/pickup/stores", null, Auth, Name, ct), "pickup_stores") as JsonArray;
        return j is null ? "Connected to RedX." : $"Connected to RedX — {j.Count} pickup store(s).";
    }

    private void BearerAuth(HttpRequestMessage r) => r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", c.AccessToken);
}
