using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Subscriptions;

/// <summary>A billing plan, sold for one tier of software: offline POS, online store, or the full combo.</summary>
public class Plan : AuditableEntity
{
    /// <summary>
    /// A stable identifier. Name and Description are for display.
    /// </summary>
    public string Code { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    /// <summary>Recurring (software-edition) prices.</summary>
    public decimal PriceMonthly { get; set; }
    /// <summary>
    /// Zero means the plan does not sell this cycle; see BillingCycles.IsOffered. Monthly is always
    /// offered.
    /// </summary>
    public decimal PriceQuarterly { get; set; }
    public decimal PriceHalfYearly { get; set; }
    public decimal PriceYearly { get; set; }
    /// <summary>Promotional bonus months a paid payment on that cycle adds to its covered span.</summary>
    public int BonusMonthsQuarterly { get; set; }
    public int BonusMonthsHalfYearly { get; set; }
    public int BonusMonthsYearly { get; set; }

    /// <summary>One-time lifetime-license prices per edition.</summary>
    public decimal PriceDesktopLifetime { get; set; }
    public decimal PriceDesktopCloudYearly { get; set; }
    /// <summary>
    /// The List prices are shown beside the matching selling prices.
    /// </summary>
    public decimal PriceDesktopLifetimeList { get; set; }
    public decimal PriceMobileLifetime { get; set; }
    public decimal PriceMobileLifetimeList { get; set; }
    public decimal PriceComboLifetime { get; set; }
    public decimal PriceComboLifetimeList { get; set; }
    /// <summary>How the yearly price is discounted.</summary>
    public YearlyDiscountType YearlyDiscountType { get; set; }
    /// <summary>
    /// Read according to YearlyDiscountType.
    /// </summary>
    public decimal YearlyDiscountValue { get; set; }
    public string CurrencyCode { get; set; } = "BDT";
    /// <summary>
    /// Plan-level caps. A subscription's Custom* values, when set, override them.
    /// </summary>
    public int MaxBusinesses { get; set; }
    public int MaxUsers { get; set; }
    public int MaxDevices { get; set; }
    public int MaxBranches { get; set; }
    public int MaxCounters { get; set; }
    public int MaxWarehouses { get; set; }
    /// <summary>New customers get this many days on the plan's own feature gates before the first paid invoice.</summary>
    public int TrialDays { get; set; }

    /// <summary>Included SMS per month and the overage rate - null rate means this plan has no SMS allowance at all.</summary>
    public int SmsIncludedMonthly { get; set; }
    public decimal? SmsRatePerSms { get; set; }

    /// <summary>
    /// Devices included with a lifetime license. Recurring subscriptions use the Subscription*
    /// counts.
    /// </summary>
    public int DesktopDevices { get; set; } = 2;
    public int MobileDevices { get; set; } = 1;
    /// <summary>Desktops/mobiles included with a recurring subscription, at no extra cost.</summary>
    public int SubscriptionDesktopDevices { get; set; } = 1;
    public int SubscriptionMobileDevices { get; set; } = 1;

    public int DisplayOrder { get; set; }
    public bool IsPopular { get; set; }
    /// <summary>
    /// An inactive plan is withdrawn from sale. A non-public plan can still be assigned while
    /// hidden from listings.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public bool IsPublic { get; set; } = true;

    public ICollection<PlanFeature> Features { get; set; } = new List<PlanFeature>();
}

public class PlanFeature : AuditableEntity
{
    /// <summary>
    /// One row per feature key per plan. Enabled false lists the feature as excluded.
    /// </summary>
    public Guid PlanId { get; set; }
    public Plan Plan { get; set; } = null!;

    /// <summary>A <c>GateKeys</c> constant, copied rather than joined so a rename cannot orphan a plan's pricing page.</summary>
    public string FeatureKey { get; set; } = null!;
    public bool Enabled { get; set; } = true;
}
