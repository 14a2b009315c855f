namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// A client's view of its LAN hub after a successful pairing: the shop's sync
/// key and the hub's identity. Not a store row — persistence is the device's
/// concern.
/// </summary>
public sealed record LanHubPairing(
    string HubDeviceId,
    string HubName,
    Guid BusinessId,
    string BusinessName,
    string Key);
