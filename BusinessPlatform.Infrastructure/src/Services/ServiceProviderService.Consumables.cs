/*
 * Reads and replaces the consumable recipe of a service product: the stock products, optional
 * variants and quantities attached to it. SetConsumablesAsync checks the entitlement, validates
 * the list with ValidateConsumablesAsync, swaps the stored rows in one save, and then returns the
 * fresh view from GetConsumablesAsync. That view prices each row from LoadStockAsync, which pools
 * stock balances into a quantity and a weighted average cost per product and variant.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Services;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Services;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ServiceProviderService
{
    // ---- Consumables ---------------------------------------------------------

    public async Task<Result<ServiceConsumablesDto>> GetConsumablesAsync(Guid serviceProductId, CancellationToken ct)
    {
        var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == serviceProductId, ct);
        if (product is null) return Error.NotFound("Service item not found.");
        // Only service products carry a recipe. A stock product is refused even when it has no
        // rows.
        if (!product.IsService) return Error.Validation("Consumables can only be set on a service item.");

        var rules = await _db.ServiceConsumables.AsNoTracking()
            .Where(c => c.ServiceProductId == serviceProductId)
            .Select(c => new { c.ComponentProductId, c.ComponentVariantId, c.Qty })
            .ToListAsync(ct);

        // Name lookups are skipped when there are no ids, so an empty recipe issues no product or
        // variant queries.
        var pids = rules.Select(r => r.ComponentProductId).Distinct().ToList();
        var names = pids.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.Products.AsNoTracking().Where(p => pids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var vids = rules.Where(r => r.ComponentVariantId is not null).Select(r => r.ComponentVariantId!.Value).Distinct().ToList();
        var variants = vids.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.ProductVariants.AsNoTracking().Where(v => vids.Contains(v.Id)).ToDictionaryAsync(v => v.Id, v => v.VariantName, ct);

        // Stock is loaded per product, and rows are then matched on the product and variant pair.
        // A rule with no variant only matches balances whose variant is also null.
        var cost = await LoadStockAsync(pids, ct);
        decimal total = 0m;
        var rows = new List<ServiceConsumableDto>(rules.Count);
        foreach (var r in rules)
        {
            // The tuple is deconstructed by position: avg receives the on-hand quantity and base_
            // the average cost. A pair with no balance yields zeros.
            var (avg, base_) = cost.GetValueOrDefault((r.ComponentProductId, r.ComponentVariantId));
            // Example: 2 units of a component at an average cost of 15 adds 30 to the recipe's
            // total cost.
            total += base_ * r.Qty;
            rows.Add(new ServiceConsumableDto(r.ComponentProductId, r.ComponentVariantId,
                names.GetValueOrDefault(r.ComponentProductId, ""),
                r.ComponentVariantId is { } v ? variants.GetValueOrDefault(v) : null,
                r.Qty, base_, avg));
        }

        return Result.Success(new ServiceConsumablesDto(product.Id, product.Name, total, rows));
    }

    /// <summary>
    /// Replaces a service item's whole consumable recipe.
    /// </summary>
    public async Task<Result<ServiceConsumablesDto>> SetConsumablesAsync(Guid serviceProductId,
        IReadOnlyList<ServiceConsumableInput> consumables, CancellationToken ct)
    {
        if (await EnsureFeatureAsync(ct) is { IsFailure: true } g) return g.Error;

        var product = await _db.Products.FirstOrDefaultAsync(p => p.Id == serviceProductId, ct);
        if (product is null) return Error.NotFound("Service item not found.");
        if (!product.IsService) return Error.Validation("Consumables can only be set on a service item.");

        // A null list is treated as empty, which clears the recipe.
        consumables ??= Array.Empty<ServiceConsumableInput>();
        if (await ValidateConsumablesAsync(consumables, ct) is { IsFailure: true } v) return v.Error;

        // Old rows are removed and new ones added before a single SaveChangesAsync, so both
        // changes reach the database in one save.
        var existing = await _db.ServiceConsumables
            .Where(c => c.ServiceProductId == serviceProductId).ToListAsync(ct);
        _db.ServiceConsumables.RemoveRange(existing);
        foreach (var c in consumables)
            _db.ServiceConsumables.Add(new ServiceConsumable
            {
                ServiceProductId = serviceProductId,
                ComponentProductId = c.ProductId,
                ComponentVariantId = c.VariantId,
                Qty = c.Qty,
            });
        await _db.SaveChangesAsync(ct);

        // The result is re-read through GetConsumablesAsync, so names and costs reflect stored
        // data rather than the input.
        return await GetConsumablesAsync(serviceProductId, ct);
    }

    /// <summary>
    /// A consumable must be a plain stock product with a positive quantity, and
    /// any variant given must belong to that product.
    /// </summary>
    private async Task<Result> ValidateConsumablesAsync(IReadOnlyList<ServiceConsumableInput> consumables, CancellationToken ct)
    {
        // An empty list is valid and needs no database query.
        if (consumables.Count == 0) return Result.Success();

        var bids = consumables.Select(c => c.ProductId).Distinct().ToList();
        var kinds = await _db.Products.AsNoTracking()
            .Where(p => bids.Contains(p.Id)).Select(p => new { p.Id, p.Kind, p.IsService }).ToListAsync(ct);
        foreach (var c in consumables)
        {
            // Checks run per item in input order, and the first failure is returned. Duplicate
            // product and variant entries are not rejected here.
            if (c.Qty <= 0) return Result.Failure(Error.Validation("Consumable quantity must be greater than zero."));

            var k = kinds.FirstOrDefault(x => x.Id == c.ProductId);
            if (k is null) return Result.Failure(Error.Validation("A consumable product was not found."));
            if (k.IsService) return Result.Failure(Error.Validation("A consumable must be a stock product, not a service."));
            if (k.Kind == ProductKind.Combo) return Result.Failure(Error.Validation("A consumable cannot be a combo."));
            // Each given variant costs one query, and it must belong to the item's own product.
            if (c.VariantId is { } vid && !await _db.ProductVariants
                .AnyAsync(v => v.Id == vid && v.ProductId == c.ProductId, ct))
                return Result.Failure(Error.Validation("A consumable variant was not found."));
        }

        return Result.Success();
    }

    /// <summary>
    /// Stock on hand and its weighted moving-average cost per product and variant.
    /// </summary>
    private async Task<Dictionary<(Guid ProductId, Guid? VariantId), (decimal Qty, decimal AvgCost)>> LoadStockAsync(
        IReadOnlyList<Guid> productIds, CancellationToken ct)
    {
        // An empty dictionary is returned when there are no product ids, so no query is sent.
        if (productIds.Count == 0) return new Dictionary<(Guid ProductId, Guid? VariantId), (decimal Qty, decimal AvgCost)>();

        var balances = await _db.StockBalances.AsNoTracking()
            .Where(s => productIds.Contains(s.ProductId))
            .Select(s => new { s.ProductId, s.VariantId, s.QtyBase, s.MovingAvgCost })
            .ToListAsync(ct);

        return balances
            .GroupBy(b => (b.ProductId, b.VariantId))
            .ToDictionary(g => g.Key, g =>
            {
                // Balances for the same product and variant are pooled. Example: 10 at 5 and 30 at
                // 7 give qty 40, value 260 and average cost 6.5.
                var qty = g.Sum(x => x.QtyBase);
                var value = g.Sum(x => x.QtyBase * x.MovingAvgCost);
                // With zero or negative pooled quantity, the highest average cost among the
                // balances is used instead of dividing.
                return (qty, qty > 0 ? value / qty : g.Max(x => x.MovingAvgCost));
            });
    }
}
