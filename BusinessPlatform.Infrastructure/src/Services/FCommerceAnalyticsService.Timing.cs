/*
 * Profiles courier consignments over an inclusive date range by Dhaka-local hour of day and
 * weekday. Each consignment's order time, or its creation time when that is missing, is bucketed
 * into parcel and delivery counts. The counts are then returned along with the peak hour and
 * busiest weekday.
 */
using System.Linq;
using BusinessPlatform.Application.Courier;
using BusinessPlatform.Domain.Courier;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class FCommerceAnalyticsService : IFCommerceAnalyticsService
{
    public async Task<TimingDto> TimingAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Reversed ranges are swapped rather than rejected, so 5 to 3 reads as 3 to 5.
        if (to < from) { var t = to; to = from; from = t; }
        var start = DhakaDayStart(from);
        // The next day's start is an exclusive bound, so the "to" day is fully included.
        var end = DhakaDayStart(to.AddDays(1));

        var rows = await _db.CourierConsignments.AsNoTracking()
            .Where(c => (c.OrderedAt ?? c.CreatedAtUtc) >= start && (c.OrderedAt ?? c.CreatedAtUtc) < end)
            .Select(c => new { At = c.OrderedAt ?? c.CreatedAtUtc, c.Outcome })
            .ToListAsync(ct);

        var hours = new int[24];
        var hoursDelivered = new int[24];
        var dowParcels = new Dictionary<DayOfWeek, int>();
        var dowDelivered = new Dictionary<DayOfWeek, int>();
        // Seeding all seven days means later increments and lookups never miss a key.
        foreach (var d in Enum.GetValues<DayOfWeek>()) { dowParcels[d] = 0; dowDelivered[d] = 0; }

        foreach (var r in rows)
        {
            var local = r.At.ToOffset(DhakaOffset);
            hours[local.Hour]++;
            if (r.Outcome == CourierOutcome.Delivered) hoursDelivered[local.Hour]++;

            var dow = local.DayOfWeek;
            dowParcels[dow]++;
            if (r.Outcome == CourierOutcome.Delivered) dowDelivered[dow]++;
        }

        var byHour = new List<TimingHourDto>(24);
        for (var h = 0; h < 24; h++) byHour.Add(new TimingHourDto(h, hours[h], hoursDelivered[h]));

        // Clamped to 1 so an empty range gives shares of 0 instead of dividing by zero.
        var total = Math.Max(1, rows.Count);
        var order = new[] { DayOfWeek.Saturday, DayOfWeek.Sunday, DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday };
        var byDow = order.Select(d => new TimingWeekdayDto(
            d.ToString(),
            dowParcels[d],
            dowDelivered[d],
            (double)dowParcels[d] / total
        )).ToList();

        var peakHour = 0;
        var peakHourCount = -1;
        // Strict comparison keeps the earliest hour on ties, and with no rows the result is hour
        // 0.
        for (var h = 0; h < 24; h++) if (hours[h] > peakHourCount) { peakHourCount = hours[h]; peakHour = h; }
        // Stable ordering sends ties to the day earliest in the Saturday-first order.
        var busiestWeekday = byDow.OrderByDescending(w => w.Parcels).FirstOrDefault()?.Day ?? DayOfWeek.Saturday.ToString();

        return new TimingDto(byHour, byDow, peakHour, busiestWeekday, rows.Count);
    }
}
