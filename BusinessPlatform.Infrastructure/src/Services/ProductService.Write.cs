/*
 * Checks a product create or save form and returns the first rule it breaks as a validation
 * failure, or success when none do. Checks run in a fixed order: field lengths first, then the
 * referenced category, units, brand and tax code, then the follow-up, prepaid pack, packaging
 * level and returnable container rules. Checks that need stored data query the database, reading
 * only single fields or small projections. A null selfId means a create, so the self-reference
 * checks and the stored container state are skipped.
 */
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ProductService : IProductService
{
    /// <summary>Checks a product form before create or save; <paramref name="selfId"/> is null when creating.</summary>
    private async Task<Result> ValidateAsync(SaveProduct input, Guid? selfId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
            return Result.Failure(Error.Validation("Product name is required."));

        // Size guard: clear "too long" errors instead of a raw database error.
        var tooLong = ProductLimits.TooLong("Product name", input.Name, 256)
            ?? ProductLimits.TooLong("SKU", input.Sku, 64)
            ?? ProductLimits.TooLong("Description", input.Description, 2000)
            ?? ProductLimits.TooLong("Location", input.Location, 256)
            ?? ProductLimits.TooLong("Fits models", input.Fits, 300)
            ?? ProductLimits.TooLong("Number label", input.SerialLabel, 30)
            ?? ProductLimits.TooLong("Second number label", input.Serial2Label, 30)
            ?? ProductLimits.TooLong("Batch / lot number", input.OpeningBatchNo, 64)
            ?? (input.Variants ?? Array.Empty<SaveProductVariant>())
                .Select(v => ProductLimits.TooLong("Variant name", v.VariantName, ProductLimits.VariantName)
                   ?? ProductLimits.TooLong("SKU", v.Sku, ProductLimits.Sku))
                .FirstOrDefault(m => m != null);
        // The ?? chain keeps the first non-null message, so only one length error is reported. A
        // null Variants list counts as empty, and each variant's name is checked before its SKU.
        // For example, a fine name with a 70-character SKU yields the SKU message.
        if (tooLong != null) return Result.Failure(Error.Validation(tooLong));

        if (!await _db.Categories.AnyAsync(c => c.Id == input.CategoryId, ct))
            return Result.Failure(Error.Validation("Category not found."));
        if (!await _db.Units.AnyAsync(u => u.Id == input.BaseUnitId, ct))
            return Result.Failure(Error.Validation("Base unit not found."));
        // Brand and tax code are optional and are looked up only when an id is given.
        if (input.BrandId is { } bId && !await _db.Brands.AnyAsync(b => b.Id == bId, ct))
            return Result.Failure(Error.Validation("Brand not found."));
        if (input.TaxCodeId is { } tId && !await _db.TaxCodes.AnyAsync(t => t.Id == tId, ct))
            return Result.Failure(Error.Validation("Tax code not found."));
        // The secondary unit's factor and price are checked only when a secondary unit is chosen.
        if (input.SecondaryUnitId is { } sId)
        {
            // This is compared in memory before any query, so a duplicate unit costs no round
            // trip.
            if (sId == input.BaseUnitId)
                return Result.Failure(Error.Validation("Secondary unit must differ from the primary unit."));
            if (!await _db.Units.AnyAsync(u => u.Id == sId, ct))
                return Result.Failure(Error.Validation("Secondary unit not found."));
            if (input.SecondaryUnitFactor <= 0)
                return Result.Failure(Error.Validation("Secondary unit conversion must be greater than zero."));
            // A null secondary price passes, because the relational pattern does not match null.
            if (input.SecondarySalePrice is < 0)
                return Result.Failure(Error.Validation("The price per secondary unit can't be negative."));
        }
        // Customer follow-up reminder
        if (input.FollowUpDays is { } fd and not 0
            && (fd < 1 || fd > 730))
            return Result.Failure(Error.Validation("A follow-up reminder is 1 to 730 days after the sale."));
        // A null label passes. A label of exactly 60 characters also passes, because only a length
        // over 60 fails.
        if (input.FollowUpLabel is { } fl && fl.Length > 60)
            return Result.Failure(Error.Validation("Keep the follow-up label under 60 characters."));

        // Prepaid service pack: the container must be a service covering one item.
        if (input.IsPack == true)
        {
            // These pack rules apply only when IsPack is true. Null and false skip them.
            if (!input.IsService)
                return Result.Failure(Error.Validation("A prepaid pack is a service item. Tick \"This is a service\" first."));
            if (input.HasVariants)
                return Result.Failure(Error.Validation("A prepaid pack can't have variants."));
            // A null session count also fails, because null is outside the pattern. For example,
            // 1000 passes and 1001 fails.
            if (input.PackSessions is not (>= 1 and <= 1000))
                return Result.Failure(Error.Validation("A pack holds 1 to 1,000 sessions."));
            // A null value means the pack never expires, so it skips the range check.
            if (input.PackValidDays is { } days && days is < 1 or > 3650)
                return Result.Failure(Error.Validation("Valid days must be 1 to 3,650, or empty for no expiry."));
            if (input.PackCoversProductId is { } coversId)
            {
                // On create, selfId is null and this comparison is never true.
                if (coversId == selfId) return Result.Failure(Error.Validation("A pack can't cover itself."));
                var covers = await _db.Products.AsNoTracking().Where(x => x.Id == coversId)
                    .Select(x => new { x.IsService, x.IsPack }).FirstOrDefaultAsync(ct);
                if (covers == null) return Result.Failure(Error.Validation("The service this pack covers was not found."));
                // The covered item must be a service that is not itself a pack, so packs can't be
                // nested.
                if (!covers.IsService || covers.IsPack)
                    return Result.Failure(Error.Validation("A pack covers one ordinary service item."));
            }
        }

        // Runs only for a non-empty list. A null or empty list means no packaging levels.
        if (input.PackUnits is { Count: > 0 } packUnits)
        {
            if (packUnits.Count > 4)
                return Result.Failure(Error.Validation("A product can have up to 4 packaging levels."));
            // Two levels sharing a unit make the distinct count smaller than the list count.
            if (packUnits.Select(u => u.UnitId).Distinct().Count() != packUnits.Count)
                return Result.Failure(Error.Validation("Each packaging level needs its own unit."));
            if (packUnits.Any(u => IsBaseOrSecondaryUnit(u, input)))
                return Result.Failure(Error.Validation("A packaging level must be a unit other than the product's main and loose units."));
            // A level must hold more than one base unit. For example, PerBase 1 fails and 10
            // passes.
            if (packUnits.Any(u => u.PerBase <= 1))
                return Result.Failure(Error.Validation("A packaging level holds more than one base unit (e.g. 1 carton = 10 packs)."));
            if (packUnits.Any(u => u.SalePrice < 0))
                return Result.Failure(Error.Validation("A packaging level's price can't be negative."));
            // For example, a carton of 10 and a box of 10 fail together.
            if (packUnits.Select(u => u.PerBase).Distinct().Count() != packUnits.Count)
                return Result.Failure(Error.Validation("Two packaging levels can't hold the same quantity."));

            var ids = packUnits.Select(u => u.UnitId).ToList();
            // Unit ids are already known to be distinct, so a matching count means every unit
            // exists.
            if (await _db.Units.CountAsync(u => ids.Contains(u.Id), ct) != ids.Count)
                return Result.Failure(Error.Validation("A packaging unit was not found."));
            // This comes after the unit lookup, so a service with a missing unit gets the "not
            // found" message instead.
            if (input.IsService)
                return Result.Failure(Error.Validation("A service has no packaging levels."));
        }

        // Returnable container guard.
        if (input.ContainerProductId is { } containerId)
        {
            // Reads the current business's capability flags. If no business row matches, the
            // type's default value comes back.
            var bizCaps = await _db.Businesses.AsNoTracking()
                .Where(b => b.Id == _db.CurrentBusinessId)
                .Select(b => b.Capabilities)
                .FirstOrDefaultAsync(ct);
            if (!bizCaps.HasFlag(BusinessCapabilities.ReturnableContainers))
                return Result.Failure(Error.Validation("Turn on Returnable containers in Settings → Configuration first."));

            // On edit, a product pointing at itself is rejected before any lookup.
            if (containerId == selfId)
                return Result.Failure(Error.Validation("A product cannot be its own container."));

            // Only the fields needed for the checks below are read, with no tracking.
            var container = await _db.Products.AsNoTracking().Where(x => x.Id == containerId)
                .Select(x => new { x.Name, x.IsService, x.Kind, x.ContainerProductId, x.HasVariants, x.IsContainer })
                .FirstOrDefaultAsync(ct);
            if (container == null)
                return Result.Failure(Error.Validation("Container product not found."));
            if (!container.IsContainer)
                return Result.Failure(Error.Validation($"'{container.Name}' is not marked as an empty container. Open it and switch on \"This is an empty container\" first."));
            if (container.IsService || container.Kind != ProductKind.Standard)
                return Result.Failure(Error.Validation("The container must be a standard stock item."));
            if (container.HasVariants)
                return Result.Failure(Error.Validation($"'{container.Name}' has variants, so it can't be used as a container. An empty is one countable thing — create it as a plain item with no size or colour options."));
            // Containers go only one level deep: a container can't have its own container.
            if (container.ContainerProductId is not null)
                return Result.Failure(Error.Validation("The container product cannot itself have a container."));
            if (input.ContainerValue < 0)
                return Result.Failure(Error.Validation("Container value cannot be negative."));
            // A value of 0 skips this comparison. For example, a container worth 5 with a sale
            // price of 5 fails, while a sale price of 20 gives a refill price of 15.
            if (input.ContainerValue > 0 && input.ContainerValue >= input.SalePrice)
                return Result.Failure(Error.Validation(
                    $"The container is worth {input.ContainerValue:0.##} but the item's sale price is only {input.SalePrice:0.##}. " +
                    "Set the sale price to what the customer pays WITH the container (refill price + container value), so a refill prices as sale price − container value."));
        }

        // Is this product already an empty container?
        var wasContainer = selfId is { } me
            && await _db.Products.AsNoTracking().AnyAsync(x => x.Id == me && x.IsContainer, ct);

        // A null IsContainer keeps the stored state. On create that state is false, so null means
        // "not a container".
        if (input.IsContainer ?? wasContainer)
        {
            // These three rules apply both when a product is newly marked as a container and when
            // it stays marked.
            if (input.IsService) return Result.Failure(Error.Validation("A service can't be an empty container: an empty is a countable stock item."));
            if (input.HasVariants) return Result.Failure(Error.Validation("An empty container can't have variants (size or colour options). Create one plain item per container type."));
            if (input.ContainerProductId is not null) return Result.Failure(Error.Validation("An empty container can't itself ship in a container."));

            // Turning it ON needs the Returnable containers setting.
            if (!wasContainer)
            {
                // The setting is checked only when the flag is switched on. An existing container
                // therefore stays valid even if the setting is later turned off.
                var emptiesOn = await _db.Businesses.AsNoTracking()
                    .Where(b => b.Id == _db.CurrentBusinessId)
                    .Select(b => b.Capabilities)
                    .FirstOrDefaultAsync(ct);
                if (!emptiesOn.HasFlag(BusinessCapabilities.ReturnableContainers))
                    return Result.Failure(Error.Validation("Turn on Returnable containers in Settings → Configuration first."));
            }
        }
        // Toggling IsContainer off while other items still use this as their container.
        else if (selfId is { } selfProduct
            && await _db.Products.AsNoTracking().AnyAsync(x => x.ContainerProductId == selfProduct, ct))
            return Result.Failure(Error.Validation("Other items use this as their empty container. Change their container first, then un-mark this one."));

        // Reached only when every check passed. The else branch above blocks un-marking a
        // container while any product still points at it. Nothing is written to the database here.
        return Result.Success();
    }
}
