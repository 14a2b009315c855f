/*
 * Fans each push call out to the web sender, then the Expo sender, awaiting them one after the
 * other. The enabled flag and public key come from the web sender alone.
 */
using BusinessPlatform.Application.Notifications;

namespace BusinessPlatform.Infrastructure.Services;

// Sends each notification out both channels: web push (browsers / PWA)
// and Expo push (the mobile app).
public sealed class CompositePushSender : IPushSender
{
    private readonly WebPushSender _web;
    private readonly IExpoPushSender _expo;

    public CompositePushSender(WebPushSender web, IExpoPushSender expo)
    {
        _web = web;
        _expo = expo;
    }

    public bool Enabled => _web.Enabled;

    public string PublicKey => _web.PublicKey;

    public async Task SendToUsersAsync(IReadOnlyCollection<Guid> userIds, PushMessage message, CancellationToken ct)
    {
        await _web.SendToUsersAsync(userIds, message, ct);
        // Runs only after the web send finishes. If the web send throws, this call is skipped.
        await _expo.SendToUsersAsync(userIds, message, ct);
    }

    public async Task<IReadOnlyList<PushDeviceResult>> SendTestAsync(Guid userId, PushMessage message, CancellationToken ct)
    {
        var results = new List<PushDeviceResult>();
        // Web results come first in the merged list, followed by the Expo results.
        results.AddRange(await _web.SendTestAsync(userId, message, ct));
        results.AddRange(await _expo.SendTestAsync(userId, message, ct));
        return results;
    }
}
