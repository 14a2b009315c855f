using BusinessPlatform.Application.Dashboard;
using static BusinessPlatform.Infrastructure.Services.DashboardService;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The pay-this-week tray's grouping, isolated from the query that feeds it so
/// the highest-stakes widget on the screen has a plain public seam instead of
/// seven private-type closures. Pure over already-netted bill rows.
/// </summary>
internal static class PayPlan
{
    public const int MaxRows = 6;

    public static PayThisWeek Build(DateOnly today, DateOnly until, IReadOnlyList<OpenBill> bills,
        IReadOnlyDictionary<Guid, PartyTerms> parties)
    {
        var rows = new List<PayDueRow>();
        var omitted = 0;
        var omittedAmount = 0m;
        foreach (var g in bills.GroupBy(b => b.PartyId)) {
            parties.TryGetValue(g.Key, out var party);
            // With known terms the owed position is the party's negated balance,
            // floored at zero; without them it is the bills' own open sum.
            var position = party is null ? g.Sum(b => b.Open) : Math.Max(0m, -party.Balance);
            // Amounts at or under half a cent are treated as zero throughout to absorb rounding.
            if (position <= 0.005m) {
                continue;
            }
            // A missing due date falls back to bill date plus the party's payment term days; with
            // no terms it stays null.
            var taken = g.Select<OpenBill, (OpenBill b, DateOnly? due)>(b => (b,
                due: b.DueDate ?? (party?.PaymentTermDays is { } days ? b.Date.AddDays(days) : null)))
                .OrderBy(x => x.b.Date).ThenBy(x => x.due ?? DateOnly.MaxValue)
                .ToList();
            // The oldest bills are treated as already paid: any open sum beyond the owed position
            // is consumed first by date. Example: bills 100 and 50 with position 120 leave 30 to
            // absorb, so the 100 bill keeps 70 and the 50 bill stays whole.
            var remaining = Math.Max(0m, taken.Sum(x => x.b.Open) - position);
            decimal overdue = 0, dueNow = 0;
            var count = 0;
            DateOnly? earliest = null;
            foreach (var (b, due) in taken) {
                var take = Math.Min(b.Open, remaining);
                remaining -= take;
                var left = b.Open - take;
                if (left <= 0.005m) {
                    continue;
                }
                // Undated leftovers are counted apart rather than dropped, so the tray can still
                // report them.
                if (due is null)       { omitted++; omittedAmount += left; continue; }
                if (due > until)       continue;
                if (due < today) overdue += left; else dueNow += left;
                count++;
                earliest = earliest is null || due < earliest ? due : earliest;
            }
            if (overdue + dueNow > 0.005m) {
                rows.Add(new PayDueRow(g.Key, party?.Name ?? "—", overdue, dueNow, earliest, count));
            }
        }
        // Suppliers with anything overdue come first, then the earliest due date, then the largest
        // total.
        var ordered = rows
            .OrderByDescending(r => r.Overdue > 0.005m)
            .ThenBy(r => r.EarliestDue)
            .ThenByDescending(r => r.Overdue + r.DueThisWeek)
            .ToList();
        // Totals cover every row, not just the ones kept after MaxRows.
        return new PayThisWeek(today, until, ordered.Sum(r => r.Overdue), ordered.Sum(r => r.DueThisWeek),
            omitted, omittedAmount, null, ordered.Take(MaxRows).ToList());
    }
}
