// Stand-in for the TikTok Events API that BusinessPlatform.Infrastructure's TikTokEventsClient posts to (setting
// Marketing:TikTok:BaseUrl): POST /open_api/v1.3/event/track/ with the header Access-Token and
// {event_source, event_source_id, data: [{event, event_time, event_id, user, ...}], test_event_code}.
// Like TikTok it answers HTTP 200 with a body code: 0 "OK" when the token and the pixel code are its
// own and every event is named (it keeps them), 40105 for a wrong token, 40002 for a bad request.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BusinessPlatform.Stubs;

/// <summary>One event the TikTok stand-in took; <see cref="Json"/> is the event as sent.</summary>
public sealed record TikTokStubEvent(string PixelCode, string Event, string? EventId, string? TestEventCode, string Json);

public sealed class TikTokEventsStub(string pixelCode = "STUBPIXEL123", string accessToken = "stub-tiktok-token", int port = 0) : IDisposable
{
    private WebApplication? _app;

    public int Port { get; private set; }
    public string BaseUrl => $"http://127.0.0.1:{Port}/";
    public Received<TikTokStubEvent> Events { get; } = new();

    /// <summary>The settings that point BusinessPlatform.Infrastructure at this stand-in (as configuration keys).</summary>
    public IReadOnlyDictionary<string, string?> Settings => new Dictionary<string, string?>
    {
        ["Marketing:TikTok:BaseUrl"] = BaseUrl,
        ["TIKTOK_PIXEL_CODE"] = pixelCode,
        ["TIKTOK_ACCESS_TOKEN"] = accessToken,
    };

    public TikTokEventsStub Start()
    {
        (_app, Port) = StubWeb.Start(port, https: false, app => app.MapPost("/open_api/v1.3/event/track/", TrackAsync));
        return this;
    }

    public void Dispose() => _app?.DisposeAsync().AsTask().GetAwaiter().GetResult();

    private async Task TrackAsync(HttpContext ctx)
    {
        if (ctx.Request.Headers["Access-Token"] != accessToken)
        {
            await Answer(ctx, 40105, "Access token is incorrect or has been revoked.");
            return;
        }
        List<TikTokStubEvent> taken;
        try
        {
            using JsonDocument doc = await JsonDocument.ParseAsync(ctx.Request.Body);
            JsonElement body = doc.RootElement;
            string source = body.GetProperty("event_source_id").GetString()!;
            string? test = body.TryGetProperty("test_event_code", out JsonElement t) ? t.GetString() : null;
            if (source != pixelCode)
            {
                await Answer(ctx, 40002, $"Pixel {source} does not exist.");
                return;
            }
            taken = body.GetProperty("data").EnumerateArray().Select(e => new TikTokStubEvent(source,
                e.GetProperty("event").GetString()!, e.TryGetProperty("event_id", out JsonElement id) ? id.GetString() : null,
                test, e.GetRawText())).ToList();
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            await Answer(ctx, 40002, "Invalid request body.");
            return;
        }
        if (taken.Count == 0)
        {
            await Answer(ctx, 40002, "data must not be empty.");
            return;
        }
        foreach (TikTokStubEvent e in taken) Events.Add(e);
        await Answer(ctx, 0, "OK");
    }

    private static Task Answer(HttpContext ctx, int code, string message)
        => ctx.Response.WriteAsJsonAsync(new { code, message, request_id = Guid.NewGuid().ToString("N"), data = new { } });
}
