/*
 * Builds the day-end cash match report for a date range. It loads the cash counts that the seller
 * filter and visible accounts allow, keeps per day only the counts DrawerGaps selects, and looks
 * up creator names to build ordered rows. In a single-day view with no entered-by filter, it adds
 * empty rows for active accounts that have no count. It then returns, with those rows, how many
 * account-days matched within half a cent, how many did not, and how many empty rows were added.
 */
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Dashboard KPI + audit report queries. Every method visibility-scopes
/// through <see cref="VisibleAccounts"/> / <see cref="EnteredBy{T}"/>.
/// </summary>
public sealed partial class ReportService : IReportService
{
    private async Task<DayEndCashMatch> DayEndCashMatchAsync(
        DateOnly from,
        DateOnly to,
        Seller s,
        bool allKinds,
        CancellationToken ct)
    {

        // The join drops counts whose account is not in VisibleAccounts(allKinds), and both ends
        // of the date range are included. Legacy marks counts whose Expected, Opening, InTotal and
        // OutTotal are all zero. Booked is true when either adjustment id is set.
        var cashRows = await _db.CashCounts
            .AsNoTracking()
            .Where(EnteredBy<CashCount>(s))
            .Join(VisibleAccounts(allKinds),
                  c => c.FinancialAccountId, a => a.Id,
                  (c, a) => new { c, a })
            .Where(x => x.c.Date >= from && x.c.Date <= to)
            .Select(x => new
            {
                x.c.FinancialAccountId,
                x.a.Name,
                x.c.Kind,
                x.c.Date,
                x.c.Expected,
                x.c.BookBalance,
                x.c.Counted,
                x.c.Difference,
                Legacy = x.c.Expected == 0m && x.c.Opening == 0m
                    && x.c.InTotal == 0m && x.c.OutTotal == 0m,
                x.c.ReasonCode,
                x.c.ReasonText,
                x.c.CreatedByUserId,
                x.c.CreatedAtUtc,
                Booked = x.c.AdjustmentPaymentId != null
                    || x.c.AdjustmentAgentTxnId != null,
            })
            .ToListAsync(ct);

        // Per calendar day only the counts that DrawerGaps keeps stand.
        var latestPerDay = cashRows
            .GroupBy(c => c.Date)
            .SelectMany(day =>
            {
                // The kept set is keyed by account id and creation time, so two counts on one
                // account with the same CreatedAtUtc are kept or dropped together.
                var kept = DrawerGaps.Select(day
                        .Select(c => new DrawerGaps.Count(
                            c.FinancialAccountId, c.CreatedByUserId,
                            c.CreatedAtUtc, c.Difference, c.Booked)))
                    .Select(k => (k.FinancialAccountId, k.CreatedAtUtc))
                    .ToHashSet();
                // The original rows are filtered, not the DrawerGaps.Count values, so name, kind,
                // amounts and reasons stay available for mapping.
                return day.Where(c =>
                    kept.Contains((c.FinancialAccountId, c.CreatedAtUtc)));
            })
            .ToList();

        // A creator id missing from the returned names gets a null name in its row.
        var by = await _users.GetDisplayNamesAsync(
            latestPerDay.Select(c => c.CreatedByUserId).Distinct().ToList(),
            ct);

        // Legacy counts show BookBalance as the expected amount, because their Expected is zero.
        var shown = latestPerDay
            .OrderBy(c => c.Date)
            .ThenBy(c => c.Name, StringComparer.CurrentCulture)
            .ThenBy(c => c.CreatedAtUtc)
            .Select(c => new DayEndCountRow(
                c.FinancialAccountId,
                c.Name,
                c.Kind.ToString(),
                c.Date,
                c.Legacy ? c.BookBalance : c.Expected,
                c.Counted,
                c.Difference,
                c.ReasonCode?.ToString(),
                c.ReasonText,
                by.TryGetValue(c.CreatedByUserId, out var byName) ? byName : null,
                c.Booked))
            .ToList();

        var ghostCount = 0;

        // Single-day view without an entered-by filter: add a row without
        // a count for every active account that has no count that day.
        if (from == to && !s.Any)
        {
            // For a single day, latestPerDay holds only that day's counts.
            var countedAccounts = latestPerDay
                .Select(c => c.FinancialAccountId)
                .ToHashSet();
            var ghosts = await VisibleAccounts(allKinds)
                .Where(a => a.IsActive && !a.IsDeleted)
                .Select(a => new { a.Id, a.Name, a.Type })
                .ToListAsync(ct);
            // Rows without a count are added after every counted row and sorted only by name among
            // themselves.
            foreach (var a in ghosts
                .Where(a => !countedAccounts.Contains(a.Id))
                .OrderBy(a => a.Name, StringComparer.CurrentCulture))
            {
                shown.Add(new DayEndCountRow(
                    a.Id, a.Name, KindOf(a.Type),
                    null, null, null, null,
                    null, null, null, false));
                ghostCount++;
            }
        }

        // Rows without a count exist only in shown, so they are not counted here.
        var periodDays = latestPerDay
            .GroupBy(c => (c.FinancialAccountId, c.Date))
            .ToList();

        // A day is in range only when every kept count has a difference below 0.005 in size. For
        // example, 0.004 passes, while 0.004 together with -0.01 makes the whole account-day out
        // of range.
        var inRange = periodDays.Count(d =>
            d.All(c => Math.Abs(c.Difference) < 0.005m));

        // The out-of-range figure is the total number of account-days minus the in-range ones.
        return new DayEndCashMatch(
            inRange,
            periodDays.Count - inRange,
            ghostCount,
            shown);
    }
}
