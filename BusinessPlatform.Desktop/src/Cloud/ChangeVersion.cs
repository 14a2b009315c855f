namespace BusinessPlatform.Desktop.Cloud;

/// <summary>
/// Wrapper around the cloud change version counter
/// </summary>
/// <param name="V">Current cloud change version</param>
public sealed record ChangeVersion(long V);
