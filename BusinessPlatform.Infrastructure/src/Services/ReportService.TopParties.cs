/*
 * Builds a per-party volume report over either sales invoices or purchases in an inclusive date
 * range, skipping cancelled documents. Counts and sums are grouped by party in the database, then
 * joined in memory to every party's name and phone, sorted by total descending and wrapped with
 * overall total and due sums.
 */
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    public async Task<TopPartiesReport> TopPartiesAsync(bool customers, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Runs before the queries, which read _branch; a null _branch applies no branch filter.
        await this.ScopeBranchAsync(ct);

        // For sales, Total leaves out ReimbursableTotal and Due also deducts RewardRedeemed; e.g.
        // GrandTotal 100, Reimbursable 10, Paid 60, Reward 5, ReturnSettled 5 gives Total 90, Due
        // 30.
        var rows = customers
            ? (await this._db.SalesInvoices.AsNoTracking()
                .Where(x => this._branch == null || x.BranchId == this._branch)
                .Where(i => i.Date >= from && i.Date <= to && i.Status != DocumentStatus.Cancelled)
                .GroupBy(i => i.PartyId)
                .Select(g => new { PartyId = g.Key, Count = g.Count(),
                    Total = g.Sum(x => x.GrandTotal - x.ReimbursableTotal),
                    Paid = g.Sum(x => x.PaidAmount),
                    Due = g.Sum(x => x.GrandTotal - x.PaidAmount - x.RewardRedeemed - x.ReturnSettled) })
                .ToListAsync(ct)).Select(r => (r.PartyId, r.Count, r.Total, r.Paid, r.Due)).ToList()
            : (await this._db.Purchases.AsNoTracking()
                .Where(x => this._branch == null || x.BranchId == this._branch)
                .Where(p => p.Date >= from && p.Date <= to && p.Status != DocumentStatus.Cancelled)
                .GroupBy(p => p.PartyId)
                .Select(g => new { PartyId = g.Key, Count = g.Count(),
                    Total = g.Sum(x => x.GrandTotal), Paid = g.Sum(x => x.PaidAmount),
                    Due = g.Sum(x => x.GrandTotal - x.PaidAmount - x.ReturnSettled) })
                .ToListAsync(ct)).Select(r => (r.PartyId, r.Count, r.Total, r.Paid, r.Due)).ToList();

        // Loads all parties, not only those in rows, keyed by Id for the lookup below.
        var info = await this._db.Parties.AsNoTracking()
            .Select(p => new { p.Id, p.Name, p.Phone })
            .ToDictionaryAsync(p => p.Id, p => (p.Name, p.Phone), ct);

        // A party missing from info gets an empty name and a default phone.
        var result = rows.Select(r => new PartyVolumeRow(r.PartyId,
            info.TryGetValue(r.PartyId, out var pi) ? pi.Name : "", pi.Phone,
            r.Count, r.Total, r.Paid, r.Due)).OrderByDescending(r => r.Total).ToList();

        // Overall sums are taken over the sorted rows.
        return new TopPartiesReport(from, to, customers, result,
            result.Sum(r => r.Total), result.Sum(r => r.Due));
    }
}
