using BusinessPlatform.Domain.Approvals;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Approvals;

/// <summary>
/// Which action groups require owner approval.
///
/// One business setting, <c>approval.actions</c>: a comma-separated list of
/// group names. Names that are not known groups are ignored. A business with
/// no stored setting has no group turned on.
/// </summary>
public static class ApprovalPolicy
{
    /// <summary>
    /// Stored key for the setting. Renaming it makes every existing business read as having no
    /// group turned on.
    /// </summary>
    public const string SettingKey = "approval.actions";

    /// <summary>Group name → the kinds it covers. The one definition of the mapping: each kind is a
    /// group of its own (ChequeBounce, PriceBelowFloor, StockWriteOff and every other kind a filter names).</summary>
    public static readonly IReadOnlyDictionary<string, ApprovalKind[]> Groups =
        Enum.GetValues<ApprovalKind>().Distinct()
            .ToDictionary(k => k.GroupName(), k => new[] { k }, StringComparer.Ordinal);

    /// <summary>The group a kind belongs to.</summary>
    public static string GroupOf(ApprovalKind kind) =>
        Groups.First(g => Array.Exists(g.Value, k => k == kind)).Key;

    /// <summary>Parse the stored value. Unknown names are ignored.</summary>
    public static IReadOnlySet<string> Parse(string? value) =>
        (value ?? "")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(Groups.ContainsKey)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>The set of groups the business has turned on.</summary>
    public static async Task<IReadOnlySet<string>> LoadAsync(
        AppDbContext db, Guid businessId, CancellationToken ct)
    {
        // Filters are bypassed, so the explicit BusinessId condition alone selects the tenant's
        // row. A missing row yields null, which Parse turns into an empty set.
        var value = await db.Set<Domain.Tenancy.BusinessSetting>()
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(s => s.BusinessId == businessId && s.Key == SettingKey)
            .Select(s => s.Value)
            .FirstOrDefaultAsync(ct);

        // Matching is ordinal and case-sensitive. For example, " A ,a,,zz" gives {"A"} when only
        // "A" is a group name. Blanks are dropped and duplicates collapse.
        return Parse(value);
    }
}
