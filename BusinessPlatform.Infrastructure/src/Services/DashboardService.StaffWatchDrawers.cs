/*
 * Builds two dashboard reports, limited to branch _branch when set and covering all branches when
 * it is null: a 30-day staff view of discounted sales, returns and latest cash-drawer amounts per
 * user, and a per-party summary of incoming payments. Each query runs through
 * Tenancy.PinnedBranch.CompeteAsync, which supplies the db and token. Display names come from a
 * separate service scope created from people.
 */
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class DashboardService : IDashboardService
{
    /// <summary>
    /// When withDrawers is false, the drawer query is skipped and the drawer report is an empty
    /// list.
    /// </summary>
    public Task<StaffWatch> GetStaffWatchAsync(bool withDrawers, CancellationToken ct = default)
    {
        // The window runs from the local Tashkent date 30 days ago through today, inclusive at
        // both ends, so it covers 31 calendar days.
        var from = Tashkent.ToLocalDate(DateTime.UtcNow).AddDays(-30);
        var to = Tashkent.ToLocalDate(DateTime.UtcNow);
        return Load(ct);

        async Task<StaffWatch> Load(CancellationToken c)
        {
            // Only non-draft, non-cancelled invoices with a positive DiscountTotal count. They are
            // grouped by creator, giving each user's invoice count and total discount given.
            var salesTask = Tenancy.PinnedBranch.CompeteAsync((db, cc) => db.SalesInvoices.AsNoTracking()
                .Where(x => _branch == null || x.BranchId == _branch)
                .Where(i => i.Date >= from && i.Date <= to && i.Status != DocumentStatus.Cancelled
                    && i.Status != DocumentStatus.Draft && i.DiscountTotal > 0)
                .GroupBy(i => i.CreatedByUserId)
                .Select(g => new UserSum(g.Key, g.Count(), g.Sum(x => x.DiscountTotal)))
                .ToListAsync(cc), c);
            // Each return adds GoodsTotal when it is positive and GrandTotal otherwise. For
            // example, GoodsTotal 0 with GrandTotal 50 adds 50.
            var returnsTask = Tenancy.PinnedBranch.CompeteAsync((db, cc) => db.SalesReturns.AsNoTracking()
                .Where(x => _branch == null || x.BranchId == _branch)
                .Where(r => r.Date >= from && r.Date <= to && r.Status != DocumentStatus.Cancelled)
                .GroupBy(r => r.CreatedByUserId)
                .Select(g => new UserSum(g.Key, g.Count(),
                    g.Sum(x => x.GoodsTotal > 0 ? x.GoodsTotal : x.GrandTotal)))
                .ToListAsync(cc), c);
            // Per UpdatedBy user, this takes the latest drawer date and the CashAmount of the
            // newest drawer, with same-date ties going to the highest Id. Rows with a null
            // UpdatedBy are excluded, so d.UserId!.Value below has a value.
            var drawersTask = withDrawers
                ? Tenancy.PinnedBranch.CompeteAsync((db, cc) => db.CashDrawers.AsNoTracking()
                    .Where(d => _branch == null || d.BranchId == _branch)
                    .Where(d => d.Date >= from && d.Date <= to && d.Status != DocumentStatus.Cancelled && d.UpdatedBy != null)
                    .GroupBy(d => d.UpdatedBy)
                    .Select(g => new UserDrawer(g.Key, g.Max(x => x.Date), g.OrderByDescending(x => x.Date)
                        .ThenByDescending(x => x.Id).Select(x => x.CashAmount).First()))
                    .ToListAsync(cc), c)
                : Task.FromResult(new List<UserDrawer>());

            // All three tasks are created before the first await, so their queries can overlap;
            // the awaits only collect the results.
            var sales = await salesTask;
            var returns = await returnsTask;
            var drawers = await drawersTask;

            using var scope = people.CreateScope();
            var scoped = scope.ServiceProvider;
            // Names are looked up only for drawer users; the sales and returns reports carry user
            // ids alone.
            var names = await scoped.GetRequiredService<IPartyService>().NamesAsync(drawers.Select(d => d.UserId), c);

            static StaffReport Map(UserSum s) => new(s.UserId, s.Count, s.Total);
            return new(
                sales.Select(Map).ToList(),
                returns.Select(Map).ToList(),
                drawers
                    .Select(d => new DrawerReport(d.UserId, names.GetValueOrDefault(d.UserId!.Value),
                        d.LastDate, d.LastAmount))
                    .OrderByDescending(d => d.LastDate)
                    .ToList());
        }
    }

    public async Task<IReadOnlyList<ReceivedRow>> GetReceivedAsync(DateOnly from, DateOnly? asOf = null,
        CancellationToken ct = default)
    {
        // Without asOf, the range ends at today's local Tashkent date, and both ends are
        // inclusive.
        var now = DateOnly.FromDateTime(Tashkent.ToLocal(DateTime.UtcNow));
        var end = asOf ?? now;
        // Counts only incoming (From), non-cancelled payments that have a party. They are grouped
        // per party into total amount, receipt count and latest payment date.
        var rows = await Tenancy.PinnedBranch.CompeteAsync((db, cc) => db.Payments.AsNoTracking()
            .Where(p => _branch == null || p.BranchId == _branch)
            .Where(p => p.Direction == PaymentDirection.From && p.Status != DocumentStatus.Cancelled
                && p.PartyId != null && p.Date >= from && p.Date <= end)
            .GroupBy(p => p.PartyId!.Value)
            .Select(g => new
            {
                PartyId = g.Key,
                Amount = g.Sum(p => p.Amount),
                Receipts = g.Count(),
                Last = g.Max(p => p.Date),
            })
            .ToListAsync(cc), ct);
        // With no payments, the name lookup is skipped.
        if (rows.Count == 0) return [];

        var ids = rows.Select(r => r.PartyId).ToList();
        // Parties of kind Staff are left out of the name map.
        var names = await people.CreateScope().Use(scope => Cross.Read(scope.ServiceProvider, async (db, cc) =>
            await db.PartiesForDocuments.AsNoTracking()
                .Where(p => ids.Contains(p.Id) && p.Kind != PartyKind.Staff)
                .Select(p => new { p.Id, p.Name })
                .ToDictionaryAsync(p => p.Id, p => p.Name, cc), ct));
        // Rows whose party is staff or missing from the map are dropped, so names[p.PartyId]
        // always finds its key.
        return rows.Where(p => names.ContainsKey(p.PartyId))
            .Select(p => new ReceivedRow(p.PartyId, names[p.PartyId], p.Amount, p.Receipts, p.Last))
            .ToList();
    }
}
