namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// This computer's join to another station's hub for one shop (a <c>desktop.lan_hub_links</c> row):
/// where the hub is, the sealed keys, the series it handed out, and how the last rounds went.
/// </summary>
public sealed record LanHubLink(
    Guid BusinessId,
    string HubDeviceId,
    string HubName,
    string[] Hosts,
    int Port,
    string KeyProtected,
    string? Series,
    Guid HubOwnerUserId,
    string? PullCursor,
    string State,
    DateTimeOffset? LastSyncAtUtc,
    DateTimeOffset? LastPullAtUtc,
    string? LastError,
    int ConsecutiveFailures,
    DateTimeOffset? NextAttemptAtUtc,
    long ClockOffsetMs,
    DateTimeOffset JoinedAtUtc,
    string? DeviceKeyProtected);

/// <summary>What a successful hello gives the store to save as a new join.</summary>
public sealed record LanHubJoin(
    Guid BusinessId,
    string HubDeviceId,
    string? HubName,
    string[] Hosts,
    int Port,
    string KeyProtected,
    Guid HubOwnerUserId,
    string? Series,
    string DeviceKeyProtected);

/// <summary>The machine codes of <see cref="LanHubConflict"/>; null for <see cref="LanHubConflict.None"/>.</summary>
public static class LanHubConflicts
{
    public static string? Code(LanHubConflict conflict) => conflict switch
    {
        LanHubConflict.CloudLinked => "cloud_linked",
        LanHubConflict.ShopIsHub => "shop_is_hub",
        LanHubConflict.ShopIsHubClient => "shop_is_hub_client",
        LanHubConflict.CloudShared => "cloud_shared",
        _ => null,
    };
}

/// <summary>
/// One LAN round, join or reseed per shop at a time: a caller that cannot enter is answered busy.
/// </summary>
public sealed class LanHubGate
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, byte> _held = new();

    public bool TryEnter(Guid businessId) => _held.TryAdd(businessId, 0);

    public void Exit(Guid businessId) => _held.TryRemove(businessId, out _);
}
