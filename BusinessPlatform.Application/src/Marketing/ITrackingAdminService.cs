using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Marketing;

/// <summary>Platform-admin control of conversion tracking: the runtime
/// settings and the delivery log. Platform-level by design — not
/// productivity-gated, same as every other admin maintenance page.</summary>
public interface ITrackingAdminService
{
    /// <summary>The settings view built from the STORED (not effective) values.</summary>
    Task<TrackingSettingsView> GetSettingsAsync(CancellationToken ct);

    /// <summary>Persist and hot-reload. Validation failures come back as
    /// Fail(one message per setting); nothing is written.</summary>
    Task<Result<TrackingSettingsView>> SaveSettingsAsync(
        SaveTrackingSettingsInput input, CancellationToken ct);

    /// <summary>Behind the standalone tracking-log page: volume per sink,
    /// status and event-name breakdowns over the last
    /// <paramref name="days"/> days (capped at 90).</summary>
    Task<TrackingReportDto> ReportAsync(int days, CancellationToken ct);

    /// <summary>Campaign power behind the acquisition report: how many signups
    /// came from each channel/campaign over the last
    /// <paramref name="days"/> days (capped 90). <paramref name="firstTouch"/>
    /// groups by origin (what brought them in) instead of last touch.</summary>
    Task<AcquisitionReportDto> AcquisitionAsync(int days, bool firstTouch, CancellationToken ct);

    /// <summary>Manual single retry of one failed log row.</summary>
    Task<Result<int>> RetryAsync(Guid eventLogId, CancellationToken ct);

    /// <summary>Send every failed-or-never-sent conversion from the backlog
    /// window, oldest first. Bounded per call; idempotent — a second call
    /// finds nothing left to do.</summary>
    Task<int> SendMissedAsync(CancellationToken ct);
}
