namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The rule behind the cash-drawer gaps on the dashboard: per cash drawer, which
/// physical-count gaps are <b>booked</b>, and whether the latest count is still
/// <b>open</b>.
/// </summary>
/// <remarks>
/// Pure so the selection is unit-testable; the query hands the counts here.
/// </remarks>
public static class DrawerGaps
{
    /// <summary>One physical count: the drawer account, its recorder, when it was recorded,
    /// the signed gap, and whether it has been booked.</summary>
    public sealed record Count(
        Guid FinancialAccountId,
        Guid CreatedByUserId,
        DateTimeOffset CreatedAtUtc,
        decimal Difference,
        bool Booked);

    /// <summary>
    /// Per drawer, its booked counts, oldest first; when the drawer's latest count is
    /// still unbooked, that count follows them.
    /// </summary>
    public static IEnumerable<Count> Select(IEnumerable<Count> counts) =>
        counts.GroupBy(k => k.FinancialAccountId)
            .SelectMany(g =>
            {
                // Sorted oldest first, so the last element is the most recent count; a group is
                // never empty.
                var latest = g.OrderBy(k => k.CreatedAtUtc).ToList();
                // Only the newest count decides the open flag; older unbooked counts are dropped
                // either way.
                var last = latest[^1];
                // When the latest count is booked it is already in the filtered list, so appending
                // it would duplicate it.
                return last.Booked
                    ? latest.Where(k => k.Booked)
                    : latest.Where(k => k.Booked).Append(last);
            });
}
