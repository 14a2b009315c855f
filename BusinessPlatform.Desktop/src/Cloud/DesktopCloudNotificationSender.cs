using System.Security.Cryptography;
using System.Text;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Desktop.Licensing;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Desktop.Cloud;

/// <summary>
/// Sends SMS through the Cytanex Cloud relay under the desktop's Cloud sign-in; every other channel goes
/// to the <see cref="FallbackNotificationSender"/>.
/// </summary>
/// <remarks>
/// Messages go out in chunks of at most 300. A chunk the relay refuses, or does not confirm in full, is
/// reported as failed for every message in it, with a warning in the log.
/// </remarks>
public sealed class DesktopCloudNotificationSender : INotificationSender
{
    private readonly DesktopCloudSession _session;
    private readonly CloudClient _cloud;
    private readonly FallbackNotificationSender _fallback;
    private readonly DesktopLicenseManager _licenses;
    private readonly ILogger<DesktopCloudNotificationSender> _log;

    public DesktopCloudNotificationSender(
        DesktopCloudSession session,
        CloudClient cloud,
        FallbackNotificationSender fallback,
        DesktopLicenseManager licenses,
        ILogger<DesktopCloudNotificationSender> log)
    {
        _session = session;
        _cloud = cloud;
        _fallback = fallback;
        _licenses = licenses;
        _log = log;
    }

    public async Task<NotificationSendResult> SendAsync(
        NotificationChannel channel, string to, string subject, string body, CancellationToken ct)
    {
        if (channel != NotificationChannel.Sms)
        {
            return await _fallback.SendAsync(channel, to, subject, body, ct);
        }

        var batch = await SendBatchAsync(channel, [new OutboundMessage(to, subject, body)], ct);
        // A one-message batch always yields exactly one result, so index 0 exists.
        return batch[0];
    }

    public async Task<IReadOnlyList<NotificationSendResult>> SendBatchAsync(
        NotificationChannel channel, IReadOnlyList<OutboundMessage> messages, CancellationToken ct)
    {
        if (channel != NotificationChannel.Sms)
        {
            return await _fallback.SendBatchAsync(channel, messages, ct);
        }

        if (messages.Count == 0)
        {
            return [];
        }

        var results = new List<NotificationSendResult>(messages.Count);

        // Each chunk of up to 300 is sent, and succeeds or fails, on its own; results keep the
        // input order because every chunk adds exactly chunk.Length entries.
        foreach (var chunk in messages.Chunk(300))
        {
            // The key is computed before any retry, so the forced-refresh retry in CallAsync
            // reuses the same key for the same chunk.
            var key = Key(chunk, DateTimeOffset.UtcNow);
            var (result, error) = await CloudSmsAccess.CallAsync(
                _session,
                token => _cloud.SmsRelayAsync(token, _licenses.Token, key, chunk, ct),
                ct);

            // A confirmation with any other count than the chunk size is treated as failure for
            // the whole chunk, so results never misalign with messages.
            if (error is null && result?.Value is { } sent && sent.Count == chunk.Length)
            {
                results.AddRange(sent);
                continue;
            }

            error ??= "Cytanex Cloud gave an unexpected answer. Nothing was charged for the messages it did not confirm.";
            _log.LogWarning("SMS relay refused {Count} message(s): {Error}", chunk.Length, error);
            results.AddRange(Enumerable.Repeat(
                new NotificationSendResult(false, null, error, 0),
                chunk.Length));
        }

        return results;
    }

    private static string Key(IEnumerable<OutboundMessage> chunk, DateTimeOffset now)
    {
        // The same messages within the same ten-minute window carry the same key.
        var text = string.Join("\n", chunk.Select(m => m.To + "\u0001" + m.Body))
            + "\u0002" + (now.ToUnixTimeSeconds() / 600);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}
