/*
 * Builds a sales-by-channel report for an inclusive date range, grouping non-cancelled invoices by
 * channel in one database query and loading the channel details in a second. Per-channel
 * commission and net figures are then computed in memory and summed into the report totals.
 */
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Application.Security;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Read-only analytics, scoped to the current branch.</summary>
public sealed partial class ReportService : IReportService
{
    public async Task<SalesByChannelReport> SalesByChannelAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Awaited before the query, which reads _branch; a null _branch disables the branch
        // filter.
        await ScopeBranchAsync(ct);
        // Sales excludes reimbursable and consignment amounts, and invoices with no channel form a
        // single null-key group.
        var groups = await _db.SalesInvoices.AsNoTracking()
            .Where(x => (_branch == null || x.BranchId == _branch) && x.Status != DocumentStatus.Cancelled && x.Date >= from && x.Date <= to)
            .GroupBy(i => i.SalesChannelId)
            .Select(g => new { ChannelId = g.Key, Orders = g.Count(), Sales = g.Sum(x => x.GrandTotal - x.ReimbursableTotal - x.ConsignmentTotal), Received = g.Sum(x => x.PaidAmount) })
            .ToListAsync(ct);
        // A query with no channel ids is skipped, leaving an empty lookup.
        var ids = groups.Where(g => g.ChannelId.HasValue).Select(g => g.ChannelId!.Value).Distinct().ToList();
        Dictionary<Guid, (string Name, bool IsOnline, decimal Pct)> channels = ids.Count == 0 ? new() : await _db.SalesChannels.AsNoTracking()
            .Where(c => ids.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => (c.Name, c.IsOnline, c.CommissionPercent), ct);
        var rows = new List<SalesChannelRow>(groups.Count);
        decimal tSales = 0, tOnline = 0, tOffline = 0, tComm = 0;
        int tOrders = 0;
        foreach (var g in groups)
        {
            // A null or unknown channel becomes "Unassigned", offline, with zero commission.
            var (name, online, pct) = g.ChannelId.HasValue && channels.TryGetValue(g.ChannelId.Value, out var c) ? c : ("Unassigned", false, 0m);
            // Sales 1234.50 at 2.5% gives 30.8625, rounded to 30.86.
            var comm = Math.Round(g.Sales * pct / 100m, 2, MidpointRounding.AwayFromZero);
            rows.Add(new SalesChannelRow(g.ChannelId, name, online, g.Orders, g.Sales, g.Received, pct, comm, g.Sales - comm));
            tSales += g.Sales; tOrders += g.Orders; tComm += comm;
            // Unassigned sales count toward the offline total.
            if (online) tOnline += g.Sales; else tOffline += g.Sales;
        }
        // Sorting happens after the totals, so it only orders the rows.
        rows = rows.OrderByDescending(r => r.Sales).ToList();
        return new SalesByChannelReport(from, to, rows, tOrders, tSales, tOnline, tOffline, tComm, tSales - tComm);
    }
}
