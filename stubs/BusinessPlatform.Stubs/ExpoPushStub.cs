// Stand-in for Expo's push service that BusinessPlatform.Infrastructure's ExpoPushSender posts to (setting Push:ExpoBaseUrl):
// POST /--/api/v2/push/send with a JSON array of at most 100 messages (or one message), each
// {to, title, body, data, channelId, priority, sound}. It answers {"data": [ticket, ...]} in the
// order of the messages: {"status":"ok","id"} for a token of the form ExponentPushToken[...] or
// ExpoPushToken[...], which it keeps with its message, else {"status":"error","message","details":
// {"error":"DeviceNotRegistered"}}.
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BusinessPlatform.Stubs;

/// <summary>A push the stand-in accepted; <see cref="Data"/> is the message's data object as sent (null if none).</summary>
public sealed record ExpoStubMessage(string TicketId, string To, string? Title, string? Body, string? Data,
    string? ChannelId, string? Priority, string? Sound);

public sealed partial class ExpoPushStub(int port = 0) : IDisposable
{
    private WebApplication? _app;

    public int Port { get; private set; }
    public string BaseUrl => $"http://127.0.0.1:{Port}/";
    public Received<ExpoStubMessage> Messages { get; } = new();

    /// <summary>The setting that points BusinessPlatform.Infrastructure at this stand-in (as a configuration key).</summary>
    public IReadOnlyDictionary<string, string?> Settings => new Dictionary<string, string?> { ["Push:ExpoBaseUrl"] = BaseUrl };

    public ExpoPushStub Start()
    {
        (_app, Port) = StubWeb.Start(port, https: false, app => app.MapPost("/--/api/v2/push/send", SendAsync));
        return this;
    }

    public void Dispose() => _app?.DisposeAsync().AsTask().GetAwaiter().GetResult();

    [GeneratedRegex(@"^Expo(nent)?PushToken\[.+\]$")]
    private static partial Regex TokenForm();

    private async Task SendAsync(HttpContext ctx)
    {
        List<JsonElement> messages;
        try
        {
            using JsonDocument doc = await JsonDocument.ParseAsync(ctx.Request.Body);
            messages = doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray().Select(e => e.Clone()).ToList()
                : [doc.RootElement.Clone()];
        }
        catch (JsonException)
        {
            await Errors(ctx, "VALIDATION_ERROR", "The request body is not JSON.");
            return;
        }
        if (messages.Count > 100)
        {
            await Errors(ctx, "PUSH_TOO_MANY_NOTIFICATIONS", "You are trying to send more than 100 push notifications in one request.");
            return;
        }
        if (messages.Any(m => m.ValueKind != JsonValueKind.Object || !m.TryGetProperty("to", out JsonElement to) || to.ValueKind != JsonValueKind.String))
        {
            await Errors(ctx, "VALIDATION_ERROR", "\"to\" is required and must be a push token.");
            return;
        }

        var tickets = new List<object>();
        foreach (JsonElement m in messages)
        {
            string to = m.GetProperty("to").GetString()!;
            if (!TokenForm().IsMatch(to))
            {
                tickets.Add(new { status = "error", message = $"\"{to}\" is not a registered push notification recipient",
                    details = new { error = "DeviceNotRegistered", expoPushToken = to } });
                continue;
            }
            string? S(string name) => m.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            string id = Guid.NewGuid().ToString();
            Messages.Add(new ExpoStubMessage(id, to, S("title"), S("body"),
                m.TryGetProperty("data", out JsonElement data) ? data.GetRawText() : null, S("channelId"), S("priority"), S("sound")));
            tickets.Add(new { status = "ok", id });
        }
        await ctx.Response.WriteAsJsonAsync(new { data = tickets });
    }

    private static Task Errors(HttpContext ctx, string code, string message)
    {
        ctx.Response.StatusCode = 400;
        return ctx.Response.WriteAsJsonAsync(new { errors = new[] { new { code, message } } });
    }
}
