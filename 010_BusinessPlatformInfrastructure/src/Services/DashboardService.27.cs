using BusinessPlatform.Application.Accounting.Parties;
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class DashboardService : BusinessPlatform.Application.Dashboard.IDashboardService
{
    /// <inheritdoc />
    public async Task<StaffWatchDetail> GetStaffWatchDetailAsync(
        Guid userId, DashboardPeriod period, CancellationToken ct = default)
    {
        await ScopeBranchAsync(ct);
        var (from, to) = (period.From, period.To);
        // Period days are taken as calendar days at UTC+6, converted to UTC instants; e.g. From
        // 2024-03-01 starts at 2024-02-29 18:00 UTC.
        var startUtc = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue), TimeSpan.FromHours(6)).ToUniversalTime();
        // End is exclusive: the day after To at UTC+6 midnight, so the whole of the last day is
        // included.
        var endUtc = new DateTimeOffset(to.AddDays(1).ToDateTime(TimeOnly.MinValue), TimeSpan.FromHours(6)).ToUniversalTime();
        // Only timestamp filtering runs in the database; the branch check runs in memory after
        // loading, so rows outside visible branches are still fetched.
        var salesTask = Q(async (c, t) => (await c.Set<SalesInvoiceFacet>()
                    .Where(f => f.VoucherDateOverride == null && f.ClientTimestamp >= startUtc && f.ClientTimestamp < endUtc)
                    .ToListAsync(t))
                .Where(f => BranchVisible(f.BranchId))
                .Select(f => new { FacetId = f.Id, f.Number, Date = BdClock.DateOf(f.ClientTimestamp), f.PartyId,
                    Total = f.GrandTotal, Paid = (decimal?)f.AmountPaid })
                .ToList(), ct);
        // Payments carry no paid amount, so Paid stays null to keep the same anonymous shape as
        // sales.
        var paymentsTask = Q(async (c, t) => (await c.Set<PaymentFacet>()
                    .Where(f => f.VoucherDateOverride == null && f.ClientTimestamp >= startUtc && f.ClientTimestamp < endUtc)
                    .ToListAsync(t))
                .Where(f => BranchVisible(f.BranchId))
                .Select(f => new { FacetId = f.Id, f.Number, Date = BdClock.DateOf(f.ClientTimestamp), f.PartyId,
                    Total = f.Amount, Paid = (decimal?)null })
                .ToList(), ct);
        var receiptsTask = Q(async (c, t) => (await c.Set<ReceiptFacet>()
                    .Where(f => f.VoucherDateOverride == null && f.ClientTimestamp >= startUtc && f.ClientTimestamp < endUtc)
                    .ToListAsync(t))
                .Where(f => BranchVisible(f.BranchId))
                .Select(f => new { FacetId = f.Id, f.Number, Date = BdClock.DateOf(f.ClientTimestamp), f.PartyId,
                    Total = f.Amount, Paid = (decimal?)null })
                .ToList(), ct);
        // All three queries were started before any await, so they run concurrently; each Q call
        // presumably uses its own context.
        var sales = await salesTask;
        var payments = await paymentsTask;
        var receipts = await receiptsTask;
        var partyIds = sales.Select(x => x.PartyId).Concat(payments.Select(x => x.PartyId))
            .Concat(receipts.Select(x => x.PartyId)).Distinct().ToList();
        // Skips the lookup when no documents were found, avoiding an empty IN query.
        var parties = partyIds.Count == 0 ? new Dictionary<Guid, string>() : await Q((c, t) => c.Set<Party>()
            .Where(p => partyIds.Contains(p.Id)).Select(p => new { p.Id, p.PartyName }).ToDictionaryAsync(
                p => p.Id, p => p.PartyName, t), ct);
        string userName;
        // The user directory is resolved from a fresh scope rather than injected, and disposed
        // once the name is read.
        using (var userScope = _scopes.CreateScope())
            userName = (await userScope.ServiceProvider.GetRequiredService<BusinessPlatform.Application.Abstractions.IUserDirectory>()
                .GetDisplayNamesAsync([userId], ct)).GetValueOrDefault(userId, "—");
        return new StaffWatchDetail(userId, userName, from, to,
            sales.Select(x => new StaffWatchDoc(x.FacetId, x.Number, x.Date, x.PartyId,
                parties.GetValueOrDefault(x.PartyId, "—"), x.Total, x.Paid)).ToList(),
            payments.Select(x => new StaffWatchDoc(x.FacetId, x.Number, x.Date, x.PartyId,
                parties.GetValueOrDefault(x.PartyId, "—"), x.Total, null)).ToList(),
            receipts.Select(x => new StaffWatchDoc(x.FacetId, x.Number, x.Date, x.PartyId,
                parties.GetValueOrDefault(x.PartyId, "—"), x.Total, null)).ToList());
    }

    /// <inheritdoc />
    public async Task<DashboardSummary> GetSummaryAsync(
        DashboardPeriod period, DateOnly asOf, DashboardScope scope, CancellationToken ct = default)
    {
        await ScopeBranchAsync(ct);
        // Own performance is started before awaiting the shared summary so both run at once; only
        // awaited when MyBook is set.
        var mine = scope.MyBook ? MyPerformanceAsync(asOf, ct) : null;
        var shared = await SharedSummaryAsync(period, asOf, scope, ct);
        return mine is null ? shared : shared with { Mine = await mine };
    }
}
