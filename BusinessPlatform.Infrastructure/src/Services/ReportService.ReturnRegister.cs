/*
 * Builds a register of sales or purchase returns dated within an inclusive range, with totals over
 * the confirmed ones. Both branches run the same query shape against different return sets, after
 * ScopeBranchAsync has been awaited.
 */
using BusinessPlatform.Domain.Enums;
using System.Linq.Expressions;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    public async Task<ReturnRegisterReport> ReturnRegisterAsync(bool sales, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Awaited before the queries, which read _branch.
        await ScopeBranchAsync(ct);

        List<ReturnRegisterRow> rows;
        // Both queries filter out other branches unless _branch is null, which means all branches.
        // The inner join drops any return whose PartyId has no matching party row. If from is
        // later than to, the result is no rows and zero totals.
        if (sales)
        {
            rows = await _db.SalesReturns.AsNoTracking()
                .Where(x => _branch == null || x.BranchId == _branch)
                .Join(_db.PartiesForDocuments.AsNoTracking(), r => r.PartyId, p => p.Id, (r, p) => new { r, p })
                .Where(x => x.r.Date >= from && x.r.Date <= to)
                .OrderBy(x => x.r.Date).ThenBy(x => x.r.Number)
                .Select(x => new ReturnRegisterRow(x.r.Id, x.r.Date, x.r.Number, x.p.Name, x.r.SubTotal, x.r.TaxTotal, x.r.GrandTotal,
                    x.r.Status.ToString(), x.r.CreatedAtUtc, x.r.Lines.Sum(l => l.ContainerQty * l.ContainerValue)))
                .ToListAsync(ct);
        }
        else
        {
            rows = await _db.PurchaseReturns.AsNoTracking()
                .Where(x => _branch == null || x.BranchId == _branch)
                .Join(_db.PartiesForDocuments.AsNoTracking(), r => r.PartyId, p => p.Id, (r, p) => new { r, p })
                .Where(x => x.r.Date >= from && x.r.Date <= to)
                .OrderBy(x => x.r.Date).ThenBy(x => x.r.Number)
                .Select(x => new ReturnRegisterRow(x.r.Id, x.r.Date, x.r.Number, x.p.Name, x.r.SubTotal, x.r.TaxTotal, x.r.GrandTotal,
                    x.r.Status.ToString(), x.r.CreatedAtUtc, x.r.Lines.Sum(l => l.ContainerQty * l.ContainerValue)))
                .ToListAsync(ct);
        }

        // Rows in any other status stay in the listing but are left out of every total. The match
        // is on the status name, because each row carries Status as a string.
        var posted = rows.Where(r => r.Status == DocumentStatus.Confirmed.ToString()).ToList();
        return new ReturnRegisterReport(from, to, rows,
            posted.Sum(r => r.SubTotal), posted.Sum(r => r.Tax), posted.Sum(r => r.GrandTotal), posted.Sum(r => r.Containers));
    }
}
