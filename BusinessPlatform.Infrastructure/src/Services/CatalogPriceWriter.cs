using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Writes product, variant and pack prices in one batch. A principal may write prices when
/// they are the current business's owner or hold the <c>Product.Update</c> capability.
/// </summary>
internal static class CatalogPriceWriter
{
    /// <summary>Whether the current user may write prices: the business owner, or any
    /// principal that holds <c>Product.Update</c>.</summary>
    public static async Task<bool> CanSetAsync(AppDbContext db, ICurrentUser user, IUserPermissions permissions, CancellationToken ct)
    {
        if (!user.IsAuthenticated) return false;
        var ownerId = await db.Businesses.AsNoTracking()
            .Where(b => b.Id == db.CurrentBusinessId)
            .Select(b => b.OwnerUserId)
            .FirstOrDefaultAsync(ct);
        // The owner check runs first so the owner never needs the permission lookup; a missing
        // business yields a null owner id, leaving only the permission check.
        return user.UserId == ownerId || await permissions.HasAsync("Product.Update", ct);
    }

    /// <summary>
    /// Validates then applies the pricing lines in one batch. A line updates a product's lead card
    /// (when <see cref="Line.VariantId"/> is null) or one variant's price (when set); a blank or zero
    /// value changes nothing. An unknown product, or a variant of another product, fails the batch.
    /// Does not save (the caller owns the save).
    /// </summary>
    public static async Task<Result> ApplyAsync(AppDbContext db, IEnumerable<Line> lines, CancellationToken ct)
    {
        // Lines that would change nothing are dropped first so they neither load data nor fail on
        // an unknown product.
        var wanted = lines.Where(l => l.HasAny).ToList();
        // An empty or all-no-op batch succeeds without touching the database.
        if (wanted.Count == 0) return Result.Success();

        var productIds = wanted.Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);

        var familyIds = wanted.Where(l => l.VariantId.HasValue).Select(l => l.ProductId).Distinct().ToList();
        var variants = familyIds.Count == 0
            ? new Dictionary<Guid, ProductVariant>()
            : await db.ProductVariants.Where(v => familyIds.Contains(v.ProductId)).ToDictionaryAsync(v => v.Id, ct);

        // Whether the vended unit is a pack (secondary present AND its factor > 1). A secondary
        // with a factor of 1 is not a pack, so a secondary price on a non-pack is dropped.
        bool IsPack(Product p) => p.SecondaryUnitId is not null && p.SecondaryUnitFactor > 1m;

        // The last positive value this batch gives a product's lead card, or null when it gives none.
        decimal? CardAfterBatch(Guid productId, Func<Line, decimal?> value) =>
            wanted.Where(l => l.ProductId == productId && l.VariantId is null).Select(value).LastOrDefault(x => x is > 0m);

        // Pack prices only land on the item's own non-base ProductUnit rows, so a price for any
        // other unit is ignored. Loaded only when a lead-card line carries packs.
        var packIds = wanted.Where(l => l.VariantId is null && l.Packs is { Count: > 0 })
            .Select(l => l.ProductId).Distinct().ToList();
        var vendedUnits = packIds.Count == 0
            ? new List<ProductUnit>()
            : await db.ProductUnits.Where(u => packIds.Contains(u.ProductId) && !u.IsBaseUnit).ToListAsync(ct);

        // Lines are applied in order, so when two lines target the same card or variant the later
        // value wins; validation is not done up front, so lines before a failing one are already
        // applied in memory.
        foreach (var (productId, variantId, sale, mrp, wholesale, secondary, packs) in wanted)
        {
            if (!products.TryGetValue(productId, out var product))
                return Result.Failure(Error.Validation("One or more products not found."));
            bool pack = IsPack(product);
            if (variantId is not null)
            {
                // Variants are loaded by family, so an id that exists under a different product is
                // found but still rejected by the ProductId check.
                if (!variants.TryGetValue(variantId.Value, out var v) || v.ProductId != productId)
                    return Result.Failure(Error.Validation("One or more variants not found."));
                if (sale is > 0m) v.PriceOverride = sale;
                // A value differing from the lead card's MRP after this batch binds an override, an
                // equal value binds none.
                if (mrp is > 0m) v.MrpOverride = mrp == (CardAfterBatch(productId, l => l.Mrp) ?? product.MrpPrice) ? null : mrp;
                // Wholesale follows the card the same way: a differing value binds an override,
                // a lead-card value binds none.
                if (wholesale is > 0m) v.WholesalePriceOverride = wholesale == (CardAfterBatch(productId, l => l.Wholesale) ?? product.WholesalePrice) ? null : wholesale;
                // Secondary is written only on a pack (secondary + factor > 1) with a positive value;
                // a value equal to the lead card's secondary price binds no override.
                if (secondary is > 0m && pack) v.SecondaryPriceOverride = secondary == (CardAfterBatch(productId, l => l.Secondary) ?? product.SecondarySalePrice) ? null : secondary;
            }
            else
            {
                if (sale is > 0m) product.SalePrice = sale.Value;
                if (mrp is > 0m) product.MrpPrice = mrp.Value;
                if (wholesale is > 0m) product.WholesalePrice = wholesale.Value;
                // On a non-pack product the secondary price is dropped silently rather than
                // failing the line.
                if (secondary is > 0m && pack) product.SecondarySalePrice = secondary.Value;

                // Pack prices land on the product's non-base ProductUnit rows loaded above.
                // A pack whose unit is not among them is a no-op, never a row.
                foreach (var pk in packs ?? Array.Empty<PackPriceInput>())
                {
                    // A zero or negative pack price is skipped, matching the rule that a
                    // non-positive value changes nothing.
                    if (pk.Price <= 0m) continue;
                    // Matches on both product and unit, since one unit id can appear on several
                    // products' rows.
                    var unit = vendedUnits.FirstOrDefault(u => u.ProductId == productId && u.UnitId == pk.UnitId);
                    if (unit is not null) unit.SalePrice = pk.Price;
                }
            }
        }
        // Every product whose variant sale price changed is checked against the combo price
        // gate; a refusal fails the whole batch.
        foreach (var pid in wanted.Where(l => l.VariantId.HasValue && l.Sale is > 0m).Select(l => l.ProductId).Distinct())
        {
            // Safe without a check: a line whose product is missing has already returned a failure
            // in the loop above.
            var product = products[pid];
            // Checks the prices active variants will sell at after this batch, falling back to the
            // lead card's sale price when a variant has no override; inactive variants are left
            // out.
            var refusal = await ComboParts.OnePriceRefusalAsync(db, pid, product.Name,
                variants.Values.Where(v => v.ProductId == pid && v.IsActive)
                    .Select(v => v.PriceOverride ?? product.SalePrice), ct);
            // Returning here leaves the earlier in-memory changes on tracked entities, so the
            // caller must not save after a failure.
            if (refusal is { } err) return Result.Failure(err);
        }

        return Result.Success();
    }

    /// <summary>
    /// One product pricing line: where to write, plus the optional pack prices.
    /// VariantId null writes the lead card, otherwise that variant; a null or zero price changes
    /// nothing. A secondary price is written only when the product's vended unit is a pack. When
    /// every price is null and Packs is empty the line is a no-op.
    /// </summary>
    public readonly record struct Line(
        Guid ProductId, Guid? VariantId, decimal? Sale, decimal? Mrp,
        decimal? Wholesale = null, decimal? Secondary = null,
        IReadOnlyList<PackPriceInput>? Packs = null)
    {
        /// <summary>
        /// A pack list counts only when some entry has a positive price, so a list of zero prices
        /// is a no-op line.
        /// </summary>
        public bool HasAny =>
            (Sale is > 0m) || (Mrp is > 0m) || (Wholesale is > 0m) ||
            (Secondary is > 0m) || (Packs is { Count: > 0 } ps && ps.Any(p => p.Price > 0m));
    }
}
