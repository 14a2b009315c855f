/*
 * Campaign settings with defaults; SectionName gives their configuration section's name.
 */
namespace BusinessPlatform.Infrastructure.Services;

public sealed class CampaignOptions
{
    public const string SectionName = "Campaigns";
    public int FrequencyCapHours { get; set; } = 24;
    public int MaxRecipients { get; set; } = 5000;
    /// <summary>
    /// Decimal keeps cost sums exact: three segments cost exactly 1.05.
    /// </summary>
    public decimal SmsCostPerSegment { get; set; } = 0.35m;
}
