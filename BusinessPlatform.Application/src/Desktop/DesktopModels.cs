namespace BusinessPlatform.Application.Desktop;

/// <summary>One table's counts on the desktop.</summary>
public sealed record DesktopTableSummary(string Table, long Rows, DateTimeOffset? LastChangedUtc);

/// <summary>One document on a desktop double-entry screen.</summary>
public sealed record DesktopDocBrief(
    string Number, DateOnly Date, string Party, decimal Amount, int Items, DateTimeOffset? CreatedAtUtc);

/// <summary>One likely double-entry found on the desktop.</summary>
public sealed record DesktopMergeDuplicate(
    string Table, Guid DeviceId, Guid CloudId, DesktopDocBrief Device, DesktopDocBrief Cloud,
    bool Sure = false);

/// <summary>One device as the cloud sees it.</summary>
public sealed record DeviceWaiting(string Kind, string Name, int Pending, int Parked, DateTimeOffset? HeardAtUtc);

/// <summary>What a device reports about itself — that it is still alive and how it is.</summary>
public sealed record DeviceStatusInput(string DeviceId, string DeviceName, int Pending, int Attention);
