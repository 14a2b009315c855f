/*
 * Counts records per courier outcome for a date range and returns one funnel row for each outcome
 * value, in enum order.
 */
using BusinessPlatform.Application.Courier;
using BusinessPlatform.Domain.Courier;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class FCommerceAnalyticsService : IFCommerceAnalyticsService
{
    public async Task<IReadOnlyList<FunnelRowDto>> FunnelAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        var counts = await InRange(from, to)
            .GroupBy(c => c.Outcome)
            .Select(g => new { Outcome = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Outcome, x => x.Count, ct);
        // GetValueOrDefault yields zero for outcomes absent from the grouped counts, so outcomes
        // with no records still appear.
        return Enum.GetValues<CourierOutcome>().Select(o => new FunnelRowDto(o, counts.GetValueOrDefault(o))).ToList();
    }
}
