/*
 * Builds a daily or weekly trend of courier consignments between two dates, using Dhaka calendar
 * days. It fetches three projected columns for the whole range and groups them by local date into
 * per-day totals. It then returns either one point per day, with zero points filling gaps, or
 * weekly sums whose weeks open on Saturday.
 */
using BusinessPlatform.Application.Courier;
using BusinessPlatform.Domain.Courier;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class FCommerceAnalyticsService : IFCommerceAnalyticsService {
  /// <summary>
  /// Single aggregate-only round-trip: only tiny projected columns are
  /// fetched (At + Outcome + CodAmount), grouped and summarised in memory.
  /// </summary>
  public async Task<IReadOnlyList<TrendPointDto>> TrendAsync(
    DateOnly from,
    DateOnly to,
    CancellationToken ct = default)
  {
    // Swapping reversed bounds lets callers pass the dates in either order.
    if (to < from) (from, to) = (to, from);

    var start = DhakaDayStart(from);
    // The end is the start of the day after `to`, so the half-open range still includes every time
    // on `to`.
    var end = DhakaDayStart(to.AddDays(1));

    var rows = await _db.CourierConsignments
      .AsNoTracking()
      .Where(c =>
        (c.OrderedAt ?? c.CreatedAtUtc) >= start
        && (c.OrderedAt ?? c.CreatedAtUtc) < end)
      .Select(c => new {
        At = (c.OrderedAt ?? c.CreatedAtUtc),
        c.Outcome,
        CodAmount = c.CodAmount,
      })
      .ToListAsync(ct);

    var byDay = rows
      .GroupBy(r => ToDhakaDate(r.At))
      .ToDictionary(
        g => g.Key,
        g => new TrendPointDto(
          Date: g.Key,
          Parcels: g.Count(),
          Delivered: g.Count(x => x.Outcome == CourierOutcome.Delivered),
          Returned: g.Count(x => x.Outcome == CourierOutcome.Returned),
          CodCollected: g
            .Where(x => x.Outcome == CourierOutcome.Delivered)
            .Sum(x => x.CodAmount)));

    var totalDays = to.DayNumber - from.DayNumber;
    // Example: 1 Jan to 16 Feb gives 46, so the result switches to weekly buckets.
    var weekly = totalDays > 45;
    var points = new List<TrendPointDto>();

    if (!weekly) {
      for (var d = from; d <= to; d = d.AddDays(1)) {
        points.Add(byDay.TryGetValue(d, out var p)
          ? p
          : new TrendPointDto(d, 0, 0, 0, 0m));
      }

      return points;
    }

    // Weekly buckets, week opens Saturday.
    var bucketStart = from.AddDays(
      -(((int)from.DayOfWeek + 1) % 7));

    // (DayOfWeek + 1) % 7 counts the days back to Saturday. A Wednesday (3) steps back 4 days.
    while (bucketStart <= to) {
      var days = Enumerable.Range(0, 7)
        .Select(bucketStart.AddDays)
        .Where(d => d >= from && d <= to)
        .Select(d => byDay.TryGetValue(d, out var p) ? p : null)
        .Where(p => p is not null)
        .ToList();

      // The first bucket can open before `from`, so its date is clamped to `from`. Days outside
      // the range or with no rows add nothing.
      points.Add(new TrendPointDto(
        Date: bucketStart < from ? from : bucketStart,
        Parcels: days.Sum(p => p!.Parcels),
        Delivered: days.Sum(p => p!.Delivered),
        Returned: days.Sum(p => p!.Returned),
        CodCollected: days.Sum(p => p!.CodCollected)));
      bucketStart = bucketStart.AddDays(7);
    }

    return points;
  }
}
