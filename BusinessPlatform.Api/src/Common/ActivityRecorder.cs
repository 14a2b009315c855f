using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using BusinessPlatform.Domain.Audit;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Persistence.Interceptors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Api.Common;

/// Queues one activity line per successful mutating controller action; the
/// lines are saved in the background by <see cref="ActivityWriterHostedService"/>.
public sealed class ActivityRecorder
{
    // Screens are not worth a line each: what a person refreshed is not what
    // happened in the business, and it would dominate the log. Sales,
    // expenses, cashbook, stock, jewellery accounting, customers and staff
    // are where the "how did an eight-lakh difference appear" questions live.
    private static readonly HashSet<string> Ignored = new(StringComparer.Ordinal)
    {
        "Learning", "Preferences", "Inbox", "Sync", "Media", "Search", "Dashboard",
    };

    private readonly Channel<ActivityLog> _queue;

    private long _dropped;

    public ActivityRecorder()
    {
        // Capacity 5,000. The third argument runs for each line discarded while the queue is full,
        // which is how drops are counted.
        _queue = Channel.CreateBounded<ActivityLog>(
            new BoundedChannelOptions(5_000)
            {
                // The recorder is on the request path; when the queue is full a
                // line is dropped rather than the request made to wait for it.
                FullMode = BoundedChannelFullMode.DropWrite,
                SingleReader = true,
            },
            _ => Interlocked.Increment(ref _dropped));
    }

    /// <summary>
    /// Read only by ActivityWriterHostedService; the channel is declared single-reader, so a second
    /// consumer would break that promise.
    /// </summary>
    internal ChannelReader<ActivityLog> Reader => _queue.Reader;

    /// <summary>
    /// Returns the drop count since the last call and resets it to zero atomically, so each drop is
    /// reported once.
    /// </summary>
    internal long TakeDropped() => Interlocked.Exchange(ref _dropped, 0);

    /// <summary>
    /// TryWrite never waits; with DropWrite a full queue discards the line and bumps the drop
    /// counter.
    /// </summary>
    public void Record(ActivityLog entry) => _queue.Writer.TryWrite(entry);

    /// A delete reports 204 and does not return the entity, so its id comes
    /// from the route and its number is not known here.
    public void RecordIfChange(ActionExecutedContext executed, Guid userId, Guid businessId)
    {
        HttpContext http = executed.HttpContext;
        string method = http.Request.Method;
        // Reads change nothing, so only mutating verbs are recorded.
        if (HttpMethods.IsGet(method) || HttpMethods.IsHead(method) || HttpMethods.IsOptions(method)) return;

        // A failure that nothing handled is written down by the failure
        // handler with the exception; recording the same call a second time
        // would leave two lines for one broken request.
        if (executed.Exception is not null && !executed.ExceptionHandled) return;

        // A controller may stand in for another, and may also write its own
        // line while handling. Recording it again would file one action under
        // two names.
        if (http.Items.ContainsKey(AlreadyRecordedKey)) return;

        if (executed.ActionDescriptor is not ControllerActionDescriptor d) return;

        if (Ignored.Contains(d.ControllerName)) return;
        if (d.ActionName.StartsWith("Preview", StringComparison.Ordinal)) return; // pressed twice, changed nothing

        // An ObjectResult without an explicit code is sent as 200. For any other result the
        // response status already set is used instead.
        int status = executed.Result switch
        {
            ObjectResult objectResult => objectResult.StatusCode ?? StatusCodes.Status200OK,
            StatusCodeResult statusCodeResult => statusCodeResult.StatusCode,
            _ => http.Response.StatusCode,
        };
        // Only 2xx results are recorded; a handled error mapped to 4xx leaves no line.
        if (status is < 200 or >= 300) return;

        Guid? entityId;
        // Route id is tried first; for a delete it is the only source of the id.
        if (executed.RouteData.Values.TryGetValue("id", out object? raw) &&
            Guid.TryParse(raw?.ToString(), out Guid parsed))
            entityId = parsed;
        else
            entityId = null;

        string? displayName = null;
        // Shapes caches per result type the public Guid "Id" and string "Number" properties, so
        // reflection runs once per type. A property of any other type counts as absent.
        if (executed.Result is ObjectResult { Value: not null } ok)
        {
            (PropertyInfo? id, PropertyInfo? number) =
                Shapes.GetOrAdd(ok.Value.GetType(), static t =>
                    (t.GetProperty("Id", BindingFlags.Public | BindingFlags.Instance) is { PropertyType: { } ti } ip && ti == typeof(Guid) ? ip : null,
                     t.GetProperty("Number", BindingFlags.Public | BindingFlags.Instance) is { PropertyType: { } tn } np && tn == typeof(string) ? np : null));
            // ??= keeps the route id when there is one; the body id only fills the gap.
            entityId ??= id?.GetValue(ok.Value) as Guid?;
            displayName = number?.GetValue(ok.Value) as string;
        }

        // GetService returns null when no change set is registered, and the line is then written
        // without changes.
        AuditChangeSet? changes = http.RequestServices.GetService<AuditChangeSet>();

        // Added rows are only listed for an edit; an edit is told apart by the
        // verb, or by a Correct action.
        bool edit = HttpMethods.IsPut(method) || HttpMethods.IsPatch(method) ||
                    d.ActionName.StartsWith("Correct", StringComparison.Ordinal);
        // "a" marks an added row; outside edits such rows are left out of the list.
        List<AuditChange>? list = changes?.Changes.Where(c => edit || c.Op != "a").ToList();

        // Action, type, path and IP are cut to 128, 128, 256 and 64 characters. Nulls are left out
        // of DataJson by the Json options.
        ActivityLog line = new()
        {
            BusinessId = businessId,
            AegisUserId = userId,
            // Controller taken as well, so an email and a deactivate in
            // different classes do not group into one filter.
            Action = Truncate($"{d.ControllerName}.{d.ActionName}", 128),
            EntityType = Truncate(d.ControllerName, 128),
            EntityId = entityId,
            DataJson = JsonSerializer.Serialize(new
            {
                method,
                path = Truncate(http.Request.Path.Value ?? "", 256),
                status,
                name = displayName,
                changes = list is { Count: > 0 } ? list : null,
                truncated = changes is { Truncated: true } ? true : (bool?)null,
            }, Json),
            IpAddress = Truncate(http.Connection.RemoteIpAddress?.ToString(), 64),
            OccurredAtUtc = DateTimeOffset.UtcNow,
        };

        Record(line);
    }

    /// Request item key set by a handler that has written its own activity
    /// line, so the request is not recorded a second time.
    public const string AlreadyRecordedKey = "activity.recorded";

    private static string? Truncate(string? value, int max) =>
        value is not null && value.Length > max ? value[..max] : value;

    private static readonly ConcurrentDictionary<Type, (PropertyInfo? Id, PropertyInfo? Number)> Shapes = new();
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}

/// Writes the queue to the business database.
public sealed class ActivityWriterHostedService(
    ActivityRecorder recorder,
    IServiceScopeFactory scopes,
    ILogger<ActivityWriterHostedService> log) : BackgroundService
{
    /// <summary>
    /// At most 200 lines per save. Anything beyond waits for the next loop turn, because the reader
    /// still reports data.
    /// </summary>
    private const int BatchSize = 200;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        ChannelReader<ActivityLog> reader = recorder.Reader;
        List<ActivityLog> batch = new(BatchSize);

        try
        {
            // Loop ends when the writer completes or the stopping token cancels.
            while (await reader.WaitToReadAsync(stoppingToken))
            {
                // A short settle lets several lines go out in one save. It
                // bounds latency, because activity is not something anyone
                // refreshes for.
                await Task.Delay(TimeSpan.FromMilliseconds(500), stoppingToken);
                while (batch.Count < BatchSize && reader.TryRead(out ActivityLog? entry)) batch.Add(entry);
                // On a normal turn SaveAsync gets the stopping token, so a save cut off by
                // shutdown throws out into the drain below.
                await SaveAsync(batch, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // On shutdown, drain what is still queued and give it a short last save.
            while (reader.TryRead(out ActivityLog? entry)) batch.Add(entry);
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5));
            // Own 5-second token, because the stopping token is already cancelled here.
            await SaveAsync(batch, timeout.Token);
        }
    }

    /// <summary>
    /// Always empties the batch, even when the save fails, so a failed batch is never saved twice.
    /// </summary>
    private async Task SaveAsync(List<ActivityLog> batch, CancellationToken ct)
    {
        if (batch.Count == 0) return;

        try
        {
            // Fresh scope per batch, because this singleton service cannot hold a scoped
            // AppDbContext.
            await using AsyncServiceScope scope = scopes.CreateAsyncScope();
            AppDbContext db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            db.ActivityLogs.AddRange(batch);
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed save is dropped, not retried.
            log.LogWarning(ex, "Could not save {Count} activity line(s); they are dropped", batch.Count);
        }
        finally
        {
            batch.Clear();
            // Drops are reported only when a non-empty batch is processed.
            long dropped = recorder.TakeDropped();
            if (dropped > 0)
                log.LogWarning("Activity queue was full; {Dropped} line(s) were dropped", dropped);
        }
    }
}
