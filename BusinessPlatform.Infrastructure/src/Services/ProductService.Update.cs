using System.Text.Json;
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Packs;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ProductService : IProductService
{
    // Update — edit the product card after creation. Validates the input, applies the
    // editable fields, reconciles variants and pack units, saves, and then posts any
    // opening stock collected while syncing the variants.
    private async Task<Result<ProductDto>> UpdateCoreAsync(Guid id, SaveProduct input, CancellationToken ct)
    {
        var p = await _db.Products.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (p is null) return Result.Failure<ProductDto>(Error.NotFound("Product not found."));
        // The product's own id is excluded so its current values don't count as clashes with
        // itself.
        var check = await ValidateAsync(input, id, ct);
        if (check.IsFailure) return Result.Failure<ProductDto>(check.Error!);

        // Scale code — cleaned first, then checked against other products only when
        // the caller sent it.
        var (codeOk, scaleCode) = CleanScaleCode(input.ScaleCode);
        if (!codeOk) return Result.Failure<ProductDto>(Error.Validation(ScaleCodeProblem));
        // A null scale code skips the uniqueness check and also leaves the stored code unchanged
        // further down.
        if (input.ScaleCode is not null)
        {
            var taken = await ScaleCodeTakenAsync(scaleCode, id, ct);
            if (taken is not null) return Result.Failure<ProductDto>(taken.Value);
        }

        // Opening IMEIs on an EDIT would land on the card's stock with no cost layers
        // behind them, so an edit refuses them — on the item and on existing variants.
        if (input.OpeningSerials is { Count: > 0 } ||
            input.Variants?.Any(v => v.Id.HasValue && v.OpeningSerials is { Count: > 0 }) == true)
            return Result.Failure<ProductDto>(Error.Validation(
                "IMEI / serial numbers can't be added by editing an item. Receive more stock with a purchase and enter them there, or add them in the item's serial register."));

        // The item-level list was already refused above, so it is cleared in this copy of the
        // input; only entries on new variants still go through the shared opening-serial check.
        var openingTrace = CheckOpeningSerials(input with { OpeningSerials = null });
        if (openingTrace.IsFailure) return Result.Failure<ProductDto>(openingTrace.Error!);

        // The unit-change rule belongs on the server too: the editor disables the
        // control for items that already moved, but an API caller bypasses the UI.
        if (p.BaseUnitId != input.BaseUnitId && await IsBaseUnitLockedAsync(p.Id, ct))
            return Result.Failure<ProductDto>(new Error(ErrorKind.Validation,
                "This item already has stock history, so its base unit can't change. Add a bigger pack or a loose unit instead.",
                new Dictionary<string, object?> { ["code"] = "product.base_unit_locked" }));

        // Promote-to-service — a service can't carry stock. Checked on QtyBase so any
        // nonzero line blocks.
        if (input.IsService && !p.IsService)
        {
            // This is a read-only existence query, so no balance rows are tracked into the save
            // below.
            var hasStock = await _db.StockBalances.AsNoTracking().AnyAsync(b => b.ProductId == p.Id && b.QtyBase != 0, ct);
            if (hasStock) return Result.Failure<ProductDto>(new Error(ErrorKind.Validation,
                "This item still has stock, so it can't become a service. Sell or write off the stock first, or add the service as a new item.",
                new Dictionary<string, object?> { ["code"] = "product.service_has_stock" }));
        }

        p.Name = input.Name.Trim();
        p.Description = input.Description;
        p.CategoryId = input.CategoryId;
        p.BrandId = input.BrandId;
        p.BaseUnitId = input.BaseUnitId;
        p.TaxCodeId = input.TaxCodeId;
        p.MrpPrice = input.MrpPrice;
        p.SalePrice = input.SalePrice;
        p.WholesalePrice = input.WholesalePrice;
        p.MinSellPrice = input.MinSellPrice;
        p.CostPrice = input.CostPrice;
        p.SecondaryUnitId = input.SecondaryUnitId;
        // The factor is meaningless without a secondary unit, so it is stored as 0.
        p.SecondaryUnitFactor = input.SecondaryUnitId is null ? 0 : input.SecondaryUnitFactor;
        // When the pair's price is included, the stored loose price is derived from it;
        // otherwise the stored one stays. No secondary unit clears it.
        p.SecondarySalePrice = input.SecondaryUnitId is null ? null
            : input.SecondaryPriceIncluded ? LoosePrice(input.SecondarySalePrice, input.SecondaryUnitFactor)
            : p.SecondarySalePrice;
        p.ReorderLevel = input.ReorderLevel;
        p.MinWholesaleQty = input.MinWholesaleQty;
        // Tracking flags are forced off for a service, whatever the caller sent.
        p.IsBatchTracked = !input.IsService && input.IsBatchTracked;
        p.TracksExpiry = !input.IsService && input.TracksExpiry;
        p.IsSerialTracked = !input.IsService && input.IsSerialTracked;
        p.IsService = input.IsService;
        p.IsActive = input.IsActive;
        // Shelf spot.
        p.Location = input.Location;
        // Fit tags — null = caller didn't send the key (legacy save). Present (even an
        // empty list) = the editor's array is authoritative.
        if (input.Fits != null) p.Fits = CleanFits(input.Fits);
        // IMEI label — only a caller that sent the key changes it.
        if (input.SerialLabel != null) p.SerialLabel = CleanLabel(input.SerialLabel);
        // IMEI 2 label — same null-means-not-sent rule.
        if (input.Serial2Label != null) p.Serial2Label = CleanLabel(input.Serial2Label);
        // Scale code — null means the caller didn't send the key.
        if (input.ScaleCode != null) p.ScaleCode = scaleCode;
        // Warranty terms, resolved to persistence form (flat/forever carry no duration).
        p.WarrantyUnit = input.WarrantyUnit is (WarrantyUnit.Days or WarrantyUnit.Months or WarrantyUnit.Years)
                         && input.WarrantyDuration <= 0 ? WarrantyUnit.None : input.WarrantyUnit;
        // Flat and forever terms, and None, always store a duration of 0.
        p.WarrantyDuration = input.WarrantyUnit is WarrantyUnit.Days or WarrantyUnit.Months or WarrantyUnit.Years
                             ? Math.Max(0, input.WarrantyDuration) : 0;
        // Container — product + value move together; clearing the product drops the value.
        p.ContainerProductId = input.ContainerProductId;
        // A negative value is stored as 0. For example, -5 with a container gives 0.
        p.ContainerValue = input.ContainerProductId is null ? 0 : Math.Max(0, input.ContainerValue);
        // A service is never a container.
        p.IsContainer = (input.IsContainer ?? p.IsContainer) && !input.IsService;
        // The prepaid-sessions bit moves only when the caller sent the key (like
        // IsActive): a save from the legacy shape leaves it alone rather than
        // silently turning a pack item into a stock item.
        if (input.IsPack is { } wantsPack)
        {
            // Only switching an existing pack off is blocked by sold packs. Turning the bit on, or
            // leaving it on, skips the query.
            if (!wantsPack && p.IsPack &&
                await _db.CustomerPacks.AsNoTracking().AnyAsync(c => c.PackProductId == p.Id, ct))
                return Result.Failure<ProductDto>(Error.Validation(
                    "Packs have already been sold from this item, so it can't stop being a pack. Switch it off in the till instead (untick Active)."));

            // If a non-service asks to be a pack, it ends up not a pack, and its session, validity
            // and covers terms are cleared.
            p.IsPack = wantsPack && input.IsService; // a pack is always a service
            p.PackSessions = p.IsPack ? input.PackSessions : null;
            p.PackValidDays = p.IsPack ? input.PackValidDays : null;
            p.PackCoversProductId = p.IsPack ? input.PackCoversProductId : null;
        }
        // Key not sent, but a pack item is turned into a stock item: its pack terms
        // go — unless packs were already sold from it.
        else if (!input.IsService && p.IsPack)
        {
            if (await _db.CustomerPacks.AsNoTracking().AnyAsync(c => c.PackProductId == p.Id, ct))
                return Result.Failure<ProductDto>(Error.Validation(
                    "Packs have already been sold from this item, so it can't become a stock item."));
            p.IsPack = false;
            p.PackSessions = null;
            p.PackValidDays = null;
            p.PackCoversProductId = null;
        }
        // Follow-up reminder — null (key not sent) leaves it alone, like the prepaid
        // bit above. No reminder days clears the label with them; a label alone only
        // changes while a reminder is set.
        if (input.FollowUpDays is { } followUpDays)
        {
            // Zero or negative days clear both the reminder and its label. For example, 0 gives
            // null and null, while 30 with "Service" keeps 30 and "Service".
            p.FollowUpDays = followUpDays > 0 ? followUpDays : null;
            p.FollowUpLabel = followUpDays > 0 && !string.IsNullOrWhiteSpace(input.FollowUpLabel)
                              ? input.FollowUpLabel.Trim() : null;
        }
        else if (input.FollowUpLabel != null && p.FollowUpDays is not null)
        {
            // This is reached only when the days key was not sent and a reminder already exists. A
            // blank label clears it.
            p.FollowUpLabel = string.IsNullOrWhiteSpace(input.FollowUpLabel) ? null : input.FollowUpLabel.Trim();
        }
        if (input.ImageUrl != null) p.ImageUrl = input.ImageUrl;
        // The barcode — only a non-blank value replaces it.
        if (!string.IsNullOrWhiteSpace(input.Sku)) p.Sku = input.Sku.Trim();

        // Opening stock for variants is collected while syncing them and posted after the save.
        var openingLines = new List<(Guid Id, decimal Qty, Guid? Vendor, decimal Cost, DateOnly? Expiry, IReadOnlyList<string>? Serials)>();
        var syncVariants = await SaveVariantsAsync(p, input, openingLines, ct);
        if (syncVariants.IsFailure) return Result.Failure<ProductDto>(syncVariants.Error!);

        var syncPackUnits = await SyncPackUnitsAsync(p, input.PackUnits, ct);
        if (syncPackUnits.IsFailure) return Result.Failure<ProductDto>(syncPackUnits.Error!);

        // Rates are replaced only when the key was sent. A write failure returns before the save,
        // so the card is left untouched.
        if (input.TradeCostRates is { } ratesOut)
        {
            var r = TradeCostRateJson.Write(ratesOut);
            if (r.IsFailure) return Result.Failure<ProductDto>(r.Error!);
            p.TradeCostRatesJson = r.Value;
        }
        // This single save has to come before the adjustments, because the opening lines refer to
        // variants that may only have been created during the sync. Any failure returned before
        // this point leaves nothing persisted.
        await _db.SaveChangesAsync(ct);

        // The opening-stock adjustments run only after the card itself is saved.
        if (openingLines.Count > 0)
        {
            // The posting date comes from the business clock, not the server's own date.
            var today = (await BusinessClock.TodayAsync(_db, ct)).Date;
            foreach (var (vid, qty, vendor, cost, expiry, serials) in openingLines)
            {
                // One adjustment per variant line, each posted on its own. The card, variants and
                // pack units are already saved by then, so a failure here returns an error while
                // those changes stay saved, along with any adjustments posted before it.
                var added = await _adjustments.CreateAsync(new CreateAdjustment(
                    vendor, today, AdjustmentReason.Opening,
                    [new AdjustmentLineInput(p.Id, vid, null, qty, cost,
                        p.TracksExpiry ? expiry : null, null, null,
                        null, serials)],
                    "Opening stock", null), ct);
                if (added.IsFailure) return Result.Failure<ProductDto>(added.Error!);
            }
        }
        // The product is reloaded so the result reflects the saved card plus any posted opening
        // stock.
        return await GetAsync(p.Id, ct);
    }
}
