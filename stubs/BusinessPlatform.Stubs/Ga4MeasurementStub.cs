// Stand-in for the GA4 Measurement Protocol that BusinessPlatform.Infrastructure's Ga4MeasurementClient posts to (setting
// Marketing:Ga4:BaseUrl): POST /mp/collect?measurement_id=&api_secret= with {client_id, user_id,
// timestamp_micros, events: [{name, params}]}, and the same at /debug/mp/collect. Like GA4 it
// answers /mp/collect with 204 whatever it is given, keeping the events sent with its own
// measurement id and secret; /debug/mp/collect answers {"validationMessages": [...]}.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BusinessPlatform.Stubs;

/// <summary>One event the GA4 stand-in kept; <see cref="Params"/> is the event's params object as sent.</summary>
public sealed record Ga4StubEvent(string ClientId, string? UserId, string Name, string? Params);

public sealed class Ga4MeasurementStub(string measurementId = "G-STUB12345", string apiSecret = "stub-ga4-secret", int port = 0) : IDisposable
{
    private WebApplication? _app;

    public int Port { get; private set; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";
    public Received<Ga4StubEvent> Events { get; } = new();

    /// <summary>The Marketing:Ga4 settings that point BusinessPlatform.Infrastructure at this stand-in (as configuration keys).</summary>
    public IReadOnlyDictionary<string, string?> Settings => new Dictionary<string, string?>
    {
        ["Marketing:Ga4:BaseUrl"] = BaseUrl,
        ["Marketing:Ga4:MeasurementId"] = measurementId,
        ["Marketing:Ga4:ApiSecret"] = apiSecret,
    };

    public Ga4MeasurementStub Start()
    {
        (_app, Port) = StubWeb.Start(port, https: false, app =>
        {
            app.MapPost("/mp/collect", ctx => CollectAsync(ctx, debug: false));
            app.MapPost("/debug/mp/collect", ctx => CollectAsync(ctx, debug: true));
        });
        return this;
    }

    public void Dispose() => _app?.DisposeAsync().AsTask().GetAwaiter().GetResult();

    private async Task CollectAsync(HttpContext ctx, bool debug)
    {
        var problems = new List<string>();
        var events = new List<Ga4StubEvent>();
        if (ctx.Request.Query["measurement_id"] != measurementId || ctx.Request.Query["api_secret"] != apiSecret)
            problems.Add("Unknown measurement_id or api_secret.");
        try
        {
            using JsonDocument doc = await JsonDocument.ParseAsync(ctx.Request.Body);
            JsonElement body = doc.RootElement;
            string? clientId = body.TryGetProperty("client_id", out JsonElement c) ? c.GetString() : null;
            string? userId = body.TryGetProperty("user_id", out JsonElement u) ? u.GetString() : null;
            if (string.IsNullOrEmpty(clientId)) problems.Add("client_id is required.");
            foreach (JsonElement e in body.GetProperty("events").EnumerateArray())
                events.Add(new Ga4StubEvent(clientId ?? "", userId, e.GetProperty("name").GetString()!,
                    e.TryGetProperty("params", out JsonElement p) ? p.GetRawText() : null));
            if (events.Count == 0) problems.Add("events must not be empty.");
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            problems.Add("The payload is not a valid Measurement Protocol request.");
        }

        if (problems.Count == 0 && !debug)
            foreach (Ga4StubEvent e in events) Events.Add(e);
        if (debug)
            await ctx.Response.WriteAsJsonAsync(new { validationMessages = problems.Select(p => new { description = p, validationCode = "VALUE_INVALID" }) });
        else
            ctx.Response.StatusCode = 204;
    }
}
