using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Expiry dates on a product's stock, for the goods that go off.
///
/// On stock rather than on the product: two batches of the same item can be a
/// fortnight apart, and the one going off tomorrow is the one that has to be
/// sold first. A layer with no date is one that does not expire.
///
/// Writes straight onto the balances. Setting a date is a fix-up of a movement
/// that has already been posted, not a new one, so it does not belong in the
/// ledger and it is not audited change by change.
/// </summary>
public sealed class StockExpiryService : IStockExpiryService
{
    private readonly AppDbContext _db;
    private readonly IBranchAccess _branch;

    public StockExpiryService(AppDbContext db, IBranchAccess branch)
    {
        _db = db;
        _branch = branch;
    }

    public async Task<Result<IReadOnlyList<ExpiryLayerDto>>> ListAsync(Guid productId, CancellationToken ct)
    {
        // Days left are counted from the business's own today, not the server's date.
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);

        var rows = await _db.StockBalances.AsNoTracking()
            .Where(s => s.ProductId == productId && s.QtyBase > 0)
            .Select(s => new { s.Id, s.ProductId, s.VariantId, s.WarehouseId, s.BatchNo, s.ReceivedOn, s.ExpiryDate, s.QtyBase })
            .ToListAsync(ct);
        if (rows.Count == 0) return Result.Success<IReadOnlyList<ExpiryLayerDto>>(Array.Empty<ExpiryLayerDto>());

        var whIds = rows.Select(r => r.WarehouseId).Distinct().ToArray();
        var whNames = await _db.Warehouses.AsNoTracking()
            .Where(x => whIds.Contains(x.Id)).Select(x => new { x.Id, x.Name }).ToDictionaryAsync(x => x.Id, x => x.Name, ct);

        var variantIds = rows.Where(r => r.VariantId != null).Select(r => r.VariantId!.Value).Distinct().ToArray();
        // Skip the query when every layer has no variant.
        var variantNames = variantIds.Length == 0 ? new Dictionary<Guid, string?>()
            : await _db.ProductVariants.AsNoTracking()
                .Where(v => variantIds.Contains(v.Id)).Select(v => new { v.Id, v.VariantName }).ToDictionaryAsync(v => v.Id, v => v.VariantName, ct);

        return Result.Success<IReadOnlyList<ExpiryLayerDto>>(rows
            .OrderBy(r => r.ExpiryDate ?? DateOnly.MaxValue)
            .ThenBy(r => r.BatchNo)
            .Select(r => new ExpiryLayerDto(
                r.Id, r.VariantId, r.VariantId is null ? null : variantNames.GetValueOrDefault(r.VariantId.Value),
                r.WarehouseId, whNames.GetValueOrDefault(r.WarehouseId),
                r.BatchNo ?? "", r.ExpiryDate, r.QtyBase,
                r.ExpiryDate == null ? null : r.ExpiryDate.Value.DayNumber - today.DayNumber,
                r.ReceivedOn))
            .ToArray());
    }

    // ── write ─────────────────────────────────────────────────────

    public async Task<Result<ExpiryLayerDto>> SetAsync(Guid layerId, DateOnly? expiryDate, CancellationToken ct)
    {
        var layer = await _db.StockBalances.AsNoTracking()
            .Where(s => s.Id == layerId)
            .Select(s => new { s.Id, s.ProductId, s.VariantId, s.WarehouseId, s.BatchNo, s.ReceivedOn, s.QtyBase })
            .FirstOrDefaultAsync(ct);
        if (layer == null) return Error.NotFound("That stock was not found.");
        // Layers sold down to zero are not listed, so a date set on one would never be shown.
        if (layer.QtyBase <= 0) return Error.Conflict("That stock is no longer on hand.");

        var p = await _db.Products.AsNoTracking()
            .Where(x => x.Id == layer.ProductId)
            .Select(x => new { x.TracksExpiry, x.IsService })
            .FirstOrDefaultAsync(ct);
        if (p == null) return Error.NotFound("Product not found.");
        // Services hold no perishable stock. A product must opt into expiry tracking before any of
        // its layers can take a date.
        if (p.IsService || !p.TracksExpiry)
            return Error.Validation("Turn on expiry tracking for this product first, then set the date.");

        // The layer is somebody else's if it is in another branch's store.
        var branch = await _branch.ForWarehouseAsync(layer.WarehouseId, ct);
        if (branch.IsFailure) return branch.Error;

        // A real date only. A best-before in the year 9999 is a slip of the
        // keyboard, not a date.
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        // A null date clears the expiry and skips this check. With today in 2025, the latest date
        // accepted is in 2055.
        if (expiryDate is { } d && (d.Year < 2000 || d > today.AddYears(30)))
            return Error.Validation("That expiry date does not look right. Check the year.");

        // The whole batch carries it. Selling part of it then leaves the rest with
        // a date, which is what a batch means: it expires together. Stock with no
        // batch number is only this layer.
        var batch = layer.BatchNo ?? "";
        // Same batch means same product, variant, batch number and receipt date, in any warehouse.
        // Only the branch of the requested layer's warehouse was checked, so rows elsewhere change
        // too. An empty batch number matches nothing beyond the requested layer itself.
        var rows = await _db.StockBalances
            .Where(s => s.Id == layer.Id
                || (batch != ""
                    && s.ProductId == layer.ProductId
                    && s.VariantId == layer.VariantId
                    && s.BatchNo == batch
                    && s.ReceivedOn == layer.ReceivedOn))
            .ToListAsync(ct);

        foreach (var row in rows)
            row.ExpiryDate = expiryDate;

        // A concurrency conflict means a row changed since it was read. Nothing is saved, because
        // all rows go in one SaveChanges.
        try { await _db.SaveChangesAsync(ct); }
        catch (DbUpdateConcurrencyException)
        {
            return Error.Conflict("This stock changed while the date was being saved. Try again.");
        }

        // Echo the saved row so the page does not refetch the product's whole list.
        var listed = await ListAsync(layer.ProductId, ct);
        if (listed.IsFailure) return listed.Error;
        var shown = listed.Value.FirstOrDefault(l => l.Id == layer.Id);
        // The layer can be missing here if it was sold to zero between the save and this read.
        return shown != null ? Result.Success(shown) : Error.NotFound("That stock is no longer on hand.");
    }
}
