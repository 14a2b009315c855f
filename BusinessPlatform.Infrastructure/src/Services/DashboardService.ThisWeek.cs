/*
 * Builds two weekly dashboard figures: open supplier bills planned against the next seven days,
 * and customer receipts since the most recent Saturday. Every query goes through Q with a context
 * and the cancellation token, and each is limited to _branch when it is set. The payables path
 * loads open bills, then the terms of their parties, and passes both to PayPlan.Build. It can also
 * add the summed account balances.
 */
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>EF-backed dashboard service.</summary>
public sealed partial class DashboardService : IDashboardService
{
    /// <summary>
    /// A bill counts as open when its status is confirmed, partially paid or partially returned and
    /// its remainder (GrandTotal minus PaidAmount minus ReturnSettled) exceeds 0.005.
    /// </summary>
    private async Task<PayThisWeek> PayThisWeekUncached(DateOnly asOf, bool withCash, CancellationToken ct)
    {
        var to = asOf.AddDays(7);

        // Tenant-scoped context
        var billsTask = Q((db, cc) => db.Purchases.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(p => (p.Status == DocumentStatus.Confirmed || p.Status == DocumentStatus.PartiallyPaid || p.Status == DocumentStatus.PartiallyReturned)
                        && (p.GrandTotal - p.PaidAmount - p.ReturnSettled) > 0.005m)
            .Select(p => new OpenBill(p.PartyId, p.Date, p.DueDate, p.GrandTotal - p.PaidAmount - p.ReturnSettled))
            .ToListAsync(cc), ct);

        // The cash query is started before the bills are awaited. When withCash is false,
        // CashAndBank ends up null.
        var cashTask = withCash
            ? Q((db, cc) => db.FinancialAccounts.AsNoTracking().Where(x => _branch == null || x.BranchId == _branch).SumAsync(a => (decimal?)a.CurrentBalance, cc), ct)
            : Task.FromResult<decimal?>(null);

        var bills = await billsTask;

        // Terms live on the Party master only. Tenant-scoped context.
        var partyIds = bills.Select(b => b.PartyId).Distinct().ToList();
        // With no open bills, the party query is skipped and an empty dictionary is used.
        Dictionary<Guid, PartyTerms> terms = partyIds.Count == 0
            ? new()
            : await Q((db, cc) => db.PartiesForDocuments.AsNoTracking()
                .Where(p => partyIds.Contains(p.Id))
                .Select(p => new PartyTerms(p.Id, p.Name, p.PaymentTermDays, p.Balance))
                .ToDictionaryAsync(p => p.Id, cc), ct);

        PayThisWeek res = PayPlan.Build(asOf, to, bills, terms);

        // The plan record is copied with CashAndBank replaced by the awaited balance sum.
        res = res with { CashAndBank = await cashTask };

        return res;
    }

    private async Task<ReceivedThisWeek> ReceivedThisWeekUncached(DateOnly asOf, CancellationToken ct)
    {
        // Receipts Sat–Fri.
        var dow = ((int)asOf.DayOfWeek - (int)DayOfWeek.Saturday + 7) % 7;
        // dow counts days back to Saturday. For a Wednesday asOf, (3 - 6 + 7) % 7 = 4, so from is
        // four days earlier; a Saturday gives 0.
        var from = asOf.AddDays(-dow);

        // Tenant-scoped context
        var grouped = await Q(async (db, cc) => await db.Payments.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(r => r.Direction == PaymentDirection.In && r.PartyId != null
                && r.Date >= from && r.Date <= asOf && r.Status != DocumentStatus.Cancelled)
            .GroupBy(r => r.PartyId!.Value)
            .Select(g => new { PartyId = g.Key, Amount = g.Sum(r => r.Amount), Receipts = g.Count(), Last = g.Max(r => r.Date) })
            .ToListAsync(cc), ct);

        if (grouped.Count == 0)
            return new ReceivedThisWeek(from, asOf, 0m, 0, 0, Array.Empty<ReceivedRow>());

        var ids = grouped.Select(p => p.PartyId).ToList();
        // Tenant-scoped context
        var names = await Q(async (db, cc) => await db.PartiesForDocuments.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name, cc), ct);
        // Parties whose summed amount is not positive are dropped, and parties with no name found
        // show "(party)".
        var rows = grouped.Where(p => p.Amount > 0)
            .Select(p => new ReceivedRow(p.PartyId, names.GetValueOrDefault(p.PartyId, "(party)"), p.Amount, p.Receipts, p.Last))
            .OrderByDescending(r => r.Amount)
            .ToList();
        // The totals cover all remaining rows, but only the eight largest are returned.
        return new ReceivedThisWeek(from, asOf, rows.Sum(r => r.Amount), rows.Sum(r => r.Receipts), rows.Count, rows.Take(8).ToList());
    }
}
