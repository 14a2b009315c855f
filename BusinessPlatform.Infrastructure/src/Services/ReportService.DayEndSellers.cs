using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Hr;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// The payments flag adds the dues-in column, which covers receipts taken in the window against
    /// bills earned before from.
    /// </summary>
    private async Task<IReadOnlyList<DayEndSellerRow>> DayEndSellersAsync(
        DateOnly from, DateOnly to, bool payments, CancellationToken ct)
    {
        // The same seller filter goes to both the bills and the returns queries, so the two are
        // scoped alike.
        var seller = new Seller(false, null, null);
        var bills = EarnedBills(from, to, seller);

        // Bills billed in the window, per billed-by seller.
        var earned = await bills.GroupBy(i => new { i.SalesPersonId, User = i.SalesPersonId == null ? i.CreatedByUserId : Guid.Empty })
            .Select(g => new
            {
                g.Key.SalesPersonId,
                g.Key.User,
                Bills = g.Count(),
                Sales = g.Sum(i => i.GrandTotal),
                Discount = g.Sum(i => i.DiscountTotal),
                Owed = g.Sum(i => i.GrandTotal - i.RewardRedeemed - i.CreditApplied), // balance due on the bill
            }).ToListAsync(ct);

        // Receipts on this period's bills, allocated to their billed-by seller.
        var collected = await ReceiptsOnBills(null, to).Join(
                bills,
                x => x.TargetId,
                i => i.Id,
                (x, i) => new { x, i })
            .GroupBy(t => new
            {
                t.i.SalesPersonId,
                User = t.i.SalesPersonId == null ? t.i.CreatedByUserId : Guid.Empty,
            })
            .Select(g => new { g.Key.SalesPersonId, g.Key.User, Amount = g.Sum(t => t.x.Amount) })
            .ToListAsync(ct);

        // Returns raised in the window, per seller of the return.
        var returned = await LiveReturns(from, to, seller)
            .GroupBy(r => new
            {
                r.SalesPersonId,
                User = r.SalesPersonId == null ? r.CreatedByUserId : Guid.Empty,
            })
            .Select(g => new { g.Key.SalesPersonId, g.Key.User, Amount = g.Sum(r => r.GrandTotal) })
            .ToListAsync(ct);

        // Cancelled bills in the window.
        var cancelled = await CancelledIn(from, to)
            .GroupBy(i => new
            {
                i.SalesPersonId,
                User = i.SalesPersonId == null ? i.CreatedByUserId : Guid.Empty,
            })
            .Select(g => new { g.Key.SalesPersonId, g.Key.User, Count = g.Count() })
            .ToListAsync(ct);

        // Bills earned before the window opened.
        var before = Invoices()
            .Where(SalesEarned.Between(DateOnly.MinValue, from.AddDays(-1)))
            .Select(i => i.Id);

        // Receipts taken in the window against those older bills — dues coming in,
        // per receiving user.
        var paid = payments
            ? (await ReceiptsOnBills(from, to).Where(x => before.Contains(x.TargetId))
                .GroupBy(x => x.By).Select(g => new { User = g.Key, Amount = g.Sum(x => x.Amount) }).ToListAsync(ct))
            : [];

        // Staff names by employee id, soft-deleted staff included.
        var empIds = earned.Select(x => x.SalesPersonId)
            .Concat(returned.Select(x => x.SalesPersonId))
            .Concat(cancelled.Select(x => x.SalesPersonId))
            .Where(x => x != null).Select(x => (Guid)x!).Distinct().ToList();

        // An empty id list skips the staff query entirely. Soft-deleted staff are kept so that
        // past takings still carry their name.
        var staff = empIds.Count == 0
            ? new Dictionary<Guid, (string FullName, Guid? AegisUserId)>()
            : await _db.Employees.IgnoreQueryFilters(["SoftDelete"]).AsNoTracking()
                .Where(e => empIds.Contains(e.Id))
                .ToDictionaryAsync(e => e.Id, e => (e.FullName, e.AegisUserId), ct);

        // Each key names one report row: staff rows use the employee id, and staff-less rows use
        // the creating user. Every tally below must build its key the same way, or one seller
        // splits into two rows.
        var acc = new Dictionary<string, SellerTally>();
        foreach (var x in earned)
        {
            var r = Row(Key(x.SalesPersonId, x.User)); r.Bills += x.Bills; r.Sales += x.Sales; r.Discount += x.Discount; r.Owed += x.Owed;
        }
        foreach (var x in collected) Row(Key(x.SalesPersonId, x.User)).Collected += x.Amount;
        foreach (var x in returned) Row(Key(x.SalesPersonId, x.User)).Returns += x.Amount;
        foreach (var x in cancelled) Row(Key(x.SalesPersonId, x.User)).Cancelled += x.Count;
        // Dues from older bills are keyed only by the receiving user, so they never merge into a
        // staff row and show under that user even when they made no sales.
        foreach (var x in paid) Row($"u:{x.User}").DueIn += x.Amount;

        // No sales, returns, cancellations or dues means no rows, and the user lookup is skipped.
        if (acc.Count == 0) return [];

        // Staff-less takings are attributed by user id. Resolve those users' display
        // names directly so a legacy or non-staff seller still reads as a person.
        var userIds = acc.Keys.Where(k => k[0] == 'u')
            .Select(k => Guid.Parse(k.AsSpan(2)))
            .Where(id => id != Guid.Empty)
            .ToList();
        // Guid.Empty is dropped from the lookup because it is the placeholder user on staff keys.
        var userNames = await _users.GetDisplayNamesAsync(userIds, ct);

        // Rows are ordered by sales, highest first. Ties are broken by name in the current
        // culture, so the order can differ between server locales.
        return acc.Select(ToRow).OrderByDescending(r => r.Sales).ThenBy(r => r.Name, StringComparer.CurrentCulture)
            .ToList();

        // Staff rows key on the employee ("e:"), staff-less rows on the creating user ("u:") — the
        // same keys the day-end seller filter takes.
        static string Key(Guid? employee, Guid user) => employee is { } e ? $"e:{e}" : $"u:{user}";

        SellerTally Row(string key) => acc.TryGetValue(key, out var t) ? t : acc[key] = new SellerTally();

        DayEndSellerRow ToRow(KeyValuePair<string, SellerTally> kv)
        {
            var id = Guid.Parse(kv.Key.AsSpan(2));
            var name = kv.Key[0] == 'e'
                ? (staff.TryGetValue(id, out var s) ? s.FullName : "—")
                : userNames.GetValueOrDefault(id) ?? "—";
            var t = kv.Value;
            // Due given is what the period's bills still owe after what was collected on them.
            return new DayEndSellerRow(kv.Key, name, t.Bills, t.Sales, t.Discount, t.Collected,
                Math.Max(0m, t.Owed - t.Collected), t.Returns, t.Cancelled, t.DueIn);
        }
    }
}
