namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// What a device shows about its LAN hub. Every actor uses these names and
/// nothing else.
/// </summary>
public static class LanHubStates
{
    /// <summary>
    /// Stored and compared as plain strings, so renaming one leaves saved states unrecognised.
    /// </summary>
    public const string Seeding = "seeding";

    public const string Active = "active";

    public const string NeedsPairing = "needs_pairing";

    /// <summary>
    /// Separate from NeedsPairing: this pairing holds, and the wording says the hub is the older
    /// side.
    /// </summary>
    public const string HubOlder = "hub_older";
}
