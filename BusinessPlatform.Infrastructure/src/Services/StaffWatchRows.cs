using BusinessPlatform.Application.Dashboard;
using static BusinessPlatform.Infrastructure.Services.DashboardService;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The staff-watch merge, as a pure function. Discounts, cancelled, returned
/// and drawer events are recorded independently, so a member can appear on any
/// subset of them — the merge walks their union and reads the nullability and
/// the System sentinel per list. Kept out of the query so that rule has a seam.
/// </summary>
internal static class StaffWatchRows
{
    public const int MaxRows = 6;

    public static List<StaffWatchRow> Build(
        IReadOnlyList<UserSum> disc,
        IReadOnlyList<UserSum> cancel,
        IReadOnlyList<UserSum> ret,
        IReadOnlyList<UserDrawer> drawers,
        bool withDrawers,
        IReadOnlyDictionary<Guid, string> names)
    {
        // The four lists are unioned because a member may appear in any subset of them; Distinct
        // makes each id, including the null System id, yield one row.
        return Enumerable.Concat<Guid?>(Enumerable.Concat(Enumerable.Concat(
                    disc.Select(x => NullIfSystem(x.UserId)),
                    cancel.Select(x => NullIfSystem(x.UserId))),
                ret.Select(x => NullIfSystem(x.UserId))),
                drawers.Select(x => NullIfSystem(x.UserId)))
            .Distinct()
            .ToList()
            .Select(id =>
            {
                var dS = Sum(disc, id);
                var cS = Sum(cancel, id);
                var rS = Sum(ret, id);
                // Drawer rows are matched by the same null-for-System rule so System drawer events
                // merge into the System row.
                var mine = drawers.Where(x => NullIfSystem(x.UserId) == id).ToList();
                return new StaffWatchRow(
                    id,
                    id is { } g && names.TryGetValue(g, out var n) ? n : "—",
                    dS.Amount,
                    dS.Count,
                    cS.Count,
                    cS.Amount,
                    rS.Count,
                    rS.Amount,
                    withDrawers ? mine.Sum(x => x.Short) : null,
                    withDrawers ? mine.Sum(x => x.Over) : null);
            })
            // Worst offenders first: amount value is the give-away story.
            .OrderByDescending(x => x.Discount + x.CancelledAmount + x.ReturnAmount + (x.DrawerShort ?? 0m))
            .Take(MaxRows)
            .ToList();
    }

    /// <summary>
    /// A user id with the System sentinel (<see cref="Guid.Empty"/>) read back as
    /// null.
    /// </summary>
    internal static Guid? NullIfSystem(Guid? id) => id == Guid.Empty ? null : id;

    /// <summary>Sum an event stream for one member (null = the System sentinel).</summary>
    private static UserSumTotals Sum(IEnumerable<UserSum> src, Guid? id)
    {
        // A member absent from a list gets count and amount zero from the empty sum.
        var xs = src.Where(x => NullIfSystem(x.UserId) == id).ToList();
        return new UserSumTotals(xs.Sum(x => x.Count), xs.Sum(x => x.Amount));
    }

    private readonly record struct UserSumTotals(int Count, decimal Amount);
}
