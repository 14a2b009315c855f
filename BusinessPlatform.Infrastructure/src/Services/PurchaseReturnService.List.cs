/*
 * Lists purchase returns one page at a time, limited to the current branch filter and an optional
 * date range, joined to party names, newest first, with the total count taken before paging.
 */
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PurchaseReturnService : IPurchaseReturnService
{
    public async Task<PagedResult<PurchaseReturnDto>> ListAsync(PageRequest page, CancellationToken ct)
    {
        var branch = (await _branch.GetAsync(ct)).FilterBranchId;

        // A null branch filter keeps every branch; the inner join drops any return whose party has
        // no matching row.
        var query = _db.PurchaseReturns.AsNoTracking()
            .Where(x => branch == null || x.BranchId == branch)
            .Join(_db.PartiesForDocuments.AsNoTracking(), r => r.PartyId, p => p.Id, (r, p) => new { r, p.Name });

        // Both date bounds are inclusive and apply only when set.
        if (page.From is { } from) query = query.Where(x => x.r.Date >= from);
        if (page.To is { } to) query = query.Where(x => x.r.Date <= to);

        // Counted before Skip/Take, so total covers every matching row.
        var total = await query.CountAsync(ct);
        // Number breaks ties within a date, keeping page order stable.
        var rows = await query.OrderByDescending(x => x.r.Date).ThenByDescending(x => x.r.Number)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .Select(x => new PurchaseReturnDto(
                x.r.Id, x.r.Number, x.r.PartyId, x.Name, x.r.Date,
                x.r.SubTotal, x.r.TaxTotal, x.r.GrandTotal,
                0, 0, 0, 0, x.r.Status))
            .ToListAsync(ct);

        return new PagedResult<PurchaseReturnDto>(rows, total, page.NormalizedPage, page.NormalizedSize);
    }
}
