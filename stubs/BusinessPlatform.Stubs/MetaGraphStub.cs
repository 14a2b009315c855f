// Stand-in for the two Meta Graph API calls of BusinessPlatform.Infrastructure (setting Marketing:Meta:BaseUrl): the
// Conversions API, POST /{version}/{pixel id}/events?access_token= with {"data": [event, ...]}, that
// MetaConversionsClient sends to, and the ad insights, GET /{version}/act_{ad account}/insights,
// that AdCampaignService's spend sync reads. It is no ad service: for its own pixel id and access
// token it keeps the events and answers {"events_received": n}; the insights answer, one row per
// campaign and day in the asked time_range, paged by limit and paging.next, comes only from the spend
// it was given through AddSpend or its own POST /stub/spend.
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;

namespace BusinessPlatform.Stubs;

/// <summary>One event the Conversions API stand-in took; <see cref="Json"/> is the event as sent.</summary>
public sealed record MetaStubEvent(string PixelId, string EventName, string? EventId, string? TestEventCode, string Json);

/// <summary>What an ad account spent on one campaign on one day.</summary>
public sealed record MetaStubSpend(string AdAccountId, string CampaignId, string CampaignName, DateOnly Date,
    decimal Spend, int Clicks, int Impressions, string Currency = "BDT");

public sealed class MetaGraphStub(string pixelId = "1234567890", string accessToken = "stub-meta-token", int port = 0) : IDisposable
{
    private readonly List<MetaStubSpend> _spend = [];
    private WebApplication? _app;

    public int Port { get; private set; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";
    public string PixelId => pixelId;
    public string AccessToken => accessToken;
    public Received<MetaStubEvent> Events { get; } = new();

    /// <summary>The Marketing:Meta settings that point BusinessPlatform.Infrastructure at this stand-in (as configuration keys).</summary>
    public IReadOnlyDictionary<string, string?> Settings => new Dictionary<string, string?>
    {
        ["Marketing:Meta:BaseUrl"] = BaseUrl,
        ["Marketing:Meta:PixelId"] = pixelId,
        ["Marketing:Meta:AccessToken"] = accessToken,
    };

    /// <summary>Spend the insights call answers with from now on (a campaign-day given again replaces the earlier one).</summary>
    public void AddSpend(MetaStubSpend spend)
    {
        lock (_spend)
        {
            _spend.RemoveAll(s => s.AdAccountId == spend.AdAccountId && s.CampaignId == spend.CampaignId && s.Date == spend.Date);
            _spend.Add(spend);
        }
    }

    public MetaGraphStub Start()
    {
        (_app, Port) = StubWeb.Start(port, https: false, app =>
        {
            // The {version} segment is never checked, so any value passes here, while the Graph
            // API rejects versions it does not know.
            app.MapPost("/{version}/{pixel}/events", EventsAsync);
            app.MapGet("/{version}/{account}/insights", Insights);
            app.MapPost("/stub/spend", async ctx =>
            {
                MetaStubSpend? spend = null;
                try { spend = await ctx.Request.ReadFromJsonAsync<MetaStubSpend>(); }
                catch (JsonException) { }
                if (spend is null) { ctx.Response.StatusCode = 400; return; }
                AddSpend(spend);
                ctx.Response.StatusCode = 204;
            });
        });
        return this;
    }

    public void Dispose() => _app?.DisposeAsync().AsTask().GetAwaiter().GetResult();

    private async Task EventsAsync(HttpContext ctx)
    {
        if (ctx.Request.Query["access_token"] != accessToken)
        {
            await Error(ctx, 190, "OAuthException", "Invalid OAuth access token - Cannot parse access token");
            return;
        }
        string pixel = (string)ctx.Request.RouteValues["pixel"]!;
        if (pixel != pixelId)
        {
            await Error(ctx, 100, "GraphMethodException", $"Unsupported post request. Object with ID '{pixel}' does not exist.");
            return;
        }
        List<MetaStubEvent> taken;
        try
        {
            using JsonDocument doc = await JsonDocument.ParseAsync(ctx.Request.Body);
            string? test = doc.RootElement.TryGetProperty("test_event_code", out JsonElement t) ? t.GetString() : null;
            // Only event_name is read from each event, and only it is required; the Conversions
            // API also requires fields such as event_time and action_source, which this stub never
            // checks.
            taken = doc.RootElement.GetProperty("data").EnumerateArray().Select(e => new MetaStubEvent(pixel,
                e.GetProperty("event_name").GetString()!, e.TryGetProperty("event_id", out JsonElement id) ? id.GetString() : null,
                test, e.GetRawText())).ToList();
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            await Error(ctx, 100, "OAuthException", "Invalid parameter");
            return;
        }
        if (taken.Count == 0)
        {
            await Error(ctx, 100, "OAuthException", "Invalid parameter");
            return;
        }
        foreach (MetaStubEvent e in taken) Events.Add(e);
        await ctx.Response.WriteAsJsonAsync(new { events_received = taken.Count, messages = Array.Empty<string>(), fbtrace_id = Guid.NewGuid().ToString("N") });
    }

    private Task Insights(HttpContext ctx)
    {
        IQueryCollection q = ctx.Request.Query;
        string account = (string)ctx.Request.RouteValues["account"]!;
        if (q["access_token"] != accessToken)
            return Error(ctx, 190, "OAuthException", "Invalid OAuth access token - Cannot parse access token");
        if (!account.StartsWith("act_", StringComparison.Ordinal))
            return Error(ctx, 100, "GraphMethodException", $"Unsupported get request. Object with ID '{account}' does not exist.");

        DateOnly since = DateOnly.MinValue, until = DateOnly.MaxValue;
        if (q.ContainsKey("time_range"))
        {
            try
            {
                using JsonDocument range = JsonDocument.Parse(q["time_range"].ToString());
                since = DateOnly.ParseExact(range.RootElement.GetProperty("since").GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                until = DateOnly.ParseExact(range.RootElement.GetProperty("until").GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or FormatException or InvalidOperationException)
            {
                return Error(ctx, 100, "OAuthException", "(#100) time_range must be {\"since\":\"YYYY-MM-DD\",\"until\":\"YYYY-MM-DD\"}");
            }
        }
        int limit = int.TryParse(q["limit"], out int l) && l > 0 ? l : 25;
        // The after cursor is a plain row offset, whereas the Graph API hands out opaque cursor
        // strings.
        int after = int.TryParse(q["after"], out int a) && a > 0 ? a : 0;

        List<MetaStubSpend> rows;
        // Rows always come one per campaign and day, and level and time_increment are ignored; the
        // Graph API instead groups rows by those parameters.
        lock (_spend)
            rows = _spend.Where(s => s.AdAccountId == account[4..] && s.Date >= since && s.Date <= until)
                .OrderBy(s => s.Date).ThenBy(s => s.CampaignId).ToList();
        string[] fields = q["fields"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var data = rows.Skip(after).Take(limit).Select(s =>
        {
            var all = new Dictionary<string, string>
            {
                ["campaign_id"] = s.CampaignId,
                ["campaign_name"] = s.CampaignName,
                ["spend"] = s.Spend.ToString(CultureInfo.InvariantCulture),
                ["clicks"] = s.Clicks.ToString(CultureInfo.InvariantCulture),
                ["impressions"] = s.Impressions.ToString(CultureInfo.InvariantCulture),
                ["account_currency"] = s.Currency,
            };
            var row = all.Where(kv => fields.Contains(kv.Key)).ToDictionary();
            row["date_start"] = row["date_stop"] = s.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return row;
        }).ToList();

        var answer = new Dictionary<string, object> { ["data"] = data };
        if (after + limit < rows.Count)
        {
            var next = q.ToDictionary(kv => kv.Key, kv => (string?)kv.Value.ToString());
            next["after"] = (after + limit).ToString(CultureInfo.InvariantCulture);
            answer["paging"] = new { cursors = new { after = next["after"] }, next = QueryHelpers.AddQueryString($"{BaseUrl}{ctx.Request.Path}", next) };
        }
        return ctx.Response.WriteAsJsonAsync(answer);
    }

    private static Task Error(HttpContext ctx, int code, string type, string message)
    {
        ctx.Response.StatusCode = code == 190 ? 401 : 400;
        return ctx.Response.WriteAsJsonAsync(new { error = new { message, type, code, fbtrace_id = Guid.NewGuid().ToString("N") } });
    }
}
