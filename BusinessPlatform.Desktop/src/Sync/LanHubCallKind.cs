namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// How a hub call must be run, decided from the method and path alone.
/// </summary>
public enum LanHubCallKind { Json, Replay, Snapshot }
