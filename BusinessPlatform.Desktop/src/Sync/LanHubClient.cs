namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// What a join link carries to find a hub on the local network: the business, the hub's device and
/// names, the addresses and port it listens on, and its key.
/// </summary>
public sealed record LanHubJoinUri(Guid BusinessId, string HubDeviceId, string HubName, string ShopName, string[] Hosts, int Port, byte[] Key);

/// <summary>The outcome of one round with a hub, with the counts of records pushed, parked and pulled.</summary>
public sealed record LanHubRoundResult(string Outcome, int Pushed, int Parked, int Pulled, string? Error)
{
    /// <summary>
    /// A round that moved no records, such as one that failed or found nothing to do, carries zero
    /// for all three counts.
    /// </summary>
    public static LanHubRoundResult Of(string outcome, string? error = null) => new(outcome, 0, 0, 0, error);
}
