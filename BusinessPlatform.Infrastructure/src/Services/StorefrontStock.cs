using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Stock as a storefront checkout sees it: what a basket draws on, what is on
/// hand and not expired, what other open orders already hold, and what is
/// left free.
/// </summary>
internal static partial class StorefrontStock
{
    public static readonly StorefrontOrderStatus[] OpenStatuses = [StorefrontOrderStatus.New, StorefrontOrderStatus.Processing];

    public readonly record struct Want(Guid ProductId, Guid? VariantId, decimal QtyBase);

    /// <summary>
    /// Transaction-scoped advisory lock keyed on a hash of the business id, so it is released at
    /// commit or rollback and must run inside the checkout's transaction to hold across the stock
    /// check and the order write.
    /// </summary>
    public static Task LockAsync(AppDbContext db, Guid businessId, CancellationToken ct) =>
        db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT pg_advisory_xact_lock(hashtextextended({"storefront:" + businessId.ToString("N")}, 0))", ct);

    /// <summary>
    /// The base quantity each wanted (product, variant) takes out, summed over
    /// every line of the basket.
    ///
    /// - a combo line takes each of its components' (product, variant) rows, at
    ///   the line's quantity times the component's
    /// - a service takes nothing, a product takes its own row
    /// </summary>
    public static async Task<Dictionary<(Guid ProductId, Guid? VariantId), decimal>> ExpandAsync(
        AppDbContext db, IReadOnlyCollection<Want> wants, CancellationToken ct)
    {
        var demand = new Dictionary<(Guid ProductId, Guid? VariantId), decimal>();
        foreach (var basket in await ExpandEachAsync(db, wants, ct))
        {
            foreach (var (key, qty) in basket)
                demand[key] = demand.GetValueOrDefault(key) + qty;
        }
        return demand;
    }

    public static async Task<List<Dictionary<(Guid ProductId, Guid? VariantId), decimal>>> ExpandEachAsync(
        AppDbContext db, IReadOnlyCollection<Want> wants, CancellationToken ct)
    {
        var baskets = new List<Dictionary<(Guid ProductId, Guid? VariantId), decimal>>(wants.Count);
        // The list keeps one basket per want in input order, so an empty input returns an empty
        // list.
        if (wants.Count == 0) return baskets;

        var ids = wants.Select(w => w.ProductId).Distinct().ToList();
        // Query filters are bypassed, so the business is matched by hand; products not found for
        // this business yield an empty basket.
        var found = await db.Products.IgnoreQueryFilters().AsNoTracking()
            .Where(p => p.BusinessId == db.CurrentBusinessId && ids.Contains(p.Id))
            .Select(p => new { p.Id, p.Kind, p.IsService })
            .ToDictionaryAsync(p => p.Id, ct);

        var comboIds = found.Values.Where(k => k.Kind == ProductKind.Combo).Select(k => k.Id).ToList();
        var parts = comboIds.Count == 0
            ? new Dictionary<Guid, List<ComboComponent>>()
            : (await db.ComboComponents.AsNoTracking()
                .Where(c => comboIds.Contains(c.ComboProductId))
                .ToListAsync(ct))
              .GroupBy(c => c.ComboProductId)
              .ToDictionary(g => g.Key, g => g.ToList());

        foreach (var w in wants)
        {
            var basket = new Dictionary<(Guid ProductId, Guid? VariantId), decimal>();
            // An unknown product still adds an empty basket, keeping baskets aligned one-to-one
            // with wants by position.
            if (found.TryGetValue(w.ProductId, out var p))
            {
                if (p.Kind == ProductKind.Combo)
                {
                    // A combo with no component rows draws nothing.
                    foreach (var c in parts.GetValueOrDefault(w.ProductId) ?? [])
                    {
                        var k = (c.ComponentProductId, c.ComponentVariantId);
                        // A combo line of 2 with a component quantity of 3 draws 6 of that
                        // component; repeated components add up.
                        basket[k] = basket.GetValueOrDefault(k) + w.QtyBase * c.Qty;
                    }
                }
                else if (!p.IsService)
                    basket[(w.ProductId, w.VariantId)] = w.QtyBase;
            }
            baskets.Add(basket);
        }

        return baskets;
    }

    /// <summary>
    /// Stock on hand for the products of these keys, per (product, variant):
    /// every StockBalance row that has no expiry date or has not expired by the
    /// business's today.
    /// </summary>
    public static async Task<Dictionary<(Guid ProductId, Guid? VariantId), decimal>> OnHandAsync(
        AppDbContext db, IEnumerable<(Guid ProductId, Guid? VariantId)> keys, CancellationToken ct)
    {
        var productIds = keys.Select(k => k.ProductId).Distinct().ToList();
        if (productIds.Count == 0) return new();

        var (today, _) = await BusinessClock.TodayAsync(db, ct);
        var rows = await db.StockBalances.AsNoTracking()
            .Where(sb => productIds.Contains(sb.ProductId) && (sb.ExpiryDate == null || sb.ExpiryDate >= today))
            .GroupBy(sb => new { sb.ProductId, sb.VariantId })
            .Select(g => new { g.Key.ProductId, g.Key.VariantId, Qty = g.Sum(x => x.QtyBase) })
            .ToListAsync(ct);

        // Sums again per (product, variant) key before merging in a variant-agnostic view.
        return ComboParts.WithAnyVariant(rows
            .GroupBy(r => (r.ProductId, r.VariantId))
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Qty)));
    }

    /// <summary>
    /// What the open orders (all but <paramref name="exceptOrderId"/>) already hold, per
    /// (product, variant), with combo lines expanded into their components.
    /// </summary>
    public static async Task<Dictionary<(Guid ProductId, Guid? VariantId), decimal>> HeldAsync(
        AppDbContext db, Guid? exceptOrderId = null, CancellationToken ct = default)
    {
        var wants = await db.StorefrontOrderLines.AsNoTracking()
            .Where(l => l.StorefrontOrderId != exceptOrderId
                        && db.StorefrontOrders.Any(o => o.Id == l.StorefrontOrderId && OpenStatuses.Contains(o.Status)))
            .Select(l => new Want(l.ProductId, l.VariantId, l.Qty))
            .ToListAsync(ct);
        return await ExpandAsync(db, wants, ct);
    }

    /// <summary>
    /// Each (product, variant)'s FREE stock: what is on hand, less what other
    /// open orders hold of it. Never below zero.
    /// </summary>
    public static async Task<Dictionary<(Guid ProductId, Guid? VariantId), decimal>> FreeAsync(
        AppDbContext db, IReadOnlyCollection<(Guid ProductId, Guid? VariantId)> keys, Guid? exceptOrderId, CancellationToken ct)
    {
        // Nothing is queried for an empty key set.
        if (keys.Count == 0) return new();

        var onHand = await OnHandAsync(db, keys, ct);
        // exceptOrderId lets an order being edited leave its own holds out of the count.
        var held = await HeldAsync(db, exceptOrderId, ct);

        // A (product, null variant) want draws on whichever variant of that
        // product has the most room, less what is held against the product
        // without a variant.
        var variantProducts = onHand.Keys.Where(k => k.VariantId is not null).Select(k => k.ProductId).ToHashSet();

        decimal OwnFree((Guid ProductId, Guid? VariantId) k)
        {
            // Products with no variant rows on hand compare the exact key only.
            if (!variantProducts.Contains(k.ProductId))
                return onHand.GetValueOrDefault(k) - held.GetValueOrDefault(k);
            // Stock held against the product with no variant could come out of any variant, so it
            // is taken off every variant's free count.
            var anyHeld = held.GetValueOrDefault((k.ProductId, null));
            if (k.VariantId is not null)
                return onHand.GetValueOrDefault(k) - held.GetValueOrDefault(k) - anyHeld;
            // A want with no variant is judged by the single variant with the most room; with no
            // variant rows on hand the base is zero.
            return onHand.Where(o => o.Key.ProductId == k.ProductId && o.Key.VariantId is not null)
                .Select(o => o.Value - held.GetValueOrDefault(o.Key))
                .DefaultIfEmpty(decimal.Zero)
                .Max() - anyHeld;
        }

        // Clamped at zero so stock held beyond what is on hand never shows as negative free stock.
        return keys.Distinct().ToDictionary(k => k, k => Math.Max(decimal.Zero, OwnFree(k)));
    }

    /// <summary>
    /// Per (product, variant) this basket can't get in full, with the free
    /// quantity that is left. Compares the basket's drawdown (combos by their
    /// components) to what FreeAsync leaves on each key.
    /// </summary>
    public static async Task<Dictionary<(Guid ProductId, Guid? VariantId), decimal>> ShortAsync(
        AppDbContext db, IReadOnlyCollection<Want> wants, Guid? exceptOrderId, CancellationToken ct)
    {
        var demand = await ExpandAsync(db, wants, ct);
        if (demand.Count == 0) return new();
        var free = await FreeAsync(db, demand.Keys.ToList(), exceptOrderId, ct);
        // A shortfall counts only when demand exceeds free stock by more than 0.0005, so rounding
        // in base quantities does not flag a basket as short; the value reported is the free
        // quantity left, not the gap.
        return demand.Where(d => d.Value > free.GetValueOrDefault(d.Key) + 0.0005m)
            .ToDictionary(d => d.Key, d => free.GetValueOrDefault(d.Key));
    }
}
