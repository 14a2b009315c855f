/*
 * Manages combo products, which are products of kind Combo whose recipe is stored as
 * ComboComponent rows naming a component product, an optional variant and a quantity. ListAsync
 * and GetAsync load combos and their components, then call LoadStockAsync to build a PartStock of
 * unexpired on-hand quantity and average cost for each part. From that they compute recipe cost
 * and how many whole combos the stock can make, with PartStock.CanMake as the one counting rule.
 * CreateAsync and UpdateAsync run the entitlement gate, then ValidateAsync, then settle the SKU
 * and category, save, and re-read through GetAsync so the reply carries the computed figures.
 * DeleteAsync removes the recipe rows and the product.
 */
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Catalog Manager <c>combo</c> (kit/bundle) operations. A combo is a <see cref="Product"/> of <c>Kind = ProductKind.Combo</c>;
/// its recipe lives in <c>combo_components</c>.
/// </summary>
public sealed class ComboService(AppDbContext db, ICurrentUser currentUser, IEntitlementService entitlements) : IComboService
{
    /// <summary>The fixed category every combo is filed under. Automatic, so callers never need to know it.</summary>
    private const string ComboCategoryName = "COMBO";

    // Composition is a Pro-plan feature, gated when a combo is created or updated. Reading and removing
    // still work on lower plans.
    private async Task<Result> EnsureComboFeatureAsync(CancellationToken ct)
    {
        // The feature key "combo" is checked for the current user. The result is turned into a
        // Result, so callers can return its Error directly.
        var allowed = await entitlements.HasFeatureAsync(currentUser.UserId, "combo", ct);
        return allowed ? Result.Success()
            : Result.Failure(Error.Forbidden("Combos are a Pro-plan feature. Upgrade your plan to create combos."));
    }

    /// <summary>
    /// A combo no longer asks for a category, so the one it's filed under is chosen here — reusing
    /// "COMBO" if it already exists, creating it if not. Reusing the same row is deliberate: names
    /// aren't unique, so creating a second "COMBO" would just fork the taxonomy.
    /// </summary>
    private async Task<Guid> ResolveCategoryAsync(Guid categoryId, CancellationToken ct)
    {
        // A non-empty id is passed through unchanged; ValidateAsync has already confirmed it
        // exists. Guid.Empty is the signal that no category was chosen.
        if (categoryId != Guid.Empty) return categoryId;

        // Matching on the upper-cased name reuses a row stored as "Combo" or "combo" too. If
        // several rows match, the first one the query returns is used.
        var existing = await db.Categories
            .Where(c => c.Name.ToUpper() == ComboCategoryName)
            .Select(c => (Guid?)c.Id)
            .FirstOrDefaultAsync(ct);
        if (existing is not null) return existing.Value;

        var category = new Category { Name = ComboCategoryName, IsActive = true };
        db.Categories.Add(category);
        // This save commits the new category on its own, before the caller's save. Any other
        // pending changes the context is tracking are committed along with it.
        await db.SaveChangesAsync(ct);
        return category.Id;
    }

    /// <summary>
    /// Combos, their components, stock, product names and variant names are each fetched in one
    /// batched query for all combos. Everything is then joined in memory, so the query count does
    /// not grow with the number of combos.
    /// </summary>
    public async Task<IReadOnlyList<ComboListItem>> ListAsync(CancellationToken ct)
    {
        var combos = await db.Products.AsNoTracking()
            .Where(p => p.Kind == ProductKind.Combo)
            .OrderBy(p => p.Name)
            .Select(p => new
            {
                p.Id,
                p.Name,
                p.Sku,
                p.SalePrice,
                p.IsActive,
                p.ImageUrl,
                p.CategoryId,
                p.BaseUnitId,
                p.WholesalePrice,
                p.MinWholesaleQty
            })
            .ToListAsync(ct);

        // Returning early skips the component, stock and name queries when no combo exists.
        if (combos.Count == 0) return [];

        var comboIds = combos.Select(c => c.Id).ToList();
        var components = await db.ComboComponents.AsNoTracking()
            .Where(c => comboIds.Contains(c.ComboProductId))
            .Select(c => new { c.ComboProductId, c.ComponentProductId, c.ComponentVariantId, c.Qty })
            .ToListAsync(ct);

        // "Any variant" parts whose product comes in variants — their stock is counted per variant.
        var variantProducts = await ComboParts.VariantProductsAsync(db,
            components.Where(c => c.ComponentVariantId is null).Select(c => c.ComponentProductId), ct);

        // Key tuples keep VariantId null for "any variant" parts. LoadStockAsync fills exactly
        // those keys with the pooled total of the product's variants.
        var stock = await LoadStockAsync(components.Select(c => (c.ComponentProductId, c.ComponentVariantId)), variantProducts, ct);

        var productIds = components.Select(c => c.ComponentProductId).Distinct().ToList();
        var partNames = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        var variantIds = components.Where(c => c.ComponentVariantId.HasValue)
            .Select(c => c.ComponentVariantId!.Value).Distinct().ToList();
        // The variant-name query is skipped when no part names a specific variant, and an empty
        // map is used instead.
        var partVariantNames = variantIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.ProductVariants.AsNoTracking()
                .Where(v => variantIds.Contains(v.Id))
                .ToDictionaryAsync(v => v.Id, v => v.VariantName, ct);

        return combos.Select(c =>
        {
            var parts = components.Where(x => x.ComboProductId == c.Id).ToList();
            // For example, part A needs 2 with 7 on hand, and part B needs 1 with 5 on hand. A
            // gives floor(7/2) = 3 and B gives 5, so availability is 3. Cost is each part's
            // average cost times its quantity, summed.
            var (cost, availability) = CostAndAvailability(parts.Select(x => (x.ComponentProductId, x.ComponentVariantId, x.Qty)), stock);

            // The products of the "any variant" parts that come in variants.
            var anyVariantIds = parts.Where(x => x.ComponentVariantId is null && variantProducts.Contains(x.ComponentProductId))
                .Select(x => x.ComponentProductId).Distinct().ToList();

            var dtos = parts.Select(x =>
            {
                // A part with no unexpired balance gets the default (0, 0). It adds nothing to
                // cost and reports zero stock.
                var (partStock, partCost) = stock.ByKey.GetValueOrDefault((x.ComponentProductId, x.ComponentVariantId));
                return new ComboComponentDto(
                    x.ComponentProductId,
                    x.ComponentVariantId,
                    partNames.GetValueOrDefault(x.ComponentProductId, ""),
                    x.ComponentVariantId.HasValue ? partVariantNames.GetValueOrDefault(x.ComponentVariantId.Value) : null,
                    x.Qty,
                    partCost,
                    partStock,
                    x.ComponentVariantId is null && variantProducts.Contains(x.ComponentProductId));
            }).ToList();

            // The list of "any variant" product ids is sent as null rather than an empty list when
            // the combo has none.
            return new ComboListItem(c.Id, c.Name, c.Sku, c.SalePrice, cost, availability, c.IsActive, c.ImageUrl, parts.Count,
                anyVariantIds.Count == 0 ? null : anyVariantIds,
                c.CategoryId, c.BaseUnitId, c.WholesalePrice, c.MinWholesaleQty, dtos);
        }).ToList();
    }

    public async Task<Result<ComboDto>> GetAsync(Guid id, CancellationToken ct)
    {
        // The Kind filter makes an ordinary product id come back as NotFound, the same as an
        // unknown id.
        var c = await db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id && p.Kind == ProductKind.Combo, ct);
        if (c is null) return Error.NotFound("Combo not found.");

        var comps = await db.ComboComponents.AsNoTracking().Where(x => x.ComboProductId == id)
            .Select(x => new { x.ComponentProductId, x.ComponentVariantId, x.Qty })
            .ToListAsync(ct);
        var pids = comps.Select(x => x.ComponentProductId).Distinct().ToList();
        var partNames = await db.Products.AsNoTracking().Where(p => pids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        // Here every component product is checked for variants, not only the "any variant" ones.
        // CanMake still uses the per-variant counts only for parts whose VariantId is null.
        var variantProducts = await ComboParts.VariantProductsAsync(db, pids, ct);
        var vids = comps.Where(x => x.ComponentVariantId.HasValue).Select(x => x.ComponentVariantId!.Value).Distinct().ToList();
        var partVariantNames = vids.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.ProductVariants.AsNoTracking().Where(v => vids.Contains(v.Id)).ToDictionaryAsync(v => v.Id, v => v.VariantName, ct);

        var stock = await LoadStockAsync(comps.Select(x => (x.ComponentProductId, (Guid?)x.ComponentVariantId)), variantProducts, ct);
        var cost = 0m;
        // Starting at decimal.MaxValue lets the first part's count win the first Math.Min. An
        // empty recipe starts at 0 instead.
        var availability = comps.Count == 0 ? 0m : decimal.MaxValue;
        var dtos = new List<ComboComponentDto>(comps.Count);
        foreach (var x in comps)
        {
            var (partStock, partCost) = stock.ByKey.GetValueOrDefault((x.ComponentProductId, x.ComponentVariantId));
            cost += partCost * x.Qty;
            // Parts with zero or negative quantity are left out of availability, which also keeps
            // CanMake from dividing by zero.
            if (x.Qty > 0) availability = Math.Min(availability, stock.CanMake(x.ComponentProductId, x.ComponentVariantId, x.Qty));
            dtos.Add(new ComboComponentDto(
                x.ComponentProductId,
                x.ComponentVariantId,
                partNames.GetValueOrDefault(x.ComponentProductId, ""),
                x.ComponentVariantId.HasValue ? partVariantNames.GetValueOrDefault(x.ComponentVariantId.Value) : null,
                x.Qty,
                partCost,
                partStock,
                x.ComponentVariantId is null && variantProducts.Contains(x.ComponentProductId)));
        }
        // If no part lowered availability from decimal.MaxValue, the combo is reported as making
        // 0.
        return Result.Success(new ComboDto(c.Id, c.Name, c.Sku, c.Description, c.CategoryId, c.BaseUnitId, c.TaxCodeId,
            c.SalePrice, c.MrpPrice, c.IsActive, c.ImageUrl, cost, availability == decimal.MaxValue ? 0 : availability, dtos,
            c.WholesalePrice, c.MinWholesaleQty));
    }

    /// <summary>
    /// Steps run in order: plan gate, validation, SKU, build, save, re-read. A failure at any step
    /// returns before anything is written.
    /// </summary>
    public async Task<Result<ComboDto>> CreateAsync(SaveCombo input, CancellationToken ct)
    {
        // Refused without the Combos feature.
        var featureGate = await EnsureComboFeatureAsync(ct);
        if (featureGate.IsFailure) return featureGate.Error;

        var validation = await ValidateAsync(input, ct);
        if (validation.IsFailure) return validation.Error;

        string sku;
        if (string.IsNullOrWhiteSpace(input.Sku))
        {
            // The generated SKU is a UTC timestamp to the second. If that is taken, "-2", "-3" and
            // so on are appended until an unused SKU is found.
            var stem = $"CMB-{DateTime.UtcNow:yyMMddHHmmss}";
            sku = stem;
            var n = 2;
            while (await db.Products.AnyAsync(p => p.Sku == sku, ct)) sku = $"{stem}-{n++}";
        }
        else
        {
            sku = input.Sku.Trim();
            // A caller-supplied SKU is trimmed and must not match any existing product. There is
            // no suffixing, unlike the generated case.
            if (await db.Products.AnyAsync(p => p.Sku == sku, ct))
                return Error.Conflict($"A product with SKU '{sku}' already exists.");
        }

        var combo = new Product
        {
            Kind = ProductKind.Combo,
            Name = input.Name.Trim(),
            Sku = sku,
            Description = input.Description,
            CategoryId = await ResolveCategoryAsync(input.CategoryId, ct),
            BaseUnitId = input.BaseUnitId,
            TaxCodeId = input.TaxCodeId,
            SalePrice = input.SalePrice,
            MrpPrice = input.MrpPrice,
            WholesalePrice = input.WholesalePrice ?? 0,
            MinWholesaleQty = input.MinWholesaleQty ?? 0,
            IsActive = input.IsActive,
            ImageUrl = input.ImageUrl,
            IsService = false
        };
        // Components are attached through the navigation collection, so they are inserted by the
        // same SaveChangesAsync as the product.
        foreach (var c in input.Components)
            combo.ComboComponents.Add(new ComboComponent { ComponentProductId = c.ProductId, ComponentVariantId = c.VariantId, Qty = c.Qty });
        db.Products.Add(combo);
        await db.SaveChangesAsync(ct);
        // Re-reading returns cost, availability and part names computed the same way as a normal
        // read.
        return await GetAsync(combo.Id, ct);
    }

    public async Task<Result<ComboDto>> UpdateAsync(Guid id, SaveCombo input, CancellationToken ct)
    {
        var featureGate = await EnsureComboFeatureAsync(ct);
        if (featureGate.IsFailure) return featureGate.Error;

        // Components are loaded with the combo so the old recipe rows can be removed further down.
        var combo = await db.Products.Include(p => p.ComboComponents)
            .FirstOrDefaultAsync(p => p.Id == id && p.Kind == ProductKind.Combo, ct);
        if (combo is null) return Error.NotFound("Combo not found.");

        // The existence check runs before validation, so a wrong id yields NotFound even when the
        // input is also invalid.
        var validation = await ValidateAsync(input, ct);
        if (validation.IsFailure) return validation.Error;

        // A blank SKU keeps the current one. The p.Id != id term stops the combo from clashing
        // with its own SKU.
        if (!string.IsNullOrWhiteSpace(input.Sku))
        {
            var sku = input.Sku.Trim();
            if (await db.Products.AnyAsync(p => p.Sku == sku && p.Id != id, ct))
                return Error.Conflict($"A product with SKU '{sku}' already exists.");
            combo.Sku = sku;
        }
        combo.Name = input.Name.Trim();
        combo.Description = input.Description;
        // Combo fields were already changed above, so if this creates the COMBO category, its save
        // commits those field changes as well.
        combo.CategoryId = await ResolveCategoryAsync(input.CategoryId, ct);
        combo.BaseUnitId = input.BaseUnitId;
        combo.TaxCodeId = input.TaxCodeId;
        combo.SalePrice = input.SalePrice;
        combo.MrpPrice = input.MrpPrice;
        if (input.WholesalePrice is { } ws) combo.WholesalePrice = ws;
        if (input.MinWholesaleQty is { } mq) combo.MinWholesaleQty = mq;
        combo.IsActive = input.IsActive;
        // A null image keeps the existing one. Description and TaxCodeId, by contrast, are
        // overwritten even with null.
        if (input.ImageUrl is not null) combo.ImageUrl = input.ImageUrl;

        // The recipe is replaced wholesale: old rows are deleted, the collection is emptied, and
        // the new rows are added. All of it commits in the single save below.
        db.ComboComponents.RemoveRange(combo.ComboComponents);
        combo.ComboComponents.Clear();
        foreach (var c in input.Components)
            combo.ComboComponents.Add(new ComboComponent { ComponentProductId = c.ProductId, ComponentVariantId = c.VariantId, Qty = c.Qty });

        await db.SaveChangesAsync(ct);
        return await GetAsync(combo.Id, ct);
    }

    /// <summary>
    /// Unlike create and update, delete has no plan gate. Recipe rows are removed explicitly
    /// together with the product.
    /// </summary>
    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        var combo = await db.Products.Include(p => p.ComboComponents)
            .FirstOrDefaultAsync(p => p.Id == id && p.Kind == ProductKind.Combo, ct);
        if (combo is null) return Result.Failure(Error.NotFound("Combo not found."));
        db.ComboComponents.RemoveRange(combo.ComboComponents);
        db.Products.Remove(combo);
        await db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>Validates a combo save up front — details, references, and each component of the recipe.</summary>
    private async Task<Result> ValidateAsync(SaveCombo input, CancellationToken ct)
    {
        // Checks run in order and the first failure is returned, so the caller sees one error at a
        // time.
        if (string.IsNullOrWhiteSpace(input.Name)) return Result.Failure(Error.Validation("Combo name is required."));
        if ((input.WholesalePrice is { } ws && ws < 0) || (input.MinWholesaleQty is { } mq && mq < 0))
            return Result.Failure(Error.Validation("The wholesale price and its minimum quantity cannot be negative."));
        if (input.Components is null || input.Components.Count == 0)
            return Result.Failure(Error.Validation("A combo needs at least one component."));
        // Guid.Empty skips this check; ResolveCategoryAsync later picks the COMBO category.
        if (input.CategoryId != Guid.Empty && !await db.Categories.AnyAsync(c => c.Id == input.CategoryId, ct))
            return Result.Failure(Error.Validation("Category not found."));
        if (!await db.Units.AnyAsync(u => u.Id == input.BaseUnitId, ct)) return Result.Failure(Error.Validation("Base unit not found."));
        if (input.TaxCodeId.HasValue && !await db.TaxCodes.AnyAsync(x => x.Id == input.TaxCodeId!.Value, ct))
            return Result.Failure(Error.Validation("Tax code not found."));

        // All component products are loaded in one query and then looked up per component in
        // memory.
        var compProductIds = input.Components.Select(c => c.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking().Where(p => compProductIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.Kind, p.IsService, p.ContainerProductId, p.HasVariants, p.SalePrice }).ToListAsync(ct);
        foreach (var c in input.Components)
        {
            // Every quantity must be positive. This is also what keeps CanMake's division safe for
            // saved recipes.
            if (c.Qty <= 0) return Result.Failure(Error.Validation("Component quantity must be greater than zero."));
            var p = products.FirstOrDefault(x => x.Id == c.ProductId);
            if (p is null) return Result.Failure(Error.Validation("A component product was not found."));
            // Refusing combos as parts keeps every recipe one level deep, made only of stock
            // products.
            if (p.Kind == ProductKind.Combo) return Result.Failure(Error.Validation("A combo cannot contain another combo."));
            if (p.IsService) return Result.Failure(Error.Validation("A combo component must be a stock product, not a service."));
            if (p.ContainerProductId.HasValue)
                return Result.Failure(Error.Validation($"'{p.Name}' is sold in a returnable container and cannot be a combo component. Sell it separately so the empties can be tracked."));
            if (c.VariantId.HasValue)
            {
                // The variant must belong to the component's own product, not merely exist.
                if (!await db.ProductVariants.AnyAsync(v => v.Id == c.VariantId!.Value && v.ProductId == c.ProductId, ct))
                    return Result.Failure(Error.Validation("A component variant was not found."));
            }
            else if (p.HasVariants)
            {
                // An "any variant" part of a product that comes in variants may be refused outright, and
                // may be listed only once.
                var refusal = await ComboParts.AnyVariantRefusalAsync(db, p.Id, p.Name, p.SalePrice, ct);
                // AnyVariantRefusalAsync returns a nullable Error, and a non-null value is
                // returned as the failure.
                if (refusal is { } err) return Result.Failure(err);
                // The count matches on ProductId alone. So an "any variant" part also blocks
                // entries of the same product pinned to specific variants, not just repeated "any
                // variant" entries.
                if (input.Components.Count(x => x.ProductId == p.Id) > 1)
                    return Result.Failure(Error.Validation($"'{p.Name}' is in this combo as \"any variant\", so it can't be listed again. Raise its quantity instead."));
            }
        }
        return Result.Success();
    }

    /// <summary>
    /// Total cost of a recipe and the whole number of combos the on-hand stock can put together.
    /// An empty recipe can make none.
    /// </summary>
    private static (decimal Cost, decimal Availability) CostAndAvailability(
        IEnumerable<(Guid ProductId, Guid? VariantId, decimal Qty)> components, PartStock stock)
    {
        var cost = 0m;
        var availability = decimal.MaxValue;
        // The flag tells an empty recipe apart from one where no part had a positive quantity;
        // both end as 0.
        var any = false;
        foreach (var (productId, variantId, qty) in components)
        {
            any = true;
            // A missing stock entry defaults to cost 0, so that part adds nothing to the total.
            cost += stock.ByKey.GetValueOrDefault((productId, variantId)).Cost * qty;
            if (qty > 0) availability = Math.Min(availability, stock.CanMake(productId, variantId, qty));
        }
        return (cost, any && availability != decimal.MaxValue ? availability : 0);
    }

    /// <summary>
    /// Effective stock per component part from unexpired balances: on-hand quantity and average cost.
    /// For an "any variant" part of a product that comes in variants, the quantities of its active
    /// variants with stock are kept one by one and pooled into the part's own entry.
    /// </summary>
    private async Task<PartStock> LoadStockAsync(IEnumerable<(Guid productId, Guid? variantId)> keys,
        IReadOnlySet<Guid> openProducts, CancellationToken ct)
    {
        var pids = keys.Select(k => k.productId).Distinct().ToList();
        if (pids.Count == 0) return new PartStock(new(), new());
        // Balances whose expiry date equals today still count. Rows with no expiry date always
        // count.
        var (today, _) = await BusinessClock.TodayAsync(db, ct);
        var balances = await db.StockBalances.AsNoTracking()
            .Where(s => pids.Contains(s.ProductId) && (s.ExpiryDate == null || s.ExpiryDate >= today))
            .Select(s => new { s.ProductId, s.VariantId, s.BatchNo, s.QtyBase, s.MovingAvgCost })
            .ToListAsync(ct);

        // Quantity is summed and cost is weighted by quantity. For example, 4 units at 10 and 6
        // units at 15 give (40 + 90) / 10 = 13.
        var byKey = balances.GroupBy(b => (b.ProductId, b.VariantId))
            .ToDictionary(g => g.Key,
                g =>
                {
                    var qty = g.Sum(x => x.QtyBase);
                    var cost = qty > 0
                        ? g.Sum(x => x.QtyBase * x.MovingAvgCost) / qty
                        : g.Max(x => x.MovingAvgCost); // no stock left — keep the last cost for display
                    return (Qty: qty, Cost: cost);
                });

        var openVariants = new Dictionary<Guid, List<decimal>>();
        // Only requested products that appear in the "comes in variants" set get per-variant
        // pooling.
        var openIds = pids.Where(openProducts.Contains).ToList();
        if (openIds.Count == 0) return new PartStock(byKey, openVariants);

        var active = (await db.ProductVariants.AsNoTracking()
            .Where(v => openIds.Contains(v.ProductId) && v.IsActive)
            .Select(v => v.Id)
            .ToListAsync(ct)).ToHashSet();

        foreach (var pid in openIds)
        {
            // Only rows tied to an active variant are pooled. Rows with no variant, or with an
            // inactive variant, are left out.
            var rows = balances.Where(b => b.ProductId == pid && b.VariantId is { } vid && active.Contains(vid)).ToList();
            // Variants whose summed quantity is zero or less are dropped, so negative stock in one
            // variant cannot cancel another's.
            var groups = rows.GroupBy(b => b.VariantId).Where(g => g.Sum(x => x.QtyBase) > 0).ToList();
            var quantities = groups.Select(g => g.Sum(x => x.QtyBase)).ToList();
            var total = quantities.Sum();
            var value = groups.Sum(g => g.Sum(x => x.QtyBase * x.MovingAvgCost));
            // This overwrites any plain (product, null) entry with the pooled total and its
            // weighted cost. With nothing pooled, it falls back to the highest cost among the
            // rows, or 0 if there are none.
            byKey[(pid, null)] = (total, total > 0 ? value / total : rows.Count > 0 ? rows.Max(x => x.MovingAvgCost) : 0m);
            // The per-variant quantities are kept separately because CanMake counts each variant
            // on its own.
            openVariants[pid] = quantities;
        }

        return new PartStock(byKey, openVariants);
    }

    /// <summary>
    /// What <see cref="LoadStockAsync"/> tells every calculation in this service: each component's
    /// on-hand quantity and cost, plus — for an "any variant" part — the quantity on hand of each
    /// variant. A kit is made of whole variants; <see cref="CanMake"/> holds the rule for every caller.
    /// </summary>
    private sealed record PartStock(
        Dictionary<(Guid ProductId, Guid? VariantId), (decimal Qty, decimal Cost)> ByKey,
        Dictionary<Guid, List<decimal>> OpenVariants)
    {
        /// <summary>
        /// perCombo must be positive; the callers in this service only call it when the quantity is
        /// above zero.
        /// </summary>
        public decimal CanMake(Guid productId, Guid? variantId, decimal perCombo)
        {
            // A pinned variant or a product without variant pooling uses its single quantity.
            // Flooring turns it into whole combos, and Math.Max clamps negative stock to 0.
            if (variantId is not null || !OpenVariants.TryGetValue(productId, out var variants))
                return Math.Max(0, Math.Floor(ByKey.GetValueOrDefault((productId, variantId)).Qty / perCombo));

            // Draws a whole variant at a time, so each contributes its own whole count.
            return variants.Sum(q => Math.Floor(q / perCombo));
        }
    }
}
