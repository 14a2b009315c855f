/*
 * Wraps one courier's REST API. Each call builds a URL from a configurable base address, attaches
 * the two key headers through Auth, and hands the request to CourierHttp.SendAsync, which owns
 * retries and error mapping. The caller then reads single fields from the returned JSON. Booking
 * is a POST, so it is retried only on 429. Status, balance and score calls are GETs, which are
 * also retried on transport failures and 5xx.
 */
namespace BusinessPlatform.Infrastructure.Courier;

using System.Text.Json.Nodes;

internal sealed class SteadfastClient
{
    /// <summary>
    /// Falls back to the built-in address when Settings is null or has no value for this key.
    /// </summary>
    string Base => c.Settings?["Couriers:Steadfast:BaseUrl"] ?? "https://portal.packzy.com/api/v1";
    const string Name = "Steadfast";

    readonly HttpClient http;
    readonly CourierCredentials c;

    public SteadfastClient(HttpClient http, CourierCredentials c) => (this.http, this.c) = (http, c);

    void Auth(HttpRequestMessage r)
    {
        r.Headers.Add("Api-Key", c.ApiKey);
        r.Headers.Add("Secret-Key", c.SecretKey);
    }

    /// <summary>
    /// Returns an empty string, not null, when there is no tracking code.
    /// </summary>
    public static string TrackingUrl(string? tracking) =>
        tracking is null ? "" : "https://steadfast.com.bd/t/" + Uri.EscapeDataString(tracking);

    public async Task<CourierBooking> CreateAsync(
        string invoice, string name, string phone, string address,
        decimal cod, string note, string items, int deliveryType,
        CancellationToken ct)
    {
        // A reply with no consignment object gives null here, and At tolerates a null receiver, so
        // the id check below still catches it.
        var b = (await CourierHttp.SendAsync(http, HttpMethod.Post, Base + "/create_order", new
        {
            invoice,
            recipient_name = name,
            recipient_phone = phone,
            recipient_address = address,
            cod_amount = cod,
            note,
            item_description = items,
            delivery_type = deliveryType,
        }, Auth, Name, ct)).At("consignment")!;

        var id = CourierHttp.Str(b.At("consignment_id"));
        if (string.IsNullOrEmpty(id))
        {
            throw new CourierApiException(
                "Steadfast answered but returned no consignment — nothing was booked.");
        }

        // DeliveryFee is always 0 from this call.
        return new CourierBooking(id,
            CourierHttp.Str(b.At("tracking_code")),
            CourierHttp.Str(b.At("status")), 0);
    }

    public async Task<string?> StatusByInvoiceAsync(string invoice, CancellationToken ct) =>
        CourierHttp.Str((await CourierHttp.SendAsync(http, HttpMethod.Get,
            Base + "/status_by_invoice/" + Uri.EscapeDataString(invoice), null, Auth, Name, ct))
            .At("delivery_status"));

    public async Task<string?> StatusByIdAsync(string consignmentId, CancellationToken ct) =>
        CourierHttp.Str((await CourierHttp.SendAsync(http, HttpMethod.Get,
            Base + "/status_by_cid/" + Uri.EscapeDataString(consignmentId), null, Auth, Name, ct))
            .At("delivery_status"));

    public async Task<decimal> BalanceAsync(CancellationToken ct) =>
        CourierHttp.Dec((await CourierHttp.SendAsync(http, HttpMethod.Get,
            Base + "/get_balance", null, Auth, Name, ct))
            .At("current_balance"));

    public async Task<CourierScore?> FraudScoreAsync(string phone, CancellationToken ct)
    {
        var j = await CourierHttp.SendAsync(http, HttpMethod.Get,
            Base + "/fraud_check/score/" + Uri.EscapeDataString(phone), null, Auth, Name, ct);

        var ratio = Int(j.At("delivery_ratio"));
        var reports = Int(j.At("total_reports"));
        // Returns null only when both numbers are missing, so a reply with just a ratio or just a
        // report count still yields a score. Total and Delivered always stay null.
        return ratio is null && reports is null
            ? null
            : new CourierScore(null, null, ratio, CourierHttp.Str(j.At("volume_band")), reports);
    }

    /// <summary>
    /// Only a JSON number that fits an int is accepted; a numeric string such as "85" gives null.
    /// </summary>
    internal static int? Int(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;
}
