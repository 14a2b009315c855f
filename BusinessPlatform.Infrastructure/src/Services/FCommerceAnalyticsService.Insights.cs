/*
 * Builds a list of insight cards for a date range from courier consignment records. Each card
 * carries a code, a tone ("good", "warn" or "info") and string parameters. Some cards use the
 * range query from InRange, some reuse the DistrictsAsync and CouriersAsync rollups, and the
 * customer cards query all consignments regardless of range. Every card has volume and rate
 * thresholds, so a card appears only when its condition holds. Cards come out in the order the
 * sections run.
 */
using BusinessPlatform.Application.Courier;
using BusinessPlatform.Domain.Courier;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// <b>F-Commerce tracking analytics</b> ('owned intelligence' — COD health,
/// district risk, courier comparison, dispatch timing, fee drag, and customer
/// behavior). Day bucketing uses Dhaka (UTC+06, no DST) to match when sellers act.
/// </summary>
public sealed partial class FCommerceAnalyticsService : IFCommerceAnalyticsService
{
    public async Task<IReadOnlyList<InsightDto>> InsightsAsync(
        DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // A reversed range is swapped rather than rejected, so (to, from) gives the same result as
        // (from, to).
        if (to < from) (from, to) = (to, from);
        var insights = new List<InsightDto>();
        // The query is reused by several later steps, and each await sends its own database query.
        var scoped = InRange(from, to);

        // An empty range returns no cards at all, including the customer cards that would
        // otherwise ignore the range.
        var total = await scoped.CountAsync(ct);
        if (total == 0) return insights;

        // 1. Best dispatch day. Pull dates and count client-side (PostgreSQL
        //    DayOfWeek needs a converted DateTime; the set is the indexed range).
        var placed = await scoped
            .Select(c => c.OrderedAt ?? c.CreatedAtUtc)
            .ToListAsync(ct);
        // OrderByDescending keeps the first-seen group when two weekdays tie, so FirstOrDefault
        // takes that one. The result is null only when there are no dates.
        var bestDay = placed
            .GroupBy(at => ToDhakaDate(at).DayOfWeek)
            .Select(g => new { Day = g.Key, Count = g.Count() })
            .OrderByDescending(x => x.Count)
            .ToList()
            .FirstOrDefault();
        // The card needs at least 15 parcels on the day, at least 30 parcels overall and a share
        // of 18% or more. For example, 16 parcels on Friday out of 40 is 40%, which shows the
        // card. With 29 parcels overall it does not show.
        if (bestDay is not null && bestDay.Count >= 15 && total >= 30 && bestDay.Count * 100d / total >= 18)
            insights.Add(new InsightDto("best_day", "good", new Dictionary<string, string>
            {
                ["day"] = bestDay.Day.ToString(),
                ["parcels"] = bestDay.Count.ToString(),
                ["share"] = Math.Round(bestDay.Count * 100d / total, 1).ToString("0.0"),
            }));

        // 2. Riskiest district (reuses the management rollup).
        var districts = await DistrictsAsync(from, to, ct);
        // Districts named "Unknown" or with fewer than 10 parcels are left out. MinBy returns null
        // when nothing remains, and no card is added.
        var risky = districts.Where(d => d.District != "Unknown" && d.Parcels >= 10)
            .MinBy(d => d.SuccessRate);
        if (risky is not null && risky.SuccessRate < 75)
            insights.Add(new InsightDto("district_risk", "warn", new Dictionary<string, string>
            {
                ["district"] = risky.District,
                ["rate"] = Math.Round(risky.SuccessRate, 1).ToString("0.0"),
                ["parcels"] = risky.Parcels.ToString(),
            }));

        // 3. One server-side pass: COD health + delivery slump + fee drag inputs.
        var m = await scoped.GroupBy(_ => 1).Select(g => new
        {
            Delivered = g.Count(x => x.Outcome == CourierOutcome.Delivered),
            Terminal = g.Count(x => x.Outcome == CourierOutcome.Delivered
                                 || x.Outcome == CourierOutcome.Cancelled
                                 || x.Outcome == CourierOutcome.Refunded
                                 || x.Outcome == CourierOutcome.Returned),
            LiveParcels = g.Count(x => x.Outcome == CourierOutcome.Pending
                                    || x.Outcome == CourierOutcome.Processing
                                    || x.Outcome == CourierOutcome.Shipped),
            LiveCod = g.Where(x => x.Outcome == CourierOutcome.Pending
                                || x.Outcome == CourierOutcome.Processing
                                || x.Outcome == CourierOutcome.Shipped)
                       .Sum(x => (decimal?)x.CodAmount) ?? 0m,
            Collected = g.Where(x => x.Outcome == CourierOutcome.Delivered)
                         .Sum(x => (decimal?)x.CodAmount) ?? 0m,
            // fees recorded on delivered parcels
            Fees = g.Where(x => x.Outcome == CourierOutcome.Delivered)
                    .Sum(x => (decimal?)(x.DeliveryCharge + x.CodCharge)) ?? 0m,
        }).SingleOrDefaultAsync(ct);

        // The single-row aggregate above computes every count and sum in one query, and m is null
        // only if that query yields no row. The slump rate is delivered over terminal parcels. For
        // example, 11 delivered of 20 terminal is 55%, which is below 60 and shows the card.
        if (m is not null && m.Terminal >= 20 && m.Delivered * 100d / m.Terminal < 60)
            insights.Add(new InsightDto("delivery_slump", "warn", new Dictionary<string, string>
            {
                ["rate"] = Math.Round(m.Delivered * 100d / m.Terminal, 1).ToString("0.0"),
                ["parcels"] = m.Terminal.ToString(),
            }));
        // This card shows whenever any parcel is still live, even when its COD total is zero.
        if (m is not null && m.LiveParcels > 0)
            insights.Add(new InsightDto("cod_pending", "info", new Dictionary<string, string>
            {
                ["amount"] = m.LiveCod.ToString("0.##"),
                ["parcels"] = m.LiveParcels.ToString(),
            }));
        if (m is not null && m.LiveParcels >= 5)
        {
            // The seven-day cutoff comes from the current clock, not from the end of the range.
            // The range decides which parcels are counted, and the clock decides which of them
            // count as stuck.
            var weekAgo = DateTimeOffset.UtcNow.AddDays(-7);
            // live (not terminal) AND ordered before weekAgo
            var stuck = await scoped
                .CountAsync(c => (c.Outcome == CourierOutcome.Pending
                               || c.Outcome == CourierOutcome.Processing
                               || c.Outcome == CourierOutcome.Shipped)
                              && (c.OrderedAt ?? c.CreatedAtUtc) < weekAgo, ct);
            // At least five live parcels must be older than the cutoff. Checking LiveParcels >= 5
            // first skips this query when that count cannot be reached.
            if (stuck >= 5)
                insights.Add(new InsightDto("stuck_live", "warn", new Dictionary<string, string>
                {
                    ["count"] = stuck.ToString(),
                }));
        }
        // A positive Collected value guards the division. Fees are delivery plus COD charges on
        // delivered parcels. For example, 300 in fees on 1500 collected is 20%, which shows the
        // card.
        if (m is not null && m.Collected > 0 && m.Delivered >= 10 && m.Fees * 100m / m.Collected >= 15)
            insights.Add(new InsightDto("fee_drag", "info", new Dictionary<string, string>
            {
                ["rate"] = Math.Round((double)(m.Fees * 100m / m.Collected), 1).ToString("0.0"),
            }));

        // 5. Customer behavior: repeat-customer share + lapsed repeat buyers.
        var repeatPhones = await _db.CourierConsignments.AsNoTracking()
            .Where(c => c.PhoneNormalized != null)
            .GroupBy(c => c.PhoneNormalized!)
            .Where(g => g.Count() >= 2)
            .Select(g => g.Key)
            .ToListAsync(ct);
        // A repeat phone is one with two or more consignments anywhere in the table, not only
        // within the range.
        if (repeatPhones.Count > 0 && total >= 30)
        {
            var repeatSet = repeatPhones.ToHashSet(StringComparer.Ordinal);
            var periodPhones = await scoped.Where(c => c.PhoneNormalized != null)
                .Select(c => c.PhoneNormalized!).ToListAsync(ct);
            // Each consignment in the range is counted, not each distinct phone, so a phone with
            // three orders adds three. Math.Max keeps the divisor at least 1 when no consignment
            // has a phone.
            var repeatShare = periodPhones.Count(repeatSet.Contains) * 100d
                              / Math.Max(1, periodPhones.Count);
            if (repeatShare >= 30)
                insights.Add(new InsightDto("repeat_health", "good", new Dictionary<string, string>
                {
                    ["share"] = Math.Round(repeatShare, 1).ToString("0.0"),
                }));
        }

        var now = DateTimeOffset.UtcNow;
        // This counts phones with two or more orders whose latest order falls between 90 and 30
        // days before now. A buyer who ordered within the last 30 days is not counted.
        var discrepancy = await _db.CourierConsignments.AsNoTracking()
            .Where(c => c.PhoneNormalized != null)
            .GroupBy(c => c.PhoneNormalized!)
            .Where(g => g.Count() >= 2
                     && g.Max(x => x.OrderedAt ?? x.CreatedAtUtc) < now.AddDays(-30)
                     && g.Max(x => x.OrderedAt ?? x.CreatedAtUtc) >= now.AddDays(-90))
            .Select(g => g.Key)
            .CountAsync(ct);
        if (discrepancy > 0)
            insights.Add(new InsightDto("quiet_buyers", "warn", new Dictionary<string, string>
            {
                ["count"] = discrepancy.ToString(),
            }));

        // 6. Courier comparison (volume-guarded).
        var couriers = (await CouriersAsync(from, to, ct))
            .Where(c => c.Parcels >= 20).ToList();
        if (couriers.Count >= 2)
        {
            // The list has at least two entries here, so MaxBy and MinBy cannot return null.
            var best = couriers.MaxBy(c => c.SuccessRate)!;
            var worst = couriers.MinBy(c => c.SuccessRate)!;
            // When every courier has the same rate, best and worst are the same courier. That case
            // and any gap under 5 points show no card.
            if (!Equals(best.Courier, worst.Courier) && best.SuccessRate - worst.SuccessRate >= 5)
                insights.Add(new InsightDto("courier_compare", "info", new Dictionary<string, string>
                {
                    ["best"] = best.Courier.ToString(),
                    ["bestRate"] = Math.Round(best.SuccessRate, 1).ToString("0.0"),
                    ["worst"] = worst.Courier.ToString(),
                    ["worstRate"] = Math.Round(worst.SuccessRate, 1).ToString("0.0"),
                }));
        }

        // 7. Return-watch (period-bound: returns among finished parcels).
        var finished = await scoped
            .CountAsync(c => c.Outcome == CourierOutcome.Delivered
                          || c.Outcome == CourierOutcome.Cancelled
                          || c.Outcome == CourierOutcome.Refunded
                          || c.Outcome == CourierOutcome.Returned, ct);
        // Returned is a subset of finished, so the rate stays within 0 to 100.
        var returned = await scoped
            .CountAsync(c => c.Outcome == CourierOutcome.Returned, ct);
        // For example, 5 returned of 20 finished is 25% and triggers the card. Cancelled and
        // refunded parcels count as finished but not as returned.
        if (finished >= 20 && returned * 100d / finished >= 20)
            insights.Add(new InsightDto("return_watch", "warn", new Dictionary<string, string>
            {
                ["rate"] = Math.Round(returned * 100d / finished, 1).ToString("0.0"),
                ["returned"] = returned.ToString(),
            }));

        // 8. New-customer momentum (first order in last 30d, unrestricted by range).
        var monthAgo = DateTimeOffset.UtcNow.AddDays(-30);
        // New customers are phones whose earliest order, across all their consignments, falls
        // within the last 30 days.
        var newCust = await _db.CourierConsignments.AsNoTracking()
            .Where(c => c.PhoneNormalized != null)
            .GroupBy(c => c.PhoneNormalized!)
            .Where(g => g.Min(x => x.OrderedAt ?? x.CreatedAtUtc) >= monthAgo)
            .Select(g => g.Key)
            .CountAsync(ct);
        if (newCust >= 10)
            insights.Add(new InsightDto("new_momentum", "good", new Dictionary<string, string>
            {
                ["count"] = newCust.ToString(),
            }));

        // An empty list means no threshold was met, not that an error occurred.
        return insights;
    }
}
