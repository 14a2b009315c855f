namespace BusinessPlatform.Application.Desktop;

/// <summary>
/// How a desktop reconciles its document with the cloud's.
/// </summary>
public enum DesktopMergeMode
{
    /// <summary>Whichever side was edited more recently keeps the row.</summary>
    NewerWins,

    /// <summary>The device's bundle always wins.</summary>
    DeviceWins,

    /// <summary>The cloud's bundle always wins.</summary>
    CloudWins,
}
