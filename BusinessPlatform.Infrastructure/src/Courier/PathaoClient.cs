using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace BusinessPlatform.Infrastructure.Courier;

/// <summary>Pathao, over OAuth on Pathao's own API.</summary>
internal sealed class PathaoClient(HttpClient http, Guid accountId, CourierCredentials c)
{
    // Keep the token, and log in again only when it is close to being out of date.
    private static readonly ConcurrentDictionary<string, (string Token, DateTimeOffset Expires)> Tokens = new();

    private const string Name = "Pathao";
    private string Base => c.Sandbox
        ? c.Settings?["Couriers:Pathao:SandboxBaseUrl"] ?? "https://courier-api-sandbox.pathao.com"
        : c.Settings?["Couriers:Pathao:BaseUrl"] ?? "https://api-hermes.pathao.com";

    // Pathao writes these counts as text, and they are how they are read back.
    internal static int? Num(JsonNode? n) => n is JsonValue a
        && (a.TryGetValue<int>(out var v) || a.TryGetValue<string>(out var s) && int.TryParse(s, out v)) ? v : null;

    /// <summary>A Pathao merchant can only look up a consignment it booked itself.</summary>
    public static string TrackingUrl(string id, string phone) =>
        $"https://merchant.pathao.com/tracking?consignment_id={Uri.EscapeDataString(id)}&phone={Uri.EscapeDataString(phone)}";

    private async Task<string> TokenAsync(CancellationToken ct)
    {
        // The key folds in every sign-in field, so changing any of them misses the cache and logs
        // in afresh. The password enters only as its hash code, which can differ between process
        // runs, so the cache holds only for the life of the process.
        var key = $"{accountId}:{c.ClientId}:{c.Username}:{c.Password?.GetHashCode()}";
        // A token within five minutes of expiry counts as stale, so a call never starts with one
        // that runs out mid-flight.
        if (Tokens.TryGetValue(key, out var cached) && cached.Expires > DateTimeOffset.UtcNow.AddMinutes(5)) return cached.Token;

        var j = await CourierHttp.SendAsync(http, HttpMethod.Post, Base + "/aladdin/api/v1/issue-token",
            new { client_id = c.ClientId, client_secret = c.ClientSecret, grant_type = "password", username = c.Username, password = c.Password },
            _ => { }, Name, ct, true);
        var token = CourierHttp.Str(CourierHttp.At(j, "access_token"))
            ?? throw new CourierApiException("Pathao did not issue a token — check the client id, secret, email and password.");
        // Without a readable `expires_in`, one hour is assumed. For example, `expires_in` of
        // 432000 keeps the token for five days.
        var expires = DateTimeOffset.UtcNow.AddSeconds((CourierHttp.At(j, "expires_in") as JsonValue)?.TryGetValue<long>(out var s) == true ? s : 3600);
        Tokens[key] = (token, expires);
        return token;
    }

    private async Task<JsonNode> CallAsync(HttpMethod m, string path, object? body, CancellationToken ct, bool lookup = false)
    {
        var token = await TokenAsync(ct);
        return await CourierHttp.SendAsync(http, m, Base + path, body,
            r => r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token), Name, ct, lookup);
    }

    public async Task<CourierBooking> CreateAsync(string merchantOrderId, string name, string phone, string address,
        int cod, decimal weightKg, string note, string items, CancellationToken ct)
    {
        // Checked before any network call, so a missing store id never spends a login.
        var store = c.PathaoStoreId ?? throw new CourierApiException("Pathao needs your store id — add it in Settings → Couriers.");
        // Pathao only prices a parcel between 0.5kg and 10kg, and throws outside of that — clamp it,
        // because a 200g necklace or a set that weighs 11kg should still book.
        decimal kg = Math.Clamp(weightKg, new decimal(5, 0, 0, false, 1), 10);
        // Weight is already clamped, so 0.2kg goes out as 0.5 and 11kg as 10.
        var j = CourierHttp.At(await CallAsync(HttpMethod.Post, "/aladdin/api/v1/orders", new
        {
            store_id = store, merchant_order_id = merchantOrderId, recipient_name = name, recipient_phone = phone,
            recipient_address = address, delivery_type = 48, item_type = 2, special_instruction = note,
            item_quantity = 1, item_weight = kg,
            item_description = items, amount_to_collect = cod,
        }, ct), "data");
        var id = CourierHttp.Str(CourierHttp.At(j, "consignment_id"));
        if (string.IsNullOrEmpty(id))
            throw new CourierApiException("Pathao answered but returned no consignment — nothing was booked.");
        // The consignment id fills both id slots of the booking.
        return new(id, id, CourierHttp.Str(CourierHttp.At(j, "order_status")), CourierHttp.Dec(CourierHttp.At(j, "delivery_fee")));
    }

    public async Task<CourierScore?> FraudAsync(string phone, CancellationToken ct)
    {
        var j = CourierHttp.At(await CallAsync(HttpMethod.Post, "/aladdin/api/v1/user/success", new { phone }, ct, lookup: true), "data");
        // If there is no `customer` object, the fields are read from `data` itself.
        var o = CourierHttp.At(j, "customer") ?? j;   // the score moved into its own object, but the flat shape still turns up

        // Pathao only reports a score for a number it has seen — otherwise `customer_rating` comes
        // back as `new_customer`. That is *not* a clean record, it just
        // means no one else has delivered to this number yet, and it would read as the safest thing
        // possible while the counts beside it say 0. Say so instead.
        var total = Num(CourierHttp.At(o, "total_delivery"));
        // Real counts win over the rating label when Pathao sends them.
        if (total is { } t)
        {
            var ok = Num(CourierHttp.At(o, "successful_delivery")) ?? 0;
            // Success rate rounds to a whole percent, so 7 of 9 gives 78. With no deliveries the
            // rate stays null rather than dividing by zero.
            return new(t, ok, t > 0 ? (int)Math.Round((decimal)ok * 100 / t) : null, null);
        }
        // The rating is read from `data`, not from the nested `customer` object.
        var rating = CourierHttp.Str(CourierHttp.At(j, "customer_rating"));
        var pct = rating switch
        {
            "excellent_customer" => 95, "good_customer" => 80, "average_customer" => 60,
            "bad_customer" => 25, "risky_customer" => 10, _ => (int?)null,
        };
        // An unknown rating label is still passed on with a null percent, and only a response with
        // neither counts nor a rating yields null.
        return rating == "new_customer" ? new(0, 0, null, rating) : (pct is not null || rating is not null ? new(null, null, pct, rating) : null);
    }

    /// <summary>Pathao's own words for where the parcel is.</summary>
    public async Task<string?> StatusAsync(string consignmentId, CancellationToken ct)
    {
        var j = CourierHttp.At(await CallAsync(HttpMethod.Get, $"/aladdin/api/v1/orders/{Uri.EscapeDataString(consignmentId)}/info", null, ct), "data");
        // The slug is preferred, and the display status is the fallback.
        return CourierHttp.Str(CourierHttp.At(j, "order_status_slug")) ?? CourierHttp.Str(CourierHttp.At(j, "order_status"));
    }

    public async Task<string> TestAsync(CancellationToken ct)
    {
        var j = CourierHttp.At(CourierHttp.At(await CallAsync(HttpMethod.Get, "/aladdin/api/v1/stores", null, ct), "data"), "data") as JsonArray;
        // The store check is skipped when the list could not be read, so only a list that lacks
        // the id fails the test.
        if (c.PathaoStoreId is { } id && j is not null && !j.Any(s => CourierHttp.Str(CourierHttp.At(s, "store_id")) == id.ToString()))
            throw new CourierApiException($"Signed in to Pathao, but store {id} is not one of your stores.");
        return j is null ? "Connected to Pathao." : $"Connected to Pathao — {j.Count} store(s) on the account.";
    }
}
