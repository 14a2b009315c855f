using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Variant guard shared by the van-load and van-return validators (a missed
/// composition must never become a base-item GRN — payload-supplied
/// references are untrusted).
/// </summary>
internal static class VariantGuard
{
    /// <summary>
    /// First invariant break in <paramref name="lines"/>: the product name
    /// for a product that has variants but whose line carries no active
    /// variant of that product, or for a variant id on a product without
    /// variants that is unknown or belongs to a different product. Null if clean.
    /// </summary>
    public static Task<string?> FindMissingVariantAsync(
        AppDbContext db,
        IReadOnlyDictionary<Guid, Product> products,
        IEnumerable<(Guid ProductId, Guid? VariantId)> lines,
        CancellationToken ct)
        => FindMissingVariantAsync(db,
            products.ToDictionary(kv => kv.Key, kv => (kv.Value.Name, kv.Value.HasVariants)),
            lines, ct);

    /// <summary>Lean overload for the load path, whose stock query already
    /// projects only (Id, Name, HasVariants) per product.</summary>
    public static async Task<string?> FindMissingVariantAsync(
        AppDbContext db,
        IReadOnlyDictionary<Guid, (string Name, bool HasVariants)> products,
        IEnumerable<(Guid ProductId, Guid? VariantId)> lines,
        CancellationToken ct)
    {
        // Products absent from this dictionary are never treated as variant products, so their
        // lines pass the second pass and are checked only as stray lines.
        var variantProductIds = products
            .Where(kv => kv.Value.HasVariants).Select(kv => kv.Key).ToHashSet();

        // Materialize once so the passes below enumerate a cached list —
        // the load callers hand in a lazy projection over their stock rows.
        var lineList = lines as IReadOnlyCollection<(Guid ProductId, Guid? VariantId)>
            ?? lines.ToList();

        // Lines naming a variant on a product without variants: that variant
        // must exist and belong to the line's own product — one batched lookup.
        var strayLines = lineList
            .Where(l => l.VariantId.HasValue && !variantProductIds.Contains(l.ProductId))
            .ToList();
        // Only lines naming a variant on a product without variants get here; a line without a
        // variant id on such a product passes.
        if (strayLines.Count > 0)
        {
            var strayIds = strayLines.Select(l => l.VariantId!.Value).Distinct().ToList();
            // No IsActive filter here, so an inactive variant still passes as long as its owner
            // matches the line's product.
            var variantProductById = await db.ProductVariants
                .Where(v => strayIds.Contains(v.Id))
                .Select(v => new { v.Id, v.ProductId })
                .ToDictionaryAsync(v => v.Id, v => v.ProductId, ct);

            foreach (var (productId, variantId) in strayLines)
            {
                // An id missing from the lookup and an id owned by another product fail alike; the
                // first failing line wins.
                if (!variantProductById.TryGetValue(variantId!.Value, out var owner) || owner != productId)
                    return products.TryGetValue(productId, out var p) ? p.Name : "product";
            }
        }

        // This early return comes after the stray check, so stray variants are rejected even when
        // no product has variants.
        if (variantProductIds.Count == 0) return null; // nothing can be missing
        // Per product, the set of its active variants.
        var activeVariants = await db.ProductVariants
            .Where(v => variantProductIds.Contains(v.ProductId) && v.IsActive)
            .Select(v => new { v.ProductId, v.Id })
            .ToListAsync(ct);
        // A product with variants but no active ones gets no entry, so every one of its lines
        // fails.
        var pairsByProduct = activeVariants
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Id).ToHashSet());

        foreach (var (productId, variantId) in lineList)
        {
            // The same check runs for every line; duplicate lines for one product are each
            // checked, with no extra query.
            if (!variantProductIds.Contains(productId)) continue;
            // The line must carry an active variant of this very product.
            if (variantId is { } v
                && pairsByProduct.TryGetValue(productId, out var keys) && keys.Contains(v))
                continue;
            // An unknown product id only arises if lines and products disagree; the generic name
            // keeps the message non-null.
            return products.TryGetValue(productId, out var p) ? p.Name : "product";
        }

        return null;
    }
}
