/*
 * Sends one push notification to every Expo token stored for the given users, then updates the
 * token table based on how each token fared. DeliverAsync loads the tokens once and posts them in
 * batches. It returns one PushDeviceResult per token, in load order, and sorts token ids into
 * unregistered and failed lists as it goes. After all batches, it deletes the unregistered rows,
 * raises failure counts, prunes rows at the limit, and resets the count on tokens that had failed
 * before but got through this time.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Native mobile push through Expo's push service.
/// No credential is stored here.
/// </summary>
public sealed class ExpoPushSender : IExpoPushSender
{
    // Relative to the HttpClient's address (Push:ExpoBaseUrl, https://exp.host/).
    static readonly Uri Endpoint = new("--/api/v2/push/send", UriKind.Relative);

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; null fields such as
    /// Priority, Sound or Data are left out of the JSON entirely.
    /// </summary>
    static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    // Expo accepts at most 100 messages in one request. Order is preserved in the response,
    // so a reported error can be traced back to the device it belongs to.
    const int BatchSize = 100;

    // Transient failures (network dip, Expo 5xx) are retried on a later push. A token that
    // keeps failing is pruned after this many consecutive misses.
    const int MaxConsecutiveFailures = 8;

    /// <summary>
    /// Scoped per sender instance; every query and bulk update below goes through it.
    /// </summary>
    readonly AppDbContext _db;
    readonly HttpClient _client;
    readonly ILogger<ExpoPushSender> _log;

    public ExpoPushSender(AppDbContext db, IHttpClientFactory httpFactory, ILogger<ExpoPushSender> log)
    {
        _db = db;
        // Uses the named client, so its base address (and any timeout) come from that
        // registration.
        _client = httpFactory.CreateClient("ExpoPushSender");
        _log = log;
    }

    /// <summary>
    /// Maps a message tag to a coarse category. Only "store-order" matches exactly; the others
    /// match by prefix. For example "approval-42" gives "approval", while "store-order-1" gives
    /// null.
    /// </summary>
    static string? KindOf(string? tag)
        => tag switch
        {
            null => null,
            "store-order" => "store-order",
            _ when tag.StartsWith("test", StringComparison.Ordinal) => "test",
            _ when tag.StartsWith("announcement", StringComparison.Ordinal) => "announcement",
            _ when tag.StartsWith("approval", StringComparison.Ordinal) => "approval",
            _ => null,
        };

    /// <summary>
    /// Fire-and-forget variant: the per-device results are discarded.
    /// </summary>
    public async Task SendToUsersAsync(
        IReadOnlyCollection<Guid> userIds,
        PushMessage message,
        CancellationToken ct)
    {
        await DeliverAsync(userIds, message, ct);
    }

    /// <summary>
    /// Wraps one user id so the caller can show the outcome for each of that user's phones.
    /// </summary>
    public async Task<IReadOnlyList<PushDeviceResult>> SendTestAsync(
        Guid userId,
        PushMessage message,
        CancellationToken ct)
    {
        return await DeliverAsync(new[] { userId }, message, ct);
    }

    async Task<List<PushDeviceResult>> DeliverAsync(
        IReadOnlyCollection<Guid> userIds,
        PushMessage message,
        CancellationToken ct)
    {
        var results = new List<PushDeviceResult>();
        // An empty set of users returns early, before any query is sent to the database.
        if (userIds.Count == 0)
        {
            return results;
        }

        // Only the columns needed for sending and bookkeeping are read. FailCount is the value as
        // of this read and is used later to decide on recovery.
        var rows = await _db.ExpoPushTokens
            .AsNoTracking()
            .Where(t => userIds.Contains(t.AegisUserId))
            .Select(t => new { t.Id, t.Token, t.FailCount, t.DeviceName })
            .ToListAsync(ct);

        if (rows.Count == 0)
        {
            return results;
        }

        var dead = new List<Guid>();
        var failed = new List<Guid>();

        // A non-null kind switches the message to the "orders" channel, high priority and the
        // default sound.
        var kind = KindOf(message.Tag);

        // Expo reads these inside the `data` object.
        var data = message.Url is null && message.Tag is null
            ? null
            : new ExpoData(message.Url, message.Tag, kind);

        // Expo's sound names these: "default", or `null` for silence.
        var channel = kind is not null ? "orders" : "default";
        var priority = kind is not null ? "high" : null;
        var sound = kind is not null ? "default" : null;

        // Chunk makes the last batch shorter; for example, 230 tokens go out as batches of 100,
        // 100 and 30.
        foreach (var batch in rows.Chunk(BatchSize))
        {
            var messages = batch.Select(t => new ExpoMessage(
                To: t.Token,
                Title: message.Title,
                Body: message.Body,
                Data: data,
                ChannelId: channel,
                Priority: priority,
                Sound: sound)).ToArray();

            try
            {
                using var response = await _client.PostAsJsonAsync(Endpoint, messages, JsonOpts, ct);
                // A refused request fails every token in the batch, and each of them counts toward
                // pruning.
                if (!response.IsSuccessStatusCode)
                {
                    _log.LogWarning("Expo push batch failed with {Status}.", response.StatusCode);
                    for (var i = 0; i < batch.Length; i++)
                    {
                        failed.Add(batch[i].Id);
                        results.Add(new PushDeviceResult(
                            "phone",
                            DeviceName(i),
                            false,
                            $"The Expo push service refused the request (HTTP {(int)response.StatusCode})."));
                    }
                    continue;
                }

                var payload = await response.Content.ReadFromJsonAsync<ExpoPushResponse>(JsonOpts, ct);
                // A missing or null body leaves an empty ticket array, so every device in the
                // batch falls through to the "no answer" failure.
                var tickets = payload?.Data ?? Array.Empty<ExpoPushTicket>();

                for (var i = 0; i < batch.Length; i++)
                {
                    // Tickets are matched to tokens by position; if there are fewer tickets than
                    // tokens, the extra tokens get a null ticket.
                    var ticket = i < tickets.Length ? tickets[i] : null;

                    if (ticket is not null && ticket.Status == "ok")
                    {
                        results.Add(new PushDeviceResult("phone", DeviceName(i), true, "Accepted by the push service."));
                        continue;
                    }

                    // The token is no longer registered on the device, so retrying would
                    // never succeed for it. Remove the row.
                    if (ticket?.Details?.Error == "DeviceNotRegistered")
                    {
                        dead.Add(batch[i].Id);
                        results.Add(new PushDeviceResult(
                            "phone",
                            DeviceName(i),
                            false,
                            "The app was uninstalled or signed out on this phone, so it was removed."));
                        continue;
                    }

                    // Any other error, or a missing ticket, is treated as a transient miss.
                    failed.Add(batch[i].Id);
                    results.Add(new PushDeviceResult(
                        "phone",
                        DeviceName(i),
                        false,
                        ticket?.Message
                            ?? ticket?.Details?.Error
                            ?? "The push service sent no answer for this phone."));
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _log.LogWarning(ex, "Expo push delivery failed.");
                for (var i = 0; i < batch.Length; i++)
                {
                    failed.Add(batch[i].Id);
                    results.Add(new PushDeviceResult("phone", DeviceName(i), false, "Could not reach the Expo push service."));
                }
            }

            // Declared inside the loop so it reads the current batch; a blank name falls back to
            // "Phone".
            string DeviceName(int index)
                => string.IsNullOrWhiteSpace(batch[index].DeviceName) ? "Phone" : batch[index].DeviceName!;
        }

        if (dead.Count > 0)
        {
            // Runs once after all batches, as a single bulk delete.
            await _db.ExpoPushTokens
                .Where(t => dead.Contains(t.Id))
                .ExecuteDeleteAsync();
        }

        if (failed.Count > 0)
        {
            // ExecuteUpdate keeps the counter server-side, so two workers delivering at
            // once cannot lose an increment.
            await _db.ExpoPushTokens
                .Where(t => failed.Contains(t.Id))
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.FailCount, x => x.FailCount + 1));

            // This checks every row in the table, not only the rows from this call, so a token
            // reaching 8 misses is removed here.
            await _db.ExpoPushTokens
                .Where(t => t.FailCount >= MaxConsecutiveFailures)
                .ExecuteDeleteAsync();
        }

        // A device that came back clears its counter.
        var recovered = rows
            .Where(t => t.FailCount > 0 && !dead.Contains(t.Id) && !failed.Contains(t.Id))
            .Select(t => t.Id)
            .ToList();

        // The recovered list is built from the FailCount read at load time, so only tokens that
        // were failing before and succeeded now are reset.
        if (recovered.Count > 0)
        {
            await _db.ExpoPushTokens
                .Where(t => recovered.Contains(t.Id))
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.FailCount, 0));
        }

        return results;
    }

    /// <summary>
    /// Serialized as to, title, body, data, channelId, priority and sound.
    /// </summary>
    sealed record ExpoMessage(
        string To,
        string Title,
        string Body,
        ExpoData? Data,
        string? ChannelId,
        string? Priority,
        string? Sound);

    sealed record ExpoData(
        string? Url,
        string? Tag,
        string? Kind);

    /// <summary>
    /// Deserializes the response's "data" array of tickets, one per message in request order.
    /// </summary>
    sealed record ExpoPushResponse(ExpoPushTicket[] Data);

    sealed record ExpoPushTicket(
        string Status,
        string? Id,
        string? Message,
        ExpoPushErrorDetails? Details);

    /// <summary>
    /// A ticket's details may be absent, so each step reading it is null-conditional.
    /// </summary>
    sealed record ExpoPushErrorDetails([property: JsonPropertyName("error")] string? Error);
}
