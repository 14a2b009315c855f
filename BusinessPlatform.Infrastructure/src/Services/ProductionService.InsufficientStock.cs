/*
 * Builds two steps of production posting: a clearer message when stock runs short, and a split of
 * a batch's cost between the main output and its by-products. The stock message sums the
 * warehouse's balances for the product and variant and reports on-hand, needed and short figures.
 * The cost split reads variant override prices from the database, uses the passed product
 * catalogue for names and sale prices, and returns the main output's cost with one cost line per
 * by-product.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ProductionService : IProductionService
{
    // "Insufficient stock for 'X': on hand a, needed b, short s." — any other
    // cause is handed back verbatim.
    private async Task<Error> InsufficientStockErrorAsync(Guid productId, Guid? variantId, Guid warehouseId, decimal needed, string name, Error cause, CancellationToken ct)
    {
        // The match is on the message prefix and is case-sensitive.
        if (!cause.Message.StartsWith("Insufficient stock", StringComparison.Ordinal)) return cause;
        // Only positive balances are summed, so a negative balance row does not lower the reported
        // on-hand; the nullable sum turns "no rows" into 0.
        var onHand = await _db.StockBalances.AsNoTracking()
            .Where(s => s.ProductId == productId && s.VariantId == variantId && s.WarehouseId == warehouseId && s.QtyBase > 0)
            .SumAsync(s => (decimal?)s.QtyBase, ct) ?? 0m;
        // For example, on hand 3 and needed 5 gives short 2; when on hand exceeds needed, short is
        // clamped to 0.
        return Error.Conflict($"Insufficient stock for '{name}': on hand {onHand:0.####}, needed {needed:0.####}, short {Math.Max(0m, needed - onHand):0.####}.");
    }

    // The main output keeps what is left of the batch cost after each by-product
    // takes its share: by its share % when every by-product gives one, otherwise
    // in proportion to sale value (a variant's override price before the product's).
    private async Task<Result<(decimal MainCost, List<(ProductionByProductInput Input, decimal? SharePercent, decimal Cost)> Lines)>> SplitBatchCostAsync(
        Guid mainProductId, Guid? mainVariantId, decimal mainQty, decimal batchCost,
        IReadOnlyList<ProductionByProductInput> others, Dictionary<Guid, Product> products, CancellationToken ct)
    {
        var lines = new List<(ProductionByProductInput Input, decimal? SharePercent, decimal Cost)>();
        // With no by-products the main output carries the whole batch cost.
        if (others.Count == 0) return Result.Success((batchCost, lines));

        if (others.All(o => o.SharePercent.HasValue))
        {
            // For example, 60% and 40% is rejected, because the main product must keep a positive
            // share.
            if (others.Sum(o => o.SharePercent!.Value) >= 100m)
                return Error.Validation("The by-products' shares must add up to less than 100%; the main product keeps the rest.");
            foreach (var other in others)
            {
                // For example, a batch cost of 1000 at 12.5% gives 125.00, rounded to cents with
                // halves away from zero.
                lines.Add((other, other.SharePercent, Math.Round(batchCost * other.SharePercent!.Value / 100m, 2, MidpointRounding.AwayFromZero)));
            }
        }
        else if (batchCost <= 0m)
        {
            foreach (var other in others)
            {
                // Any by-product without a share % and a zero or negative batch cost means nothing
                // to split, so each by-product costs 0 and the main output keeps the batch cost.
                lines.Add((other, null, 0m));
            }
        }
        else
        {
            // The main variant is included so its override price is loaded in the same query.
            var variantIds = others.Select(o => o.VariantId)
                .Append(mainVariantId)
                .Where(v => v.HasValue)
                .Select(v => v!.Value)
                .ToList();
            var overrides = variantIds.Count == 0
                ? new Dictionary<Guid, decimal?>()
                : await _db.ProductVariants.AsNoTracking()
                    .Where(v => variantIds.Contains(v.Id))
                    .ToDictionaryAsync(v => v.Id, v => v.PriceOverride, ct);

            // Every product id used here must be in the products dictionary, or the lookup throws.
            decimal PriceOf(Guid productId, Guid? variantId) =>
                variantId is Guid id && overrides.TryGetValue(id, out var price) && price is decimal overridePrice
                    ? overridePrice
                    : products[productId].SalePrice;

            var valued = others.Select(o => (Input: o, Value: o.QtyBase * PriceOf(o.ProductId, o.VariantId))).ToList();
            var mainValue = mainQty * PriceOf(mainProductId, mainVariantId);
            var unpriced = valued.Where(x => x.Value <= 0m).Select(x => products[x.Input.ProductId].Name).ToList();
            // The main product is put first in the list of unpriced items.
            if (mainValue <= 0m) unpriced.Insert(0, products[mainProductId].Name);
            if (unpriced.Count > 0)
                return Error.Validation("'" + string.Join("', '", unpriced) + "' has no sale price, so its share of the cost can't be worked out. Set a sale price on the item, or give a share % for every by-product.");

            var totalValue = mainValue + valued.Sum(x => x.Value);
            foreach (var (input, value) in valued)
            {
                // For example, a batch of 900 with main value 600 and by-product value 300 gives
                // the by-product 300.00.
                lines.Add((input, null, Math.Round(batchCost * value / totalValue, 2, MidpointRounding.AwayFromZero)));
            }
        }

        // Rounding leftovers fall to the main output, so the lines and the main cost add back to
        // the batch cost exactly.
        var mainCost = batchCost - lines.Sum(l => l.Cost);
        if (mainCost < 0m)
            return Error.Validation("The by-products' shares are more than the batch cost, which leaves nothing for the main product.");
        return Result.Success((mainCost, lines));
    }
}
