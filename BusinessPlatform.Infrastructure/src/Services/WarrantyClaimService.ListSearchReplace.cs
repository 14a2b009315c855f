/*
 * Reads and updates warranty claims for the partial WarrantyClaimService through the db context.
 * The list and search queries skip soft-deleted rows by their DeletedAtUtc stamp. ListAsync
 * narrows claims by optional filters and returns one sorted page. SearchCustomerForWarrantyAsync
 * matches claim numbers or customer names, then adds pickup, product and serial data to up to 50
 * hits, fetching each kind in bulk by lot id. ReplaceFromStockAsync works only on pending claims:
 * it settles a unit cost, issues one unit through di, and only after that succeeds records the
 * replacement lot, product, title and serial on the loaded claim.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

internal sealed partial class WarrantyClaimService : IWarrantyClaimService
{
    /// <summary>
    /// Every filter is optional and they combine with AND, so an empty query pages all live claims.
    /// </summary>
    public async Task<PagedResult<WarrantyClaimListItem>> ListAsync(WarrantyClaimQuery query, CancellationToken ct)
    {
        IQueryable<WarrantyClaim> q = db.WarrantyClaims.AsNoTracking().Where(w => w.DeletedAtUtc == null);
        if (query.Status is { Length: > 0 })
        {
            // The status is upper-cased with the invariant culture before an exact comparison, so
            // "pending" is sent as "PENDING"; a null or empty status skips this filter.
            var s = query.Status.ToUpperInvariant();
            q = q.Where(w => w.Status == s);
        }
        if (query.CustomerId is Guid cust)                         q = q.Where(w => w.CustomerId == cust);
        if (query.ProductLotId is Guid lot)                        q = q.Where(w => w.ProductLotId == lot);
        if (query.ReplacementLotId is Guid repl)                   q = q.Where(w => w.ReplacementLotId == repl);
        if (query.SaleId is Guid sale)                             q = q.Where(w => w.SaleId == sale);
        if (query.WarrantyClaimTypeLabelId is Guid wct)            q = q.Where(w => w.WarrantyClaimTypeLabelId == wct);
        if (query.SupplierReturnId is Guid ret)                    q = q.Where(w => w.SupplierReturnId == ret);
        if (query.StockIssueId is Guid iss)                        q = q.Where(w => w.StockIssueId == iss);
        // From and To are both inclusive bounds on ReportedDate.
        if (query.From is { } f)                                   q = q.Where(w => w.ReportedDate >= f);
        if (query.To is { } t)                                     q = q.Where(w => w.ReportedDate <= t);
        // Sorting by date and then by number gives claims that share a date a fixed order across
        // pages; the projection to list items happens inside ToPagedAsync.
        return await q.OrderBy(w => w.ReportedDate).ThenBy(w => w.Number)
                     .ToPagedAsync(query.Page, query.PageSize, ct, w => new WarrantyClaimListItem(
                        w.Id, w.Number, w.CustomerId, w.ProductLotId, w.ReplacementLotId, w.SaleId,
                        w.WarrantyClaimTypeLabelId, w.SupplierId, w.RescueUserId,
                        w.ReportedDate, w.ReportedTime, w.Status,
                        w.IssueCost, w.RescuedCost,
                        w.SupplierReturnId, w.StockIssueId));
    }

    public async Task<IReadOnlyList<WarrantyLookupItem>> SearchCustomerForWarrantyAsync(string query, CancellationToken ct)
    {
        // Null or whitespace-only input returns an empty list without touching the database.
        var term = (query ?? string.Empty).Trim();
        if (term.Length == 0) return [];
        // The term is wrapped in wildcards and matched with ILike, which ignores case, so "ann"
        // matches a customer named "Joanne".
        var pattern = $"%{term}%";

        // The inner joins drop any claim whose customer or sale is deleted or absent, and only the
        // 50 newest by reported date and time are kept.
        var raw = await db.WarrantyClaims.AsNoTracking()
            .Where(w => w.DeletedAtUtc == null)
            .Join(db.Customers.Where(c => c.DeletedAtUtc == null),
                  w => w.CustomerId, c => c.Id, (w, c) => new { w, c })
            .Join(db.Sales.Where(s => s.DeletedAtUtc == null),
                  x => x.w.SaleId, s => s.Id, (x, s) => new { x.w, x.c, s })
            .Where(x => (x.w.Number != null && EF.Functions.ILike(x.w.Number, pattern)) ||
                        EF.Functions.ILike(x.c.Name, pattern))
            .OrderByDescending(x => x.w.ReportedDate).ThenByDescending(x => x.w.ReportedTime)
            .Take(50)
            .ToListAsync(ct);

        // Collecting the lot ids once lets each lookup below run as a single query instead of one
        // query per hit.
        var lotIds = raw.Select(x => x.w.ProductLotId).ToHashSet();
        // These lookups are keyed by lot id, so at most one live pickup or opening balance per lot
        // is expected; a second row for the same lot would make ToDictionaryAsync throw.
        var pickups = await db.Pickups.AsNoTracking()
            .Where(p => p.DeletedAtUtc == null && lotIds.Contains(p.ProductLotId))
            .ToDictionaryAsync(p => p.ProductLotId, p => p.PickupDate, ct);
        // Opening balances map each lot to its product; unlike the other lookups, they are not
        // filtered on DeletedAtUtc.
        var products = await db.OpeningBalances.AsNoTracking()
            .Where(o => lotIds.Contains(o.ProductLotId))
            .ToDictionaryAsync(o => o.ProductLotId, o => o.ProductId, ct);
        var titles = await db.Products.AsNoTracking()
            .Where(p => p.DeletedAtUtc == null && products.Values.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.DefaultTitle, ct);
        var lotSerials = await db.ProductLots.AsNoTracking()
            .Where(l => l.DeletedAtUtc == null && lotIds.Contains(l.Id))
            .ToDictionaryAsync(l => l.Id, l => l.Number, ct);

        return raw.Select(x =>
        {
            // A lot without an opening balance gets Guid.Empty as its product id and a null title,
            // so the hit is still returned.
            var prodId = products.TryGetValue(x.w.ProductLotId, out var pid) ? pid : Guid.Empty;
            var prodTitle = prodId != Guid.Empty && titles.TryGetValue(prodId, out var pt) ? pt : null;
            return new WarrantyLookupItem(
                x.w.Id,
                Kind:         "claim",
                x.c.Id,
                x.c.Name,
                x.c.Phone,
                x.s.Id,
                x.s.Number,
                x.s.SoldDate,
                pickups.TryGetValue(x.w.ProductLotId, out var pu) ? pu : null,
                x.w.ProductLotId,
                prodId,
                prodTitle,
                lotSerials.TryGetValue(x.w.ProductLotId, out var sn) ? sn : null,
                x.w.IssueCost,
                x.w.Status);
        }).ToArray();
    }

    public async Task<Result<WarrantyClaimDto>> ReplaceFromStockAsync(
        Guid id, ReplaceClaimFromStock input, CancellationToken ct)
    {
        // The claim is loaded with tracking and without the DeletedAtUtc filter that the list
        // methods use, so the replacement fields set below change the tracked entity.
        var c = await db.WarrantyClaims.FirstOrDefaultAsync(w => w.Id == id, ct);
        if (c is null) return Result<WarrantyClaimDto>.Failure(ResultErrorCode.NotFound, "Claim not found.");
        // The status is compared ordinally with WarrantyStatuses.Pending, so any other status
        // returns Conflict before any stock moves.
        if (!string.Equals(c.Status, WarrantyStatuses.Pending, StringComparison.Ordinal))
            return Result<WarrantyClaimDto>.Failure(ResultErrorCode.Conflict, "Only pending claims can be replaced from stock.");

        // Resolve the unit cost: prefer explicit input, fall back to recent stock purchases.
        decimal? cost = input.UnitCost;
        if (cost is null)
        {
            // Recent purchase costs are looked up by the claim's type label, with Guid.Empty
            // passed when the claim has none.
            var unitCosts = await lots.ListRecentPurchaseUnitCostsAsync(
                c.WarrantyClaimTypeLabelId is Guid wct ? wct : Guid.Empty, ct);
            // The first cost returned is used, or the element default when the list is empty.
            cost = unitCosts.FirstOrDefault();
        }

        // Issue one unit of the replacement lot from stock.
        var stockIssueResult = await di.IssueFromLotAsync(
            new BusinessPlatform.Application.Sales.IssueFromLotRequest(
                (DateOnly.FromDateTime(DateTime.UtcNow), TimeOnly.FromDateTime(DateTime.UtcNow)),
                input.SiteId,
                input.LotId,
                1,
                "RELEASE",
                "CLAIM",
                input.WarehouseId,
                cost,
                $"Replacement for warranty claim {c.Number ?? c.Id.ToString()}",
                EmployeeId: null,
                ActorUserId: input.ActorUserId,
                IdempotencyKey: null),
            ct);
        // A failed issue passes its error code and message through, with a fallback message, and
        // leaves the claim as loaded.
        if (!stockIssueResult.IsSuccess)
            return Result<WarrantyClaimDto>.Failure(stockIssueResult.ErrorCode, stockIssueResult.ErrorMessage ?? "Stock issue failed.");

        // Product, title and serial are read for the replacement lot only after the issue
        // succeeds; a lot with no opening balance yields Guid.Empty, which skips the title query
        // and is stored as a null product id.
        var product = await db.OpeningBalances.AsNoTracking().Where(o => o.ProductLotId == input.LotId).Select(o => o.ProductId).FirstOrDefaultAsync(ct);
        var title = product != Guid.Empty
            ? await db.Products.AsNoTracking().Where(p => p.Id == product).Select(p => p.DefaultTitle).FirstOrDefaultAsync(ct)
            : null;
        // A lot that is not found leaves the serial null.
        var serial = await db.ProductLots.AsNoTracking().Where(l => l.Id == input.LotId).Select(l => l.Number).FirstOrDefaultAsync(ct);
        c.ReplacementLotId  = input.LotId;
        c.ReplacementProductId = product == Guid.Empty ? null : product;
        c.ReplacementProductTitle = title;
        c.ReplacementSerialNumber = serial;

        // The DTO is built from the in-memory entity, so it shows the replacement values just
        // assigned, while status and the other fields stay as loaded.
        return Result<WarrantyClaimDto>.Success(new WarrantyClaimDto(
            c.Id, c.Number, c.CustomerId, c.ProductLotId, c.ReplacementLotId, c.SaleId,
            c.WarrantyClaimTypeLabelId, c.SupplierId, c.RescueUserId,
            c.ReportedDate, c.ReportedTime, c.Status,
            c.IssueCost, c.RescuedCost,
            c.SupplierReturnId, c.StockIssueId,
            c.ReplacementProductId, c.ReplacementProductTitle, c.ReplacementSerialNumber));
    }
}
