/*
 * Validates small JSON datagrams that announce a hub's device id and port, and moves the sender's
 * address to the front of the stored host list of each link paired with that device. HandleAsync
 * parses the datagram, skips the machine's own announcements and damps repeats per device, then
 * rewrites hosts and nudges sync state only when the announced port matches the stored one.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Desktop.Sync;

/// <summary>A hub's announcement on the shop LAN: its device id and the port it listens on.</summary>
public sealed record LanHubAnnouncement(string DeviceId, int Port);

/// <summary>Keeps the stored address of each paired hub current across DHCP moves.</summary>
public sealed partial class LanHubDiscovery : BackgroundService
{
    readonly LanHubStore _store;
    readonly ILanHubIdentity _identity;
    readonly DesktopSyncState _state;
    readonly ILogger<LanHubDiscovery> _log;
    const int Port = 47823;
    /// <summary>
    /// Holds the time of each device's last handled announcement; the whole map is cleared once it
    /// passes 256 entries, which bounds memory but briefly forgets all damping.
    /// </summary>
    readonly Dictionary<string, DateTimeOffset> _lastSeenByDevice = new(); // edge damping, per device

    public LanHubDiscovery(LanHubStore hubStore, ILanHubIdentity identity, DesktopSyncState state, ILogger<LanHubDiscovery> log)
    {
        _store = hubStore;
        _identity = identity;
        _state = state;
        _log = log;
    }

    /// <summary>
    /// Returns null instead of throwing on any rejected input: it needs "svc", "v" equal to 1, a
    /// string "d" of 1 to 64 non-control characters, and an integer "p" from 1 to 65535.
    /// </summary>
    public static LanHubAnnouncement? Parse(ReadOnlySpan<byte> datagram)
    {
        if (datagram.Length > 512) return null; // no announcement is this fat; refuse before parsing
        try
        {
            using var doc = JsonDocument.Parse(datagram.ToArray());
            var root = doc.RootElement;
            if (!root.TryGetProperty("svc", out var svc) || svc.GetString() != "cytanex-hub") return null;
            if (!root.TryGetProperty("v", out var v) || v.GetInt32() != 1) return null;
            if (!root.TryGetProperty("d", out var d) || d.ValueKind != JsonValueKind.String) return null;
            var device = d.GetString();
            if (string.IsNullOrEmpty(device) || device.Length > 64) return null;
            foreach (var ch in device)
                if (char.IsControl(ch)) return null; // a sender must not smuggle control bytes into a label
            if (!root.TryGetProperty("p", out var p) || p.ValueKind != JsonValueKind.Number) return null;
            // For example, "p": 8080.5 makes GetInt32 throw FormatException, which the catch turns
            // into null.
            var port = p.GetInt32(); // non-integral JSON numbers throw and are dropped below
            if (port is < 1 or > 65535) return null;
            return new LanHubAnnouncement(device, port);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    async Task HandleAsync(byte[] datagram, IPAddress from, CancellationToken ct)
    {
        var announcement = Parse(datagram);
        if (announcement is null || announcement.DeviceId == _identity.DeviceId) return; // our own announcement

        var now = DateTimeOffset.UtcNow;
        // Dropped repeats don't refresh the timestamp, so announcements at 0, 1.5 and 2.1 seconds
        // are handled, dropped and handled.
        if (_lastSeenByDevice.TryGetValue(announcement.DeviceId, out var lastSeen) && now - lastSeen < TimeSpan.FromSeconds(2))
            return;
        if (_lastSeenByDevice.Count > 256) _lastSeenByDevice.Clear();
        _lastSeenByDevice[announcement.DeviceId] = now;

        // Unwraps "::ffff:a.b.c.d" from a dual-stack socket so it compares equal to stored IPv4
        // strings.
        var sender = (from.IsIPv4MappedToIPv6 ? from.MapToIPv4() : from).ToString();
        foreach (var link in await _store.LinksAsync(ct))
        {
            if (link.HubDeviceId != announcement.DeviceId) continue;
            if (link.Hosts.Length > 0 && link.Hosts[0] == sender) continue; // already the newest address

            // A changed port is only logged, because the stored link is kept as paired.
            if (announcement.Port != link.Port)
            {
                _log.LogInformation("The shop computer for {BusinessId} now listens on another port; pair again.", link.BusinessId);
            }
            else
            {
                // Keeps at most three other hosts behind the sender: hosts [A, B, C, D] with
                // sender C become [C, A, B, D].
                await _store.SetHostsAsync(link.BusinessId, new[] { sender }.Concat(link.Hosts.Where(h => h != sender).Take(3)).ToArray(), ct);
                _state.NudgeHub();
                _log.LogInformation("Hub for {BusinessId} found at {Host}", link.BusinessId, sender);
            }
        }
    }
}
