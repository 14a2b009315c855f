/*
 * Converts van trip lines into transfer lines. It loads the ordered products, rejects the request
 * if any product is missing or is a service, and expands each combo into its component products
 * scaled by the line quantity. Quantities for the same product and variant pair are summed, so an
 * item ordered directly and also inside a combo becomes one line. Any failed check returns an
 * error at once.
 */
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class VanTripService : IVanTripService
{
    private async Task<Result<IReadOnlyList<TransferLineInput>>> LoadLinesAsync(
        IReadOnlyList<VanTripLineInput> lines, CancellationToken ct)
    {
        var ids = lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await _db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.Kind, p.IsService })
            .ToDictionaryAsync(p => p.Id, ct);

        // The ids are distinct, so repeated products in the lines don't change the count. Any
        // difference here means some id matched no product.
        if (products.Count != ids.Count)
            return Error.Validation("One of the items no longer exists. Pick it again.");

        var service = products.Values.FirstOrDefault(p => p.IsService);
        if (service is not null)
            return Error.Validation($"{service.Name} is a service: there is nothing to load on the van.");

        var comboIds = products.Values.Where(p => p.Kind == ProductKind.Combo)
            .Select(p => p.Id).ToList();
        // Skips the component query when no combo was ordered.
        List<ComboComponent> parts = comboIds.Count == 0
            ? []
            : await _db.ComboComponents.AsNoTracking()
                .Where(c => comboIds.Contains(c.ComboProductId)).ToListAsync(ct);

        // Keyed by product and variant so that the same pair arriving from several lines or combos
        // adds into one total.
        var map = new Dictionary<(Guid ProductId, Guid? VariantId), decimal>();
        foreach (var l in lines)
        {
            if (products[l.ProductId].Kind != ProductKind.Combo)
            {
                map[(l.ProductId, l.VariantId)] =
                    map.GetValueOrDefault((l.ProductId, l.VariantId)) + l.QtyBase;
                continue;
            }

            var items = parts.Where(c => c.ComboProductId == l.ProductId).ToList();
            if (items.Count == 0)
                return Error.Validation($"{products[l.ProductId].Name} has no items in it yet. Add its items first.");

            // Only components stored without a variant are passed on. If any of their products
            // come back, the whole request is rejected.
            var withVariants = await ComboParts.VariantProductsAsync(_db,
                items.Where(c => !c.ComponentVariantId.HasValue).Select(c => c.ComponentProductId), ct);
            if (withVariants.Count > 0)
                return Error.Validation($"{products[l.ProductId].Name} lets the buyer choose a size or colour, so it can't be loaded as a pack. Load its items one by one instead.");

            foreach (var c in items)
            {
                // A combo line of 3 whose component has a quantity of 2 adds 6 base units of that
                // component.
                map[(c.ComponentProductId, c.ComponentVariantId)] =
                    map.GetValueOrDefault((c.ComponentProductId, c.ComponentVariantId)) + l.QtyBase * c.Qty;
            }
        }

        return Result.Success<IReadOnlyList<TransferLineInput>>(map
            .Select(m => new TransferLineInput(m.Key.ProductId, m.Key.VariantId, null, m.Value, null, null))
            .ToList());
    }
}
