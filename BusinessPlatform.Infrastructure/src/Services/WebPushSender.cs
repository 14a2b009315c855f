using System.Text.Json;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Infrastructure.Persistence;
using Lib.Net.Http.WebPush;
using Lib.Net.Http.WebPush.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PushMessage = BusinessPlatform.Application.Notifications.PushMessage;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Delivers browser (Web Push) notifications.
///
/// Two paths, chosen by the caller:
/// <list type="bullet">
///   <item><see cref="SendToUsersAsync"/> is the one the hub calls for every
///   real notification: all devices in one pass, a semaphore so a 500-staff
///   order doesn't open 500 sockets at once, and batched writes for the
///   dead-subscription pruning.</item>
///   <item><see cref="SendTestAsync"/> is the admin "test notification" button:
///   returns PER-DEVICE results so the UI can say "sent" / "dropped the push"
///   for each browser instead of one opaque answer.</item>
/// </list>
/// A failed push to one device is reported and counted, never thrown.
/// </summary>
public sealed class WebPushSender : IPushSender
{
    // A browser that keeps failing this many times in a row is deleted — it's
    // an uninstalled app / revoked permission, not a flake.
    private const int MaxConsecutiveFailures = 8;

    // Bounded parallelism for the fan-out: few enough that a big order can't
    // flood the push services.
    private const int SendParallelism = 4;

    private readonly AppDbContext _db;
    private readonly PushServiceClient _client;
    private readonly VapidAuthentication? _vapid;
    private readonly ILogger<WebPushSender> _log;

    public WebPushSender(
        AppDbContext db,
        IHttpClientFactory httpFactory,
        IOptions<PushOptions> options,
        ILogger<WebPushSender> log)
    {
        _db = db;
        _log = log;
        _client = new PushServiceClient(httpFactory.CreateClient("WebPushSender"));

        // VAPID keys are DISPATCH-ONLY. Public creates the inbox;
        // Private signs the wake-up; neither lets anyone read it.
        var o = options.Value;
        // Both keys must be present. With only one of them, _vapid stays null, Enabled is false
        // and no push is signed.
        if (!string.IsNullOrWhiteSpace(o.PublicKey) && !string.IsNullOrWhiteSpace(o.PrivateKey))
        {
            _vapid = new VapidAuthentication(o.PublicKey, o.PrivateKey)
            {
                Subject = string.IsNullOrWhiteSpace(o.Subject)
                    ? "mailto:support@cytanex.example"
                    : o.Subject,
            };
        }
    }

    /// <summary>True when a VAPID key pair is configured.</summary>
    public bool Enabled => _vapid is not null;

    /// <summary>The PUBLIC key clients pass to pushManager.subscribe. Public by
    /// design — the private half never leaves the server.</summary>
    public string PublicKey => _vapid?.PublicKey ?? "";

    // ------------------------------------------------------------------
    // What real business notifications call.
    // ------------------------------------------------------------------
    public async Task SendToUsersAsync(IReadOnlyCollection<Guid> userIds, PushMessage message, CancellationToken ct)
    {
        await DeliverAsync(userIds, message, ct);
    }

    // ------------------------------------------------------------------
    // Test path: reports what happened per device.
    // ------------------------------------------------------------------
    public async Task<IReadOnlyList<PushDeviceResult>> SendTestAsync(Guid userId, PushMessage message, CancellationToken ct)
    {
        return await DeliverAsync([userId], message, ct);
    }

    private async Task<List<PushDeviceResult>> DeliverAsync(IReadOnlyCollection<Guid> userIds, PushMessage message, CancellationToken ct)
    {
        var results = new List<PushDeviceResult>();
        // An empty user list returns an empty result without touching the database.
        if (userIds.Count == 0) return results;

        // This is a no-tracking projection of only the fields needed. The later updates go through
        // ExecuteUpdate/ExecuteDelete instead of the change tracker.
        var subs = await _db.PushSubscriptions.AsNoTracking()
            .Where(s => userIds.Contains(s.AegisUserId))
            .Select(s => new
            {
                s.Id,
                s.Endpoint,
                s.P256dh,
                s.Auth,
                s.FailCount,
                s.UserAgent,
            })
            .ToListAsync(ct);

        // When a user has no subscriptions, the result list comes back empty and no push is
        // attempted.
        if (subs.Count == 0) return results;

        // Each subscription gets its own failure row, so the admin test still lists every browser.
        if (_vapid is null)
        {
            // Subscriptions exist but the server can't sign — be honest about
            // it instead of pretending the drop happened.
            results.AddRange(subs.Select(s => new PushDeviceResult(
                "web", DeviceLabels.Browser(s.UserAgent), false,
                "The server has no web-push keys set (VAPID), so browsers cannot be reached.")));
            return results;
        }

        // The payload is serialized once and shared by every device.
        var payload = JsonSerializer.Serialize(new
        {
            title = message.Title,
            body = message.Body,
            url = message.Url,
            tag = message.Tag,
        }, JsonOpts);

        var dead = new List<Guid>();
        var failed = new List<Guid>();

        // The semaphore caps in-flight requests at SendParallelism no matter how many
        // subscriptions there are.
        using var gate = new SemaphoreSlim(SendParallelism);

        var tasks = subs.Select(async sub =>
        {
            var label = DeviceLabels.Browser(sub.UserAgent);
            // The wait happens before the try because the finally releases the gate. A wait
            // cancelled here never took a slot, so it must not release one.
            await gate.WaitAsync(ct);
            PushDeviceResult result;
            try
            {
                var endpoint = new PushSubscription { Endpoint = sub.Endpoint };
                endpoint.SetKey(PushEncryptionKeyName.P256DH, sub.P256dh);
                endpoint.SetKey(PushEncryptionKeyName.Auth, sub.Auth);

                // 86400 seconds is 24 hours. After that the push service may drop an undelivered
                // message.
                var push = new Lib.Net.Http.WebPush.PushMessage(payload)
                {
                    // Ask the push service to HOLD the message for a day and
                    // deliver it when the browser comes back.
                    TimeToLive = 86400,
                };

                // With a Topic (the tag: "order-42") the notification replaces
                // any earlier one with the same tag instead of stacking up.
                if (!string.IsNullOrEmpty(message.Tag))
                {
                    push.Topic = SanitizeTopic(message.Tag!);
                }

                // _vapid is non-null here because the null case returned earlier.
                await _client.RequestPushMessageDeliveryAsync(endpoint, push, _vapid!, ct);

                result = new PushDeviceResult("web", label, true, "Delivered to the browser's push service.");
            }
            catch (PushServiceClientException ex) when ((int)ex.StatusCode is 404 or 410)
            {
                // The lambdas run concurrently once they pass the gate, so every shared list is
                // changed only under a lock.
                lock (dead)
                {
                    dead.Add(sub.Id);
                }
                result = new PushDeviceResult("web", label, false,
                    "This browser's subscription expired and was removed. Turn notifications on again there.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _log.LogWarning(ex, "Web push delivery failed for subscription {SubscriptionId}.", sub.Id);
                lock (failed)
                {
                    failed.Add(sub.Id);
                }
                result = new PushDeviceResult("web", label, false,
                    ex is PushServiceClientException pex
                        ? $"The push service refused it (HTTP {(int)pex.StatusCode})."
                        : "Could not reach the push service. It will be retried on the next notification.");
            }
            finally
            {
                gate.Release();
            }

            // Results arrive in completion order, not in subscription order.
            lock (results)
            {
                results.Add(result);
            }
        });

        await Task.WhenAll(tasks);

        // Writes happen once, in batches — not one round trip per send.
        if (dead.Count > 0)
        {
            // These bookkeeping writes use CancellationToken.None so that once every send has
            // finished, the cleanup runs to the end even if the caller's token fires now.
            await _db.PushSubscriptions.Where(s => dead.Contains(s.Id)).ExecuteDeleteAsync(CancellationToken.None);
        }

        if (failed.Count > 0)
        {
            await _db.PushSubscriptions.Where(s => failed.Contains(s.Id))
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.FailCount, x => x.FailCount + 1), CancellationToken.None);

            // This deletes every subscription at or over the limit, not only this batch's. It runs
            // after the increment, so a device at FailCount 7 that fails again reaches 8 and is
            // removed here.
            await _db.PushSubscriptions.Where(s => s.FailCount >= MaxConsecutiveFailures)
                .ExecuteDeleteAsync(CancellationToken.None);
        }

        // FailCount is from the snapshot read before sending. A device that had earlier failures
        // and succeeded this time is reset to 0, which keeps the count consecutive: 3 failures
        // then a success gives 0, not 3.
        var recovered = subs
            .Where(s => s.FailCount > 0 && !dead.Contains(s.Id) && !failed.Contains(s.Id))
            .Select(s => s.Id)
            .ToList();
        if (recovered.Count > 0)
        {
            await _db.PushSubscriptions.Where(s => recovered.Contains(s.Id))
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.FailCount, 0), CancellationToken.None);
        }

        return results;
    }

    /// <summary>
    /// Push <c>Topic</c> must be 32 chars or fewer, base64url-style — cut the
    /// tag short and replace anything else with '-' rather than let a longer
    /// tag fail the whole push.
    /// </summary>
    private static string SanitizeTopic(string tag)
    {
        // The topic is limited to 32 characters. "order-42" passes through unchanged, while a
        // 40-character tag keeps only its first 32 characters.
        Span<char> buf = stackalloc char[Math.Min(tag.Length, 32)];
        for (var i = 0; i < buf.Length; i++)
        {
            var c = tag[i];
            buf[i] = char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-';
        }
        return new string(buf);
    }

    /// <summary>
    /// These are the Web defaults, so property names come out in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);
}

/// <summary>Short human labels for a push device: which browser on which system, and how long ago.</summary>
internal static class DeviceLabels
{
    public static string Browser(string? userAgent)
    {
        if (string.IsNullOrWhiteSpace(userAgent)) return "Browser";
        var ua = userAgent;
        string browser = ua.Contains("Edg/") ? "Edge"
            : ua.Contains("OPR/") || ua.Contains("Opera") ? "Opera"
            : ua.Contains("SamsungBrowser") ? "Samsung Internet"
            : ua.Contains("Firefox/") ? "Firefox"
            : ua.Contains("Chrome/") || ua.Contains("CriOS/") ? "Chrome"
            : ua.Contains("Safari/") ? "Safari"
            : "Browser";
        string? system = ua.Contains("Android") ? "Android"
            : ua.Contains("iPhone") || ua.Contains("iPad") ? "iOS"
            : ua.Contains("Windows") ? "Windows"
            : ua.Contains("Mac OS") ? "macOS"
            : ua.Contains("Linux") ? "Linux"
            : null;
        return system is null ? browser : $"{browser} on {system}";
    }

    public static string Ago(TimeSpan age) =>
        age.TotalMinutes < 1 ? "just now"
        : age.TotalHours < 1 ? $"{(int)age.TotalMinutes} min ago"
        : age.TotalDays < 1 ? $"{(int)age.TotalHours} h ago"
        : $"{(int)age.TotalDays} days ago";
}
