namespace BusinessPlatform.Application.Common;

/// <summary>The window's state as one value: both flags, both day counts.</summary>
public sealed record WindowState(
    bool ChangeOpen,
    bool ReturnOpen,
    int ChangeDays,
    int ReturnDays);
