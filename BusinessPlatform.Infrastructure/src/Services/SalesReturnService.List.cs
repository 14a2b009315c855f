/*
 * Returns one page of sales returns with party names, scoped by the current branch context and an
 * optional date range, along with the total count of matching rows.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using Microsoft.EntityFrameworkCore;
namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SalesReturnService : ISalesReturnService
{
    public async Task<PagedResult<SalesReturnDto>> ListAsync(PageRequest page, CancellationToken ct)
    {
        var b = await _branch.GetAsync(ct);
        var branch = b.FilterBranchId;
        var van = b.IsVanSeller;
        // When a van seller has no van, the warehouse filter compares against Guid.Empty.
        var vanWh = b.Van?.WarehouseId ?? Guid.Empty;
        // A null branch id means no branch filter; the inner join drops returns whose party has no
        // row in PartiesForDocuments.
        var q = _db.SalesReturns.AsNoTracking()
            .Where(bx => branch == null || bx.BranchId == branch)
            .Where(r => !van || r.WarehouseId == vanWh)
            .Join(_db.PartiesForDocuments.AsNoTracking(), r => r.PartyId, p => p.Id,
                (r, p) => new { r, p.Name });
        // Both date bounds are inclusive.
        if (page.From is { } from)
            q = q.Where(x => x.r.Date >= from);
        if (page.To is { } to)
            q = q.Where(x => x.r.Date <= to);
        // Counted before ordering and paging, so the total covers every filtered row.
        var total = await q.CountAsync(ct);
        // Number breaks ties within a date, so rows keep a fixed order across pages.
        var items = await q
            .OrderByDescending(x => x.r.Date).ThenByDescending(x => x.r.Number)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .Select(x => new SalesReturnDto(x.r.Id, x.r.Number, x.r.PartyId, x.Name, x.r.Date,
                x.r.SubTotal, x.r.TaxTotal, x.r.GrandTotal, x.r.CogsTotal,
                null, null, null, null, 0m, 0m, 0m, 0m, x.r.Status))
            .ToListAsync(ct);
        return new PagedResult<SalesReturnDto>(items, total, page.NormalizedPage, page.NormalizedSize);
    }
}
