/*
 * Builds the detail view of one van trip from its sales, the stock received into the van warehouse
 * during the trip and the van's current stock. These are merged per product and variant, given
 * display names, and returned with the cash account balance and the trip's commission and
 * missing-stock settings. A missing trip returns a not-found error before any other query runs.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class VanTripService : IVanTripService
{
    public async Task<Result<VanTripDetailDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var trip = await _db.VanTrips.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id, ct);
        if (trip is null) return Error.NotFound("Trip not found.");

        // The sold quantities are keyed by (ProductId, VariantId) tuples, so they can be merged
        // directly with the stock keys below.
        var sales = await SalesOfAsync(trip, ct);

        /* Loaded = received transfers into the van warehouse: the trip's own load transfer, or any
           transfer created between the trip's start and its settlement (open-ended while unsettled). */
        var loaded = await _db.StockTransfers.AsNoTracking()
            .Join(_db.StockTransferLines.AsNoTracking(),
                t => t.Id, l => l.StockTransferId,
                (t, l) => new { t, l })
            .Where(x => x.t.ToWarehouseId == trip.VanWarehouseId && x.t.Status == TransferStatus.Received
                && (x.t.Id == trip.LoadTransferId
                    || (x.t.CreatedAtUtc >= trip.CreatedAtUtc && (trip.SettledAtUtc == null || x.t.CreatedAtUtc <= trip.SettledAtUtc))))
            .GroupBy(x => new { x.l.ProductId, x.l.VariantId }, x => x.l)
            .Select(g => new { g.Key.ProductId, g.Key.VariantId, Qty = g.Sum(x => x.QtyBase) })
            .ToListAsync(ct);

        // This is the van's current stock, not limited to the trip's time window, summed over all
        // balance rows for each product and variant.
        var inVan = await _db.StockBalances.AsNoTracking()
            .Where(b => b.WarehouseId == trip.VanWarehouseId)
            .GroupBy(b => new { b.ProductId, b.VariantId })
            .Select(g => new { g.Key.ProductId, g.Key.VariantId, Qty = g.Sum(x => x.QtyBase) })
            .ToListAsync(ct);

        // The keys are the union of loaded, sold and in-van pairs. In-van pairs with a zero
        // balance are left out, so an emptied product is listed only if it was loaded or sold.
        var keys = loaded.Select(x => (x.ProductId, x.VariantId)).Concat(sales.Sold.Keys)
            .Concat(inVan.Where(x => x.Qty != 0m).Select(x => (x.ProductId, x.VariantId))).Distinct().ToList();
        var productIds = keys.Select(k => k.ProductId).Distinct().ToList();
        // IgnoreQueryFilters drops the global filters, so the explicit BusinessId check is what
        // keeps lookups to the current business. The unit symbol is null when no unit matches.
        var names = await _db.Products.IgnoreQueryFilters().AsNoTracking()
            .Where(z => z.BusinessId == _db.CurrentBusinessId && productIds.Contains(z.Id))
            .Select(p => new { p.Id, p.Name, Unit = _db.Units.Where(u => u.Id == p.BaseUnitId).Select(u => u.Symbol).FirstOrDefault() })
            .ToDictionaryAsync(x => x.Id, ct);
        var variantIds = keys.Where(k => k.VariantId != null).Select(k => k.VariantId!.Value).ToList();
        var variantNames = await _db.ProductVariants.IgnoreQueryFilters().AsNoTracking()
            .Where(z => z.BusinessId == _db.CurrentBusinessId && variantIds.Contains(z.Id))
            .ToDictionaryAsync(x => x.Id, x => x.VariantName, ct);

        var items = keys.Select(k =>
        {
            var product = names.TryGetValue(k.ProductId, out var info) ? info : null;
            // A product absent from the lookup gets an empty name rather than failing.
            var name = product?.Name ?? (string.Empty);
            var variant = k.VariantId is { } vid && variantNames.TryGetValue(vid, out var vn) ? vn : null;
            // Rounds to three decimals with midpoints away from zero, so 2.3455 becomes 2.346 and
            // -2.3455 becomes -2.346.
            decimal Q(decimal q) => Math.Round(q, 3, MidpointRounding.AwayFromZero);
            // Loaded and in-van quantities are found by a linear scan for each key and default to
            // zero when absent.
            return new VanTripItemDto(k.ProductId, k.VariantId, variant is null ? name : $"{name} — {variant}", product?.Unit ?? "",
                Q(loaded.FirstOrDefault(x => x.ProductId == k.ProductId && x.VariantId == k.VariantId)?.Qty ?? 0m),
                Q(sales.Sold.GetValueOrDefault(k)),
                Q(inVan.FirstOrDefault(x => x.ProductId == k.ProductId && x.VariantId == k.VariantId)?.Qty ?? 0m));
        }).OrderBy(x => x.Name).ToList();

        // Returns 0 when no account matches the trip's cash account.
        var vanBalance = await _db.FinancialAccounts.AsNoTracking().Where(a => a.Id == trip.CashAccountId).Select(a => a.CurrentBalance).FirstOrDefaultAsync(ct);

        return Result.Success(new VanTripDetailDto(await ToDtoAsync(trip, ct), items, sales.Net, sales.Collected, sales.Bills, vanBalance,
            trip.CommissionPercent, trip.Note, trip.MissingValue, trip.MissingMode, trip.CommissionBase, trip.CommissionBasis));
    }
}
