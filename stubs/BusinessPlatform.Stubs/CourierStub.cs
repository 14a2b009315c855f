// Stand-in for the three courier APIs that BusinessPlatform.Infrastructure's SteadfastClient, PathaoClient and RedxClient
// call (settings Couriers:Steadfast:BaseUrl, Couriers:Pathao:BaseUrl and :SandboxBaseUrl,
// Couriers:RedX:BaseUrl and :SandboxBaseUrl), one server with a path per courier:
//   /steadfast  POST /create_order, GET /status_by_invoice/{invoice}, /status_by_cid/{id}, /get_balance,
//               /fraud_check/score/{phone}; keys in the Api-Key and Secret-Key headers.
//   /pathao     POST /aladdin/api/v1/issue-token (client id, secret, username, password), then with the
//               bearer token it issued: POST /aladdin/api/v1/orders, GET /aladdin/api/v1/orders/{id}/info,
//               POST /aladdin/api/v1/user/success, GET /aladdin/api/v1/stores.
//   /redx       POST /parcel, GET /parcel/info/{id}, /areas, /pickup/stores; token in API-ACCESS-TOKEN.
// It refuses a wrong key with 401, keeps and numbers the parcels it books, answers their status in each
// courier's words, pays a delivered Steadfast parcel's COD into the balance and counts a phone's parcels
// for the fraud scores. POST /parcels/{consignment id}/delivered|returned (or Move) settles a parcel.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace BusinessPlatform.Stubs;

/// <summary>A parcel the stand-in booked; <see cref="Outcome"/> is pending, delivered or returned.</summary>
public sealed class CourierStubParcel
{
    public required string Courier { get; init; }
    public required string ConsignmentId { get; init; }
    public required string TrackingCode { get; init; }
    public required string Invoice { get; init; }
    public required string Name { get; init; }
    public required string Phone { get; init; }
    public required string Address { get; init; }
    public decimal Cod { get; init; }
    public string Outcome { get; internal set; } = "pending";

    /// <summary>The outcome in the courier's own words, as its status calls answer it.</summary>
    public string Status => (Courier, Outcome) switch
    {
        ("steadfast", "pending") => "in_review",
        ("pathao", "pending") => "Pending",
        ("pathao", "delivered") => "Delivered",
        ("pathao", "returned") => "Return",
        ("redx", "pending") => "pickup-pending",
        _ => Outcome,
    };
}

public sealed class CourierStub(int port = 0) : IDisposable
{
    private readonly object _gate = new();
    private readonly HashSet<string> _pathaoTokens = [];
    private long _next = 100000;
    private WebApplication? _app;

    public int Port { get; private set; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";
    public string SteadfastApiKey { get; init; } = "steadfast-api-key";
    public string SteadfastSecretKey { get; init; } = "steadfast-secret-key";
    public string PathaoClientId { get; init; } = "pathao-client-id";
    public string PathaoClientSecret { get; init; } = "pathao-client-secret";
    public string PathaoUsername { get; init; } = "merchant@shop.test";
    public string PathaoPassword { get; init; } = "pathao-password";
    public int PathaoStoreId { get; init; } = 1001;
    public string RedxAccessToken { get; init; } = "redx-access-token";
    public string RedxPickupStoreId { get; init; } = "2001";

    /// <summary>The RedX delivery areas: id, name, division.</summary>
    public IReadOnlyList<(int Id, string Name, string Division)> RedxAreas { get; init; } =
        [(1, "Mirpur", "Dhaka"), (2, "Gulshan", "Dhaka"), (3, "Agrabad", "Chattogram")];

    public Received<CourierStubParcel> Parcels { get; } = new();

    /// <summary>The settings that point BusinessPlatform.Infrastructure's courier clients at this stand-in (as configuration keys).</summary>
    public IReadOnlyDictionary<string, string?> Settings => new Dictionary<string, string?>
    {
        ["Couriers:Steadfast:BaseUrl"] = BaseUrl + "/steadfast",
        ["Couriers:Pathao:BaseUrl"] = BaseUrl + "/pathao",
        ["Couriers:Pathao:SandboxBaseUrl"] = BaseUrl + "/pathao",
        ["Couriers:RedX:BaseUrl"] = BaseUrl + "/redx",
        ["Couriers:RedX:SandboxBaseUrl"] = BaseUrl + "/redx",
    };

    public CourierStub Start()
    {
        (_app, Port) = StubWeb.Start(port, https: false, app =>
        {
            app.MapPost("/steadfast/create_order", Steadfast(SteadfastCreate));
            app.MapGet("/steadfast/status_by_invoice/{invoice}", Steadfast((ctx, _) =>
                StatusOf(p => p.Courier == "steadfast" && p.Invoice == Route(ctx, "invoice"))));
            app.MapGet("/steadfast/status_by_cid/{id}", Steadfast((ctx, _) =>
                StatusOf(p => p.Courier == "steadfast" && p.ConsignmentId == Route(ctx, "id"))));
            app.MapGet("/steadfast/get_balance", Steadfast((_, _) => (200, new
            {
                status = 200,
                current_balance = Parcels.All.Where(p => p.Courier == "steadfast" && p.Outcome == "delivered").Sum(p => p.Cod),
            })));
            app.MapGet("/steadfast/fraud_check/score/{phone}", Steadfast((ctx, _) =>
            {
                var (all, finished, delivered) = Count("steadfast", Route(ctx, "phone"));
                return (200, new
                {
                    status = 200,
                    delivery_ratio = finished == 0 ? (int?)null : (int)Math.Round(delivered * 100m / finished),
                    total_reports = 0,
                    volume_band = all switch { 0 => "new", < 5 => "low", < 20 => "medium", _ => "high" },
                });
            }));

            app.MapPost("/pathao/aladdin/api/v1/issue-token", ctx => Handle(ctx, PathaoToken));
            app.MapPost("/pathao/aladdin/api/v1/orders", Pathao(PathaoCreate));
            app.MapGet("/pathao/aladdin/api/v1/orders/{id}/info", Pathao((ctx, _) =>
                Parcels.All.FirstOrDefault(p => p.Courier == "pathao" && p.ConsignmentId == Route(ctx, "id")) is { } p
                    ? (200, new { code = 200, type = "success", data = new { consignment_id = p.ConsignmentId, merchant_order_id = p.Invoice, order_status = p.Status, order_status_slug = p.Status } })
                    : (404, new { code = 404, type = "error", message = "Order not found" })));
            app.MapPost("/pathao/aladdin/api/v1/user/success", Pathao((_, body) =>
            {
                var (_, finished, delivered) = Count("pathao", Str(body["phone"]));
                int? ratio = finished == 0 ? null : (int)Math.Round(delivered * 100m / finished);
                string rating = ratio switch
                {
                    null => "new_customer", >= 90 => "excellent_customer", >= 75 => "good_customer",
                    >= 50 => "average_customer", >= 25 => "bad_customer", _ => "risky_customer",
                };
                return (200, new { code = 200, type = "success", data = new
                {
                    customer = new { total_delivery = finished, successful_delivery = delivered },
                    customer_rating = rating,
                } });
            }));
            app.MapGet("/pathao/aladdin/api/v1/stores", Pathao((_, _) => (200, new
            {
                code = 200, type = "success",
                data = new { data = new[] { new { store_id = PathaoStoreId, store_name = "Main store" } }, total = 1 },
            })));

            app.MapPost("/redx/parcel", Redx(RedxCreate));
            app.MapGet("/redx/parcel/info/{id}", Redx((ctx, _) =>
                Parcels.All.FirstOrDefault(p => p.Courier == "redx" && p.ConsignmentId == Route(ctx, "id")) is { } p
                    ? (200, new { parcel = new { tracking_id = p.ConsignmentId, merchant_invoice_id = p.Invoice, status = p.Status } })
                    : (404, new { message = "Parcel not found" })));
            app.MapGet("/redx/areas", Redx((_, _) =>
                (200, new { areas = RedxAreas.Select(a => new { id = a.Id, name = a.Name, division_name = a.Division }) })));
            app.MapGet("/redx/pickup/stores", Redx((_, _) =>
                (200, new { pickup_stores = new[] { new { id = RedxPickupStoreId, name = "Main store" } } })));

            app.MapPost("/parcels/{id}/{outcome}", ctx => Handle(ctx, _ =>
                Route(ctx, "outcome") is "delivered" or "returned"
                    && Move(Route(ctx, "id"), Route(ctx, "outcome") == "delivered") is { } p
                    ? (200, new { consignment_id = p.ConsignmentId, status = p.Status })
                    : (404, new { message = "No such parcel or outcome" })));
        });
        return this;
    }

    /// <summary>Settles a booked parcel as delivered or returned; null if there is no such parcel.</summary>
    public CourierStubParcel? Move(string consignmentId, bool delivered)
    {
        var parcel = Parcels.All.FirstOrDefault(p => p.ConsignmentId == consignmentId);
        if (parcel is not null) parcel.Outcome = delivered ? "delivered" : "returned";
        return parcel;
    }

    public void Dispose() => _app?.DisposeAsync().AsTask().GetAwaiter().GetResult();

    private (int, object) SteadfastCreate(HttpContext ctx, JsonObject body)
    {
        if (Str(body["invoice"]) is not { Length: > 0 } invoice) return Invalid("invoice", "The invoice field is required.");
        if (Parcels.All.Any(p => p.Courier == "steadfast" && p.Invoice == invoice)) return Invalid("invoice", "The invoice has already been taken.");
        if (Missing(body, "recipient_name", "recipient_phone", "recipient_address", "cod_amount") is { } error) return error;
        var p = Book("steadfast", "SF", invoice, body["recipient_name"], body["recipient_phone"], body["recipient_address"], body["cod_amount"]);
        return (200, new
        {
            status = 200, message = "Consignment has been created successfully.",
            consignment = new
            {
                consignment_id = long.Parse(p.ConsignmentId), invoice, tracking_code = p.TrackingCode,
                recipient_name = p.Name, recipient_phone = p.Phone, recipient_address = p.Address,
                cod_amount = p.Cod, status = p.Status,
            },
        });
    }

    private (int, object) PathaoToken(JsonObject body)
    {
        if (Str(body["client_id"]) != PathaoClientId || Str(body["client_secret"]) != PathaoClientSecret
            || Str(body["username"]) != PathaoUsername || Str(body["password"]) != PathaoPassword)
            return (401, new { message = "These credentials do not match our records.", type = "error", code = 401 });
        string token = Guid.NewGuid().ToString("N");
        lock (_gate) _pathaoTokens.Add(token);
        // The token stays accepted for as long as the stub runs, whatever expires_in says; the
        // real Pathao API stops accepting an access token once it has expired.
        return (200, new { token_type = "Bearer", expires_in = 432000, access_token = token, refresh_token = Guid.NewGuid().ToString("N") });
    }

    private (int, object) PathaoCreate(HttpContext ctx, JsonObject body)
    {
        if (Num(body["store_id"]) != PathaoStoreId) return Invalid("store_id", "The selected store id is invalid.");
        if (Missing(body, "merchant_order_id", "recipient_name", "recipient_phone", "recipient_address", "amount_to_collect") is { } error) return error;
        var p = Book("pathao", "DP", Str(body["merchant_order_id"])!, body["recipient_name"], body["recipient_phone"], body["recipient_address"], body["amount_to_collect"]);
        // delivery_fee is always 60 here, whatever the parcel; the real Pathao API prices each
        // order.
        return (200, new
        {
            message = "Order Created Successfully", type = "success", code = 200,
            data = new { consignment_id = p.ConsignmentId, merchant_order_id = p.Invoice, order_status = p.Status, delivery_fee = 60 },
        });
    }

    private (int, object) RedxCreate(HttpContext ctx, JsonObject body)
    {
        if (!RedxAreas.Any(a => a.Id == Num(body["area_id"]))) return Invalid("area_id", "The selected area is invalid.");
        if (Str(body["pickup_store_id"]) is { } store && store != RedxPickupStoreId) return Invalid("pickup_store_id", "The pickup store is invalid.");
        if (Missing(body, "customer_name", "customer_phone", "address", "cash_collection_amount", "merchant_invoice_id") is { } error) return error;
        var p = Book("redx", "RX", Str(body["merchant_invoice_id"])!, body["customer_name"], body["customer_phone"], body["address"], body["cash_collection_amount"]);
        return (200, new { tracking_id = p.ConsignmentId });
    }

    private CourierStubParcel Book(string courier, string prefix, string invoice, JsonNode? name, JsonNode? phone, JsonNode? address, JsonNode? cod)
    {
        long n;
        lock (_gate) n = ++_next;
        var parcel = new CourierStubParcel
        {
            Courier = courier, ConsignmentId = courier == "steadfast" ? n.ToString() : prefix + n, TrackingCode = prefix + "T" + n,
            Invoice = invoice, Name = Str(name)!, Phone = Str(phone)!, Address = Str(address)!, Cod = Num(cod) ?? 0,
        };
        Parcels.Add(parcel);
        return parcel;
    }

    /// <summary>A phone's parcels at one courier: all of them, the settled ones, the delivered ones.</summary>
    private (int All, int Finished, int Delivered) Count(string courier, string? phone)
    {
        var mine = Parcels.All.Where(p => p.Courier == courier && p.Phone == phone).ToList();
        return (mine.Count, mine.Count(p => p.Outcome != "pending"), mine.Count(p => p.Outcome == "delivered"));
    }

    private (int, object) StatusOf(Func<CourierStubParcel, bool> match) =>
        Parcels.All.FirstOrDefault(match) is { } p
            ? (200, new { status = 200, delivery_status = p.Status })
            : (404, new { status = 404, message = "Consignment not found." });

    private RequestDelegate Steadfast(Func<HttpContext, JsonObject, (int, object)> handle) => ctx => Handle(ctx, body =>
        ctx.Request.Headers["Api-Key"] == SteadfastApiKey && ctx.Request.Headers["Secret-Key"] == SteadfastSecretKey
            ? handle(ctx, body)
            : (401, new { status = 401, message = "Unauthorized: invalid API key or secret key." }));

    private RequestDelegate Pathao(Func<HttpContext, JsonObject, (int, object)> handle) => ctx => Handle(ctx, body =>
    {
        string header = ctx.Request.Headers.Authorization.ToString();
        bool known;
        lock (_gate) known = header.StartsWith("Bearer ", StringComparison.Ordinal) && _pathaoTokens.Contains(header[7..]);
        return known ? handle(ctx, body) : (401, new { message = "Unauthenticated.", type = "error", code = 401 });
    });

    private RequestDelegate Redx(Func<HttpContext, JsonObject, (int, object)> handle) => ctx => Handle(ctx, body =>
        ctx.Request.Headers["API-ACCESS-TOKEN"] == "Bearer " + RedxAccessToken
            ? handle(ctx, body)
            : (401, new { message = "Unauthorized" }));

    private static async Task Handle(HttpContext ctx, Func<JsonObject, (int, object)> handle)
    {
        JsonObject body = ctx.Request.HasJsonContentType() ? await ctx.Request.ReadFromJsonAsync<JsonObject>() ?? new() : new();
        var (status, answer) = handle(body);
        ctx.Response.StatusCode = status;
        await ctx.Response.WriteAsJsonAsync(answer);
    }

    /// <summary>The first of the fields that is missing or empty (or a phone that is not 11 digits), as a 422.</summary>
    private static (int, object)? Missing(JsonObject body, params string[] fields)
    {
        foreach (string field in fields)
        {
            string? value = Str(body[field]);
            if (string.IsNullOrWhiteSpace(value)) return Invalid(field, $"The {field} field is required.");
            if (field.EndsWith("phone", StringComparison.Ordinal) && !(value.Length == 11 && value.All(char.IsAsciiDigit)))
                return Invalid(field, $"The {field} must be 11 digits.");
        }
        return null;
    }

    private static (int, object) Invalid(string field, string message) =>
        (422, new { status = 422, message, errors = new Dictionary<string, string[]> { [field] = [message] } });

    private static string Route(HttpContext ctx, string name) => ctx.Request.RouteValues[name]?.ToString() ?? "";

    private static string? Str(JsonNode? n) =>
        n is JsonValue v ? v.TryGetValue<string>(out var s) ? s : v.ToJsonString() : null;

    private static decimal? Num(JsonNode? n) => decimal.TryParse(Str(n), System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
}
