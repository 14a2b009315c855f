using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Marketing;

/// <summary>
/// Daily ad-spend fact table (v2.8.3). One row per (platform, campaign, date) —
/// manual Super-Admin entry today, with the shape designed so a Meta/Google
/// ads-API collector can populate the exact same rows later without a schema
/// change (<see cref="Source"/> distinguishes "manual" from "api" rows once a
/// collector exists).
///
/// <see cref="CampaignId"/> is matched EXACTLY as the string an ad URL's
/// `utm_campaign` carries — not fuzzy/LIKE, and not CampaignName.
/// <see cref="CampaignName"/> is display-only metadata that may change;
/// CampaignId is the stable join key to MarketingAttribution (which captures the
/// SAME string from the URL at hit time).
///
/// Control-plane (no tenant filter) — platform-wide costing data, read only by
/// the /admin/marketing report, never shipped to any tenant.
/// </summary>
public class AdCampaignSpend : EntityBase
{
    /// <summary>"manual" | "meta" | "google" | "other".</summary>
    public string Platform { get; set; } = "other";

    /// <summary>The exact utm_campaign value — the join key, never fuzzy.</summary>
    public string CampaignId { get; set; }

    /// <summary>Ad group's actual name (e.g. "Meta_Summer_Phone_Promo") for display only —
    /// never a join key, since it can be renamed independently of the URL value.</summary>
    public string CampaignName { get; set; } = "";

    /// <summary>
    /// Spend day; platform, campaign and date make up one row.
    /// </summary>
    public DateOnly Date { get; set; }

    /// <summary>In <see cref="Currency"/> — BDT throughout, no FX conversion in v1.</summary>
    public decimal Spend { get; set; }

    /// <summary>
    /// Defaults to BDT, with no conversion.
    /// </summary>
    public string Currency { get; set; } = "BDT";
    /// <summary>
    /// Clicks reported for the day.
    /// </summary>
    public int Clicks { get; set; }
    /// <summary>
    /// Impressions reported for the day.
    /// </summary>
    public int Impressions { get; set; }

    /// <summary>"manual" for admin-entered rows today; a future ads-API collector
    /// writes its own rows with this as "api".</summary>
    public string Source { get; set; } = "manual";

    /// <summary>
    /// Last time the row was edited.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}
