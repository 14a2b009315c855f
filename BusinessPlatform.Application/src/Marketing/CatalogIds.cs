using System.Text.RegularExpressions;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Marketing;

/// <summary>
/// Canonical catalog-item ids for pricing rows — aligned with Meta content_ids.
/// <para>
/// One ID PER BILLING CYCLE: `saas-{plan}-{cycle}`, so a plan/tier/cycle change updates one place.
/// </para>
/// </summary>
public static partial class CatalogIds
{
    /// <summary>Key of a plan's properties entry listing its catalog item ids (comma-separated).</summary>
    public const string PropertyKey = "content_ids";

    /// <summary>SaaS catalog item for a plan and billing cycle.</summary>
    public static string Saas(string planCode, BillingCycle cycle) =>
        $"saas-{Slug(planCode)}-{CycleSlug(cycle)}";

    /// <summary>The plan's desktop catalog item.</summary>
    public static string Desktop(string planCode) => $"desktop-{Slug(planCode)}";

    /// <summary>The plan's mobile catalog item.</summary>
    public static string Mobile(string planCode) => $"mobile-{Slug(planCode)}";

    /// <summary>The plan's combo catalog item.</summary>
    public static string Combo(string planCode) => $"combo-{Slug(planCode)}";

    /// <summary>
    /// Any cycle not listed here, including values added later, maps to "monthly". Give a new cycle
    /// its own arm, or its ids will clash with the monthly ones.
    /// </summary>
    private static string CycleSlug(BillingCycle cycle) => cycle switch
    {
        BillingCycle.Yearly => "yearly",
        BillingCycle.Quarterly => "quarterly",
        BillingCycle.HalfYearly => "halfyearly",
        _ => "monthly",
    };

    /// <summary>
    /// Every run of characters outside a-z and 0-9 becomes one hyphen, so "Pro Plus!" gives
    /// "pro-plus-". Edge hyphens are kept, and a null code throws.
    /// </summary>
    private static string Slug(string code) => NonSlug().Replace(code.Trim().ToLowerInvariant(), "-");

    /// <summary>Resolve a plan's catalog item ids from its public properties — empty when the
    /// plan has none configured.</summary>
    public static string[] From(IReadOnlyDictionary<string, string>? properties) =>
        properties is { } dict && dict.GetValueOrDefault(PropertyKey) is { Length: > 0 } csv
            ? csv.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            : [];

    /// <summary>
    /// The pattern sees only lowercase, so Slug must lowercase before it replaces.
    /// </summary>
    [GeneratedRegex("[^a-z0-9]+")]
    private static partial Regex NonSlug();
}
