/*
 * Immutable records for desktop sync: overview counts with a page of rows, heartbeat input, paged
 * query options, and an issued license key with its license.
 */
namespace BusinessPlatform.Application.Desktop;

public sealed record DesktopSyncOverviewDto(int Linked, int Healthy, int Stale, int NeverSynced, int Changes24h,
    IReadOnlyList<DesktopSyncRowDto> Rows, int Total = 0, int Page = 1, int PageSize = 25, int Quiet = 0,
    int Problems = 0, int NoHeartbeat = 0);

public sealed record DesktopHeartbeatInput(int Pending, int Parked, string? Health, string? Reason,
    DateTimeOffset? LastSyncAtUtc, string? AppVersion, string? DeviceName);

/// <summary>
/// Every parameter has a default, so an empty query means page 1, 25 rows and QuietDays 3.
/// </summary>
public sealed record DesktopSyncQuery(string? Search = null, string? Filter = null, string? Sort = null,
    int Page = 1, int PageSize = 25, int QuietDays = 3);

public sealed record DesktopLicenseIssuedDto(string LicenseKey, DesktopLicenseDto License);
