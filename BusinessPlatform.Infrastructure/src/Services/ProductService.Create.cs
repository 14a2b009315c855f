/*
 * Creates a product for the current business. It rejects bad input, checks the pack barcode, SKU
 * and scale code against existing rows, builds the Product entity, and stages its barcode,
 * variants, pack units and trade cost rates for one SaveChangesAsync. Only after that save does it
 * post opening stock as Opening adjustments: one for a plain stocked item and one per variant
 * group. Finally it reloads the product through GetAsync.
 */
using System.Linq;
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ProductService : IProductService
{
    private async Task<Result<ProductDto>> CreateCoreAsync(SaveProduct input, CancellationToken ct)
    {
        // A failed validation ends creation here, before anything is staged or written.
        var validation = await ValidateAsync(input, null, ct);
        if (validation.IsFailure) return validation.Error;

        // The pack barcode rides on the product row, stored cleaned; the tenant-wide
        // uniqueness probe runs against the cleaned value.
        var packCode = PackBarcodes.Clean(input.PackBarcode);
        // Only non-blank text that cleaning turns into null is rejected. Null or whitespace input
        // simply means the product has no pack barcode.
        if (input.PackBarcode is not null && !string.IsNullOrWhiteSpace(input.PackBarcode) && packCode is null)
            return Error.Validation("That barcode has characters a scanner never sends. Scan it again or type the digits under the bars.");
        if (packCode is not null)
        {
            // The join to Products lets the conflict message name the product that already owns
            // the cleaned barcode.
            var taken = await _db.ProductBarcodes.AsNoTracking()
                .Join(_db.Products.AsNoTracking(), b => b.ProductId, pr => pr.Id, (b, pr) => new { b, pr })
                .Where(x => x.b.Barcode == packCode).Select(x => x.pr.Name).FirstOrDefaultAsync(ct);
            if (taken is not null) return Error.Conflict($"Barcode {packCode} already belongs to '{taken}'.");
        }

        // A new item's stock cost and its cost price are one figure - reject a mismatch
        // before we save the product.
        var hasOpening = !input.IsService && !input.HasVariants && input.OpeningStockQty > 0;
        // The cost price is the default opening cost. It is replaced below only by a positive
        // opening unit cost.
        var openingCost = input.CostPrice;
        // Services and products with variants skip this block. Variant opening stock comes from
        // variantGroups instead.
        if (hasOpening)
        {
            if (input.OpeningUnitCost > 0)
            {
                // Example: cost price 50 with opening cost 55 is rejected. Cost price 0 with
                // opening cost 55 saves the product with CostPrice 55. Opening cost 0 keeps the
                // cost price.
                if (openingCost > 0 && input.OpeningUnitCost != openingCost)
                {
                    return Error.Validation(
                        $"প্রারম্ভিক স্টকের একক মূল্য ({input.OpeningUnitCost:0.##}) আর ক্রয়মূল্য ({openingCost:0.##}) আলাদা — নতুন পণ্যে দুটো একই হতে হবে। " +
                        $"The opening stock cost ({input.OpeningUnitCost:0.##}) doesn't match the cost price ({openingCost:0.##}). For a new item they must be the same.");
                }
                openingCost = input.OpeningUnitCost;
            }
        }

        // Opening serials are checked before any row is staged, so a failure leaves nothing to
        // undo.
        var serialCheck = CheckOpeningSerials(input);
        if (serialCheck.IsFailure) return serialCheck.Error;

        var sku = input.Sku;
        if (string.IsNullOrWhiteSpace(sku))
        {
            // Generate until unique: the timestamp, then a counter suffix.
            var stamp = $"SKU-{DateTime.UtcNow:yyMMddHHmmss}";
            sku = stamp;
            // Each pass runs one query. If the timestamp SKU is taken, the loop tries stamp-2,
            // then stamp-3, and so on until a free value is found.
            for (var i = 2; await _db.Products.AnyAsync(p => p.Sku == sku, ct); i++) sku = $"{stamp}-{i}";
        }
        else
        {
            sku = input.Sku.Trim();
            // The trimmed SKU must match no existing product exactly; a supplied SKU is never
            // altered to make it unique.
            if (await _db.Products.AnyAsync(p => p.Sku == sku, ct)) return Error.Conflict($"A product with SKU '{sku}' already exists.");
        }

        var scale = CleanScaleCode(input.ScaleCode);
        if (!scale.Ok) return Error.Validation(ScaleCodeProblem);
        // ScaleCodeTakenAsync returns an error when the code is in use and null when it is free.
        if (await ScaleCodeTakenAsync(scale.Code, null, ct) is { } scaleTaken) return scaleTaken;

        // No brand picked: fall back to the medicine's brand.
        var brandId = input.BrandId ?? await ResolveMedicineBrandAsync(input.MedicineId, ct);

        // Serial-tracked goods take the shop type's default serial labels, unless those
        // are the plain "Serial".
        var labels = (SerialLabel: null as string, Serial2Label: null as string);
        // Labels stay null for non-serial goods and services, so the fallbacks in the initializer
        // below yield null.
        if (input.IsSerialTracked && !input.IsService)
        {
            var shop = await _db.Businesses.AsNoTracking()
                .Where(b => b.Id == _db.CurrentBusinessId).Select(b => (BusinessType?)b.Type).FirstOrDefaultAsync(ct);
            var defaults = BusinessPlatform.Application.Tenancy.SerialLabelDefaults.For(shop);
            // When the shop type's first default is the plain "Serial", both defaults are dropped,
            // including the second label.
            if (defaults.Item1 != "Serial")
                labels = defaults;
        }

        // Service products force batch, expiry and serial tracking off and cannot be containers.
        // Pack fields are kept only for services marked as packs. Example for warranty: Months
        // with duration 0 becomes Lifetime with duration 0, while Months with 12 stays as given.
        // Any other unit stores duration 0.
        var product = new Product
        {
            Name = input.Name.Trim(), Sku = sku, Description = input.Description, CategoryId = input.CategoryId,
            BrandId = brandId, MedicineId = input.MedicineId, BaseUnitId = input.BaseUnitId,
            TaxCodeId = input.TaxCodeId,
            MrpPrice = input.MrpPrice, SalePrice = input.SalePrice, WholesalePrice = input.WholesalePrice,
            MinSellPrice = input.MinSellPrice,
            CostPrice = openingCost,
            SecondaryUnitId = input.SecondaryUnitId,
            SecondaryUnitFactor = input.SecondaryUnitId is null ? 0 : input.SecondaryUnitFactor,
            SecondarySalePrice = input.SecondaryUnitId is null ? null
                : LoosePrice(input.SecondarySalePrice, input.SecondaryUnitFactor),
            ReorderLevel = input.ReorderLevel, MinWholesaleQty = input.MinWholesaleQty,
            IsBatchTracked = !input.IsService && input.IsBatchTracked,
            TracksExpiry = !input.IsService && input.TracksExpiry,
            IsSerialTracked = !input.IsService && input.IsSerialTracked,
            IsService = input.IsService, IsActive = input.IsActive,
            Location = input.Location,
            Fits = CleanFits(input.Fits),
            SerialLabel = CleanLabel(input.SerialLabel) ?? (input.IsSerialTracked && !input.IsService ? labels.SerialLabel : null),
            Serial2Label = CleanLabel(input.Serial2Label) ?? (input.IsSerialTracked && !input.IsService ? labels.Serial2Label : null),
            ScaleCode = scale.Code,
            ImageUrl = input.ImageUrl,
            // A unit with no duration falls back to End of service.
            WarrantyUnit = input.WarrantyUnit is (WarrantyUnit.Days or WarrantyUnit.Months or WarrantyUnit.Years)
                && input.WarrantyDuration <= 0 ? WarrantyUnit.Lifetime : input.WarrantyUnit,
            WarrantyDuration = input.WarrantyUnit is (WarrantyUnit.Days or WarrantyUnit.Months or WarrantyUnit.Years)
                ? Math.Max(0, input.WarrantyDuration) : 0,
            ContainerProductId = input.ContainerProductId,
            ContainerValue = input.ContainerProductId is null ? 0 : Math.Max(0, input.ContainerValue),
            // A service can't be a container.
            IsContainer = (input.IsContainer ?? false) && !input.IsService,
            IsPack = (input.IsPack ?? false) && input.IsService,
            PackSessions = input.IsPack == true && input.IsService ? input.PackSessions : null,
            PackValidDays = input.IsPack == true && input.IsService ? input.PackValidDays : null,
            PackCoversProductId = input.IsPack == true && input.IsService ? input.PackCoversProductId : null,
            FollowUpDays = input.FollowUpDays is > 0 ? input.FollowUpDays : null,
            FollowUpLabel = input.FollowUpDays is > 0 && !string.IsNullOrWhiteSpace(input.FollowUpLabel)
                ? input.FollowUpLabel.Trim() : null,
        };
        _db.Products.Add(product);

        // The pack barcode is staged as the product's primary barcode, using the cleaned value
        // that was checked for conflicts.
        if (packCode is not null)
            _db.ProductBarcodes.Add(new ProductBarcode
            {
                BusinessId = _db.CurrentBusinessId, ProductId = product.Id, Barcode = packCode, IsPrimary = true,
            });

        // SaveVariantsAsync fills this list with each variant's opening stock. The list is
        // consumed after the save.
        var variantGroups = new List<(Guid Id, decimal OpeningQty, Guid? WarehouseId, decimal OpeningCost, DateOnly? OpeningExpiry, IReadOnlyList<string> OpeningSerials)>();
        var variants = await SaveVariantsAsync(product, input, variantGroups, ct);
        if (variants.IsFailure) return variants.Error;

        var pack = await SyncPackUnitsAsync(product, input.PackUnits, ct);
        if (pack.IsFailure) return pack.Error;

        // Trade cost rates are optional. A serialization failure aborts creation before the save.
        if (input.TradeCostRates is { } tradeCosts)
        {
            var json = TradeCostRateJson.Write(tradeCosts);
            if (json.IsFailure) return json.Error;
            product.TradeCostRatesJson = json.Value;
        }

        // Every earlier return happens before this single save, so nothing staged above is written
        // on those paths.
        await _db.SaveChangesAsync(ct);

        if (hasOpening)
        {
            // The opening batch number is trimmed and kept only for batch-tracked products. The
            // expiry is kept only when the product tracks expiry. The date comes from the business
            // clock.
            var adjust = await _adjustments.CreateAsync(new CreateAdjustment(
                input.OpeningStockWarehouseId,
                (await BusinessClock.TodayAsync(_db, ct)).Date,
                AdjustmentReason.Opening,
                [new AdjustmentLineInput(product.Id, null, product.IsBatchTracked ? input.OpeningBatchNo?.Trim() : null,
                    input.OpeningStockQty, openingCost, product.TracksExpiry ? input.OpeningExpiry : null,
                    null, null, null, input.OpeningSerials)],
                "Opening stock"), ct);
            if (adjust.IsFailure) return adjust.Error;
        }

        // The business date is fetched only when there are variant groups to post; otherwise the
        // default value goes unused.
        var today = variantGroups.Count == 0 ? default
            : (await BusinessClock.TodayAsync(_db, ct)).Date;
        foreach (var (id, qty, warehouseId, cost, groupExpiry, serial) in variantGroups)
        {
            // Each variant group becomes its own Opening adjustment in its own warehouse, with no
            // batch number.
            var grouped = await _adjustments.CreateAsync(new CreateAdjustment(
                warehouseId, today, AdjustmentReason.Opening,
                [new AdjustmentLineInput(
                    product.Id, id,
                    null,
                    qty, cost,
                    product.TracksExpiry ? groupExpiry : null,
                    null, null, null, serial)],
                "Opening stock"), ct);
            if (grouped.IsFailure) return grouped.Error;
        }

        // The result is reloaded through GetAsync, so callers get the same shape that a normal
        // read returns.
        return await GetAsync(product.Id, ct);
    }
}
