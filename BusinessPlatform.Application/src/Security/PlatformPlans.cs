/*
 * Defines a fixed catalogue of four subscription plans. Each code constant becomes the Code of one
 * PlanSpec row in All. That row pairs the code with monthly, quarterly, half-yearly and yearly
 * prices, lifetime desktop, mobile and combo prices, and limits on businesses, users, devices,
 * branches, counters, warehouses and SMS.
 */
using System.Collections.Generic;

namespace BusinessPlatform.Application.Security;

public static class PlatformPlans
{
    /// <summary>
    /// Lower-case plan codes, each used as the Code of exactly one row in All.
    /// </summary>
    public const string Starter = "starter";
    public const string Growth = "growth";
    public const string Pro = "pro";
    /// <summary>
    /// The Enterprise row passes no desktop or mobile lifetime prices, so they fall back to 0; its
    /// combo prices are set to 0 explicitly.
    /// </summary>
    public const string Enterprise = "enterprise";

    // Per-plan caps and the monthly SMS pool.
    public static readonly IReadOnlyList<PlanSpec> All = new[]
    {
        new PlanSpec(Starter,    "Starter",    "For a single shop getting started.", 499m, 4990m,   2,  5,  3, 7, 10, 20,
            PriceQuarterly: 1399m, PriceHalfYearly: 2490m, MaxBranches: 1, MaxCounters: 1, MaxWarehouses: 1,
            DesktopLifetime: 12000m, DesktopLifetimeList: 18000m, DesktopDevices: 1, DesktopCloudYearly: 2500m,
            MobileLifetime: 5000m,   MobileLifetimeList: 8000m,
            ComboLifetime: 16000m,   ComboLifetimeList: 28500m,
            SubscriptionDesktopDevices: 1, SubscriptionMobileDevices: 1),
        new PlanSpec(Growth,     "Growth",     "For growing businesses with a team and full books.", 999m, 9990m,   5, 10,  6, 7, 20, 50,
            PriceQuarterly: 2799m, PriceHalfYearly: 4990m, MaxBranches: 2, MaxCounters: 3, MaxWarehouses: 3,
            DesktopLifetime: 20000m, DesktopLifetimeList: 30000m, DesktopDevices: 2, DesktopCloudYearly: 3500m,
            MobileLifetime: 8000m,   MobileLifetimeList: 12000m,
            ComboLifetime: 26000m,   ComboLifetimeList: 45500m,
            SubscriptionDesktopDevices: 2, SubscriptionMobileDevices: 2),
        new PlanSpec(Pro,        "Pro",        "For multi-outlet operations that want everything.", 1499m, 12000m, 10, 15, 10, 7, 30, 200,
            PriceQuarterly: 4199m, PriceHalfYearly: 7490m, MaxBranches: 5, MaxCounters: 10, MaxWarehouses: 10,
            DesktopLifetime: 28000m, DesktopLifetimeList: 40000m, DesktopDevices: 3, DesktopCloudYearly: 5000m,
            MobileLifetime: 12000m,  MobileLifetimeList: 18000m,
            ComboLifetime: 36000m,   ComboLifetimeList: 63000m,
            SubscriptionDesktopDevices: 3, SubscriptionMobileDevices: 3),
        new PlanSpec(Enterprise, "Enterprise", "For wholesalers, importers and businesses with many branches and warehouses.", 5000m, 50000m, 15, 30, 30, 7, 40, 500,
            PriceQuarterly: 13999m, PriceHalfYearly: 25000m, MaxBranches: 15, MaxCounters: 20, MaxWarehouses: 15,
            DesktopDevices: 2, DesktopCloudYearly: 0m,
            ComboLifetime: 0m, ComboLifetimeList: 0m,
            SubscriptionDesktopDevices: 15, SubscriptionMobileDevices: 15),
    };

    /// <summary>
    /// Rows in All pass the eleven required values by position in this order. For Starter that is
    /// 499 monthly, 4990 yearly, 2 businesses, 5 users, 3 devices, 7 trial days, display order 10
    /// and 20 SMS a month. The later fields have defaults, so rows name only the ones they set.
    /// </summary>
    public sealed record PlanSpec(string Code, string Name, string Description, decimal PriceMonthly, decimal PriceYearly,
        int MaxBusinesses, int MaxUsers, int MaxDevices, int TrialDays, int DisplayOrder, int SmsIncludedMonthly,
        // Seed defaults so callers that only need price/limits need not pass resources.
        decimal PriceQuarterly = 0, decimal PriceHalfYearly = 0, int MaxBranches = 1, int MaxCounters = 1, int MaxWarehouses = 1,
        // New resource fields
        decimal DesktopLifetime = 0, decimal DesktopLifetimeList = 0, int DesktopDevices = 2, decimal DesktopCloudYearly = 0,
        decimal MobileLifetime = 0, decimal MobileLifetimeList = 0,
        decimal ComboLifetime = 0, decimal ComboLifetimeList = 0,
        int SubscriptionDesktopDevices = 1, int SubscriptionMobileDevices = 1);
}
