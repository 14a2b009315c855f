/*
 * Holds one campaign's spend on one platform and date.
 */
namespace BusinessPlatform.Application.Marketing;

/// <summary>
/// Clicks and Impressions default to zero when omitted.
/// </summary>
public sealed record SaveCampaignSpendInput(
    string Platform,
    string CampaignName,
    DateOnly Date,
    decimal Spend,
    int Clicks = 0,
    int Impressions = 0
);
