using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Marketing;

/// <summary>UTM campaign performance + spend (the campaign-CPA loop).</summary>
public interface IAdCampaignService
{
    /// <summary>Per-campaign CPA over the last <paramref name="days"/> days.
    /// <paramref name="firstTouch"/> picks the attribution frame.</summary>
    Task<CampaignReportDto> ReportAsync(int days, bool firstTouch, CancellationToken ct);

    /// <summary>Pull spend from Meta for the last <paramref name="days"/> days
    /// and upsert it. Returns the number of rows synced.</summary>
    Task<Result<int>> SyncMetaAsync(int days, CancellationToken ct);

    /// <summary>Enter / correct one campaign's spend for a date (upsert).</summary>
    Task<Result<bool>> SaveSpendAsync(SaveCampaignSpendInput input, CancellationToken ct);
}
