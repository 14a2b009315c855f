using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Shared product-variant name composition for the trip-log readers
/// (status / convert / evidence): readers compose (product, variant) once
/// and never fall back to a bare product name when a variant resolves.
/// </summary>
internal static class VariantLineNames
{
    /// <summary>
    /// (variantId → name) for the distinct variants the lines reference,
    /// regardless of IsActive (history keeps the retired name).
    /// </summary>
    public static async Task<Dictionary<Guid, string>> LoadAsync(
        AppDbContext db, IEnumerable<Guid?> variantIds, CancellationToken ct)
    {
        // Null ids are dropped and duplicates collapsed, so the IN list holds each variant once.
        var ids = variantIds.Where(v => v.HasValue).Select(v => v!.Value).Distinct().ToList();
        // An empty list skips the round trip; callers still get a usable empty map.
        if (ids.Count == 0) return new Dictionary<Guid, string>();
        // IgnoreQueryFilters lets filtered or retired variants still resolve, so old trip logs
        // keep the variant name.
        return await db.ProductVariants.AsNoTracking().IgnoreQueryFilters()
            .Where(v => ids.Contains(v.Id))
            .ToDictionaryAsync(v => v.Id, v => v.VariantName, ct);
    }

    /// <summary>
    /// "Product (Variant)" when the variant resolves; the bare product name
    /// otherwise — never a sentinel string.
    /// </summary>
    public static string Compose(string productName, Guid? variantId, IReadOnlyDictionary<Guid, string> names)
        => variantId is { } v && names.TryGetValue(v, out var n) && !string.IsNullOrWhiteSpace(n)
            ? $"{productName} ({n})" : productName;
}
