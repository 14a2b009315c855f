namespace BusinessPlatform.Desktop.Sync;

/// <summary>Which side a cursor positions.</summary>
public enum CursorTarget
{
    /// <summary>
    /// Explicit values keep stored cursors readable if members are reordered.
    /// </summary>
    Cloud = 0,
    Hub = 1,
}
