/*
 * Runs the hardware storefront: it keeps its key-value settings under the "hardware." prefix,
 * builds the public catalogue from active public products and bundles, creates and edits products,
 * and changes shelf stock. Shelf changes run inside UnitOfWork.InTransactionAsync, read the
 * product through LockShelfAsync, write quantity and cost with SetShelfAsync, and add a
 * HardwareStockMovement that records the change and the resulting figures. Product saves validate
 * first, resolve a unique slug, then save twice in one transaction so a new product has its id
 * before its opening movement is added.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hardware;
using BusinessPlatform.Application.ManualPay;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Domain.Hardware;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <inheritdoc cref="IHardwareService" />
public sealed partial class HardwareService : IHardwareService
{
    // ── Guard-rails on cart input ──
    private const int MaxCartLines = 30;
    private const int MaxQuantity = 50;

    private readonly AppDbContext _db;
    /// <summary>
    /// Supplies the payment methods that StoreAsync returns with the catalogue.
    /// </summary>
    private readonly IManualPayMethodStore _methods;
    private readonly IConversionTracker _conversions;

    public HardwareService(AppDbContext db, IManualPayMethodStore methods, IConversionTracker conversions)
    {
        _db = db;
        _methods = methods;
        _conversions = conversions;
    }

    // ─────────── Publish-step settings ───────────

    public async Task<HardwareSettingsDto> GetSettingsAsync(CancellationToken ct)
    {
        // All hardware settings come back in one query, keyed by their full names; each helper
        // below gets the key, a default and these rows.
        var rows = await _db.PlatformSettings.AsNoTracking()
            .Where(s => s.Key.StartsWith("hardware."))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        return new HardwareSettingsDto(
            DeliveryInsideDhaka: SettingNumber("hardware.delivery.inside", 80, rows),
            DeliveryOutsideDhaka: SettingNumber("hardware.delivery.outside", 150, rows),
            CodEnabled: SettingFlag("hardware.pay.cod", true, rows),
            FullAdvanceEnabled: SettingFlag("hardware.pay.full", true, rows),
            PartialAdvanceEnabled: SettingFlag("hardware.pay.partial", true, rows),
            DefaultAdvance: SettingNumber("hardware.advance.default", 0, rows),
            ContactPhone: SettingText("hardware.contact.phone", rows));
    }

    /// <summary>
    /// Negative numbers are stored as 0 and flags as "1" or "0". Numbers are written in invariant
    /// culture so the stored text does not change with the server's culture. Missing keys are added
    /// and existing ones overwritten.
    /// </summary>
    public async Task<HardwareSettingsDto> SaveSettingsAsync(HardwareSettingsDto input, CancellationToken ct)
    {
        // For example, a DeliveryInsideDhaka of -20 is stored as "0".
        var values = new Dictionary<string, string>
        {
            ["hardware.delivery.inside"] = Math.Max(0, input.DeliveryInsideDhaka).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["hardware.delivery.outside"] = Math.Max(0, input.DeliveryOutsideDhaka).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["hardware.pay.cod"] = input.CodEnabled ? "1" : "0",
            ["hardware.pay.full"] = input.FullAdvanceEnabled ? "1" : "0",
            ["hardware.pay.partial"] = input.PartialAdvanceEnabled ? "1" : "0",
            ["hardware.advance.default"] = Math.Max(0, input.DefaultAdvance).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["hardware.contact.phone"] = Clean(input.ContactPhone, 32)!,
        };

        // Loaded with tracking, so assigning row.Value below is written by SaveChangesAsync
        // without an explicit update.
        var existing = await _db.PlatformSettings.Where(s => s.Key.StartsWith("hardware.")).ToListAsync(ct);
        foreach (var (key, value) in values)
        {
            var row = existing.FirstOrDefault(s => s.Key == key);
            if (row is null) _db.PlatformSettings.Add(new PlatformSetting { Key = key, Value = value });
            else row.Value = value;
        }

        await _db.SaveChangesAsync(ct);
        // Re-reads the settings so the caller gets the values as they are now stored, not the raw
        // input.
        return await GetSettingsAsync(ct);
    }

    // ─────────── The storefront side ───────────

    public async Task<HardwareStoreDto> StoreAsync(CancellationToken ct)
    {
        // The shop lists only rows that are both active and public, ordered by SortOrder and then
        // by name.
        var products = await _db.HardwareProducts.AsNoTracking()
            .Where(p => p.IsActive && p.IsPublic)
            .OrderBy(p => p.SortOrder).ThenBy(p => p.Name)
            .ToListAsync(ct);

        // Items and their products are loaded eagerly because ToDto(b, plans) reads them after the
        // query has finished.
        var bundles = await _db.HardwareBundles.AsNoTracking()
            .Include(b => b.Items).ThenInclude(i => i.Product)
            .Where(b => b.IsActive && b.IsPublic)
            .OrderBy(b => b.SortOrder).ThenBy(b => b.Name)
            .ToListAsync(ct);

        var plans = await PlanNamesAsync(bundles, ct);

        return new HardwareStoreDto(
            Products: products.Select(ToDto).ToList(),
            Bundles: bundles.Select(b => ToDto(b, plans)).ToList(),
            Settings: await GetSettingsAsync(ct),
            Methods: await _methods.ListAsync(true, ct));
    }

    /// <summary>
    /// A null id creates a product; any other id updates that product or returns NotFound. All
    /// checks run before anything is loaded or changed.
    /// </summary>
    public async Task<Result<HardwareProductDto>> SaveProductAsync(
        Guid? id, SaveHardwareProductInput input, CancellationToken ct)
    {
        if (!HardwareKinds.IsKnown(input.Kind))
            return Error.Validation("Choose what kind of product this is.");
        var name = Clean(input.Name, 160);
        if (name is null) return Error.Validation("A product name is required.");
        if (input.Price <= 0) return Error.Validation("Enter a price above zero.");
        // A ListPrice of 0 means there is no crossed-out price. With Price 1000, a ListPrice of
        // 900 is refused, while 0 or 1200 is accepted.
        if (input.ListPrice < 0 || (input.ListPrice > 0 && input.ListPrice < input.Price))
            return Error.Validation("The crossed-out price must be higher than the selling price, or left empty.");
        if (input.AdvanceAmount < 0 || input.AdvanceAmount > input.Price)
            return Error.Validation("The advance cannot be more than the price.");
        if (input.StockOnHand < 0) return Error.Validation("Stock cannot be negative.");
        // A null cost passes this check, because the pattern does not match null.
        if (input.CostPrice is < 0) return Error.Validation("The cost cannot be negative.");
        if (input.WarrantyMonths is < 0 or > 120) return Error.Validation("Warranty is 0 to 120 months.");

        var images = CleanImages(input.Images);
        if (images.IsFailure) return images.Error;

        HardwareProduct? product = null;
        if (id is { } existing)
        {
            product = await _db.HardwareProducts.FirstOrDefaultAsync(p => p.Id == existing, ct);
            if (product is null) return Error.NotFound("Product not found.");
        }

        // The product's own id is passed so that, on an edit, the product's current slug does not
        // count as taken.
        var slug = await UniqueSlugAsync(input.Slug, name, product?.Id, null, ct);
        if (slug.IsFailure) return slug.Error;

        // Captured before the branch below assigns product, because afterwards product is never
        // null.
        var isNew = product is null;
        if (product is null)
        {
            // Stock and cost are copied from the input only when the product is created. On an
            // edit, stock changes through AdjustStockAsync or ReceiveStockAsync, and cost changes
            // through the movement branch below.
            product = new HardwareProduct { StockOnHand = input.StockOnHand, CostPrice = CostRound(input.CostPrice ?? 0) };
            _db.HardwareProducts.Add(product);
        }

        product.Kind = input.Kind;
        product.Name = name;
        product.NameBn = Clean(input.NameBn, 200);
        product.Slug = slug.Value;
        product.Description = Clean(input.Description, 4000);
        product.DescriptionBn = Clean(input.DescriptionBn, 4000);
        product.Images = images.Value;
        // Price, list price and advance are all rounded the same way, so the checks above were
        // made on the values before rounding.
        product.Price = HardwarePricing.Round(input.Price);
        product.ListPrice = HardwarePricing.Round(input.ListPrice);
        product.AdvanceAmount = HardwarePricing.Round(input.AdvanceAmount);
        product.Warranty = Clean(input.Warranty, 200);
        product.WarrantyBn = Clean(input.WarrantyBn, 200);
        product.Specs = Clean(input.Specs, 4000);
        product.WarrantyMonths = input.WarrantyMonths;
        product.IsActive = input.IsActive;
        product.IsPublic = input.IsPublic;
        product.SortOrder = input.SortOrder;

        try
        {
            await UnitOfWork.InTransactionAsync(_db, async c =>
            {
                await _db.SaveChangesAsync(c);   // the id, for the opening-balance row

                if (isNew)
                {
                    // The opening row uses the starting stock both as the change and as the
                    // resulting balance. A product that starts with zero stock and zero cost gets
                    // no movement row.
                    if (product.StockOnHand > 0 || product.CostPrice > 0)
                        _db.HardwareStockMovements.Add(Movement(
                            product.Id, "opening",
                            product.StockOnHand, product.CostPrice, product.StockOnHand, product.CostPrice, null, null, null));
                }
                else if (input.CostPrice is { } setCost)
                {
                    // A corrected cost restates the value of what is already on the
                    // shelf — it is not a purchase coming in, so no supplier and no
                    // change in quantity.
                    if (await LockShelfAsync(product.Id, c) is { } shelf && shelf.CostPrice != CostRound(setCost))
                    {
                        var cost = CostRound(setCost);
                        // The quantity is passed back unchanged, so only the unit cost moves.
                        await SetShelfAsync(product.Id, shelf.StockOnHand, cost, c);
                        // The note keeps the old cost in invariant culture with up to four
                        // decimals. For example, 12.5 becomes "Cost was 12.5".
                        _db.HardwareStockMovements.Add(Movement(
                            product.Id, "cost", 0, cost,
                            shelf.StockOnHand, cost, null, null, $"Cost was {shelf.CostPrice.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)}"));
                    }
                }
                // Writes the movement and the updated product in the same transaction as the first
                // save.
                await _db.SaveChangesAsync(c);
                return Result.Success();
            }, ct);
        }
        catch (Microsoft.EntityFrameworkCore.DbUpdateException)
        {
            // Any DbUpdateException from either save inside the transaction is reported as a clash
            // on the slug.
            return Error.Conflict("Another product already uses that web address.");
        }

        // Reads the product again without tracking, so the returned DTO shows the rounded values
        // as they were stored.
        return Result.Success(ToAdminDto(await _db.HardwareProducts.AsNoTracking().FirstAsync(p => p.Id == product.Id, ct)));
    }

    // ─────────── The shelf ───────────

    public async Task<Result<HardwareProductDto>> AdjustStockAsync(
        Guid id, AdjustHardwareStockInput input, CancellationToken ct)
    {
        // "I counted" and "remove a few" are the same change either way — stock is
        // read, the new figure written, and the drift left in the history — and a
        // count that would leave the shelf negative is refused, not stored.
        if ((input.OnHand is null) == (input.Delta is null))
            return Error.Validation("Send either the count on hand or a change, not both.");
        // A null OnHand passes this check; a negative result from a Delta is caught later against
        // the current stock.
        if (input.OnHand is < 0) return Error.Validation("Stock cannot be negative.");

        var outcome = await UnitOfWork.InTransactionAsync(_db, async c =>
        {
            // The shelf is read inside the transaction, so the new figure is computed from the
            // stock as it stands when the change is written.
            var shelf = await LockShelfAsync(id, c);
            if (shelf is null) return Result.Failure(Error.NotFound("Product not found."));

            // With 10 on the shelf, a Delta of -3 gives 7 and a change of -3. A count of 12 gives
            // a change of +2.
            var after = input.OnHand ?? shelf.StockOnHand + input.Delta!.Value;
            // With 2 on the shelf, a Delta of -5 would give -3, so nothing is written.
            if (after < 0) return Result.Failure(Error.Conflict("That would take stock below zero."));
            var change = after - shelf.StockOnHand;
            // A count equal to the current stock writes nothing and adds no movement row.
            if (change == 0) return Result.Success();

            // An adjustment keeps the unit cost; only the quantity moves.
            await SetShelfAsync(id, after, shelf.CostPrice, c);
            _db.HardwareStockMovements.Add(Movement(
                id, "adjust", change, shelf.CostPrice, after, shelf.CostPrice, null, null, Clean(input.Note, 500)));
            await _db.SaveChangesAsync(c);
            return Result.Success();
        }, ct);

        // A failure returned from inside the transaction is passed to the caller before any
        // re-read.
        if (outcome.IsFailure) return outcome.Error;
        return Result.Success(ToAdminDto(await _db.HardwareProducts.AsNoTracking().FirstAsync(p => p.Id == id, ct)));
    }

    public async Task<Result<HardwareProductDto>> ReceiveStockAsync(
        Guid id, ReceiveHardwareStockInput input, CancellationToken ct)
    {
        // Quantity must be between 1 and 100000; cost must be above zero before rounding.
        if (input.Quantity is < 1 or > 100000) return Error.Validation("Enter how many came in, 1 or more.");
        if (input.UnitCost <= 0) return Error.Validation("Enter what one unit cost.");
        var unitCost = CostRound(input.UnitCost);

        var outcome = await UnitOfWork.InTransactionAsync(_db, async c =>
        {
            var shelf = await LockShelfAsync(id, c);
            if (shelf is null) return Result.Failure(Error.NotFound("Product not found."));

            // Blend what is there with what just arrived at what they cost.
            var after = shelf.StockOnHand + input.Quantity;
            // Average gets the quantity and cost on the shelf plus the incoming quantity and
            // rounded unit cost. Its result becomes the new shelf cost.
            var cost = HardwareCosting.Average(shelf.StockOnHand, shelf.CostPrice, input.Quantity, unitCost);
            await SetShelfAsync(id, after, cost, c);

            // The movement keeps both the price this delivery was bought at and the blended cost
            // that follows, along with the supplier and the note.
            _db.HardwareStockMovements.Add(Movement(
                id, "receive", input.Quantity, unitCost, after, cost,
                null, Clean(input.Supplier, 160), Clean(input.Note, 500)));
            await _db.SaveChangesAsync(c);
            return Result.Success();
        }, ct);

        if (outcome.IsFailure) return outcome.Error;
        // The product is returned as it was stored after the receipt, including the new average
        // cost.
        return Result.Success(ToAdminDto(await _db.HardwareProducts.AsNoTracking().FirstAsync(p => p.Id == id, ct)));
    }
}
