/*
 * Counts buyers, identified by normalized phone, into five overlapping segments using synced
 * courier consignments. It builds one untracked per-phone grouping query but never runs it
 * directly. Each segment filters that grouping and runs its own count query, so the grouping is
 * evaluated five times.
 */
using BusinessPlatform.Application.Courier;
using BusinessPlatform.Domain.Courier;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// F-commerce analytics over already-synced courier consignments (no new tables — folds on the
/// consignment <c>Outcome</c>).
/// </summary>
public sealed partial class FCommerceAnalyticsService : IFCommerceAnalyticsService
{
    public async Task<IReadOnlyList<BuyerSegmentDto>> SegmentsAsync(CancellationToken ct)
    {
        // Per-phone aggregates: parcel count, delivered, terminal, first/last.
        var agg = _db.CourierConsignments.AsNoTracking()
            .Where(c => c.PhoneNormalized != null)
            .GroupBy(c => c.PhoneNormalized!)
            .Select(g => new
            {
                Parcels = g.Count(),
                Delivered = g.Count(x => x.Outcome == CourierOutcome.Delivered),
                Terminal = g.Count(x => x.Outcome == CourierOutcome.Delivered || x.Outcome == CourierOutcome.Returned
                     || x.Outcome == CourierOutcome.Cancelled || x.Outcome == CourierOutcome.Refunded),
                First = g.Min(x => x.OrderedAt ?? x.CreatedAtUtc),
                Last = g.Max(x => x.OrderedAt ?? x.CreatedAtUtc)
            });

        // Captured once so every time window shares one reference point.
        var now = System.DateTimeOffset.UtcNow;
        var monthAgo = now.AddDays(-30);
        var ninetyAgo = now.AddDays(-90);

        // Terminal > 0 prevents division by zero, and 1d forces non-integer division; 5 delivered
        // of 6 terminal gives 0.83, which qualifies.
        var champions = await agg.Where(g => g.Delivered >= 5 && g.Terminal > 0 && g.Delivered * 1d / g.Terminal >= 0.8).Select(g => 1).CountAsync(ct);
        var repeat = await agg.Where(g => g.Parcels >= 2).Select(g => 1).CountAsync(ct);
        var newBuyers = await agg.Where(g => g.First >= monthAgo).Select(g => 1).CountAsync(ct);
        // Buyers with two or more parcels whose latest parcel falls between 30 and 90 days ago.
        var quiet = await agg.Where(g => g.Parcels >= 2 && g.Last < now.AddDays(-30) && g.Last >= ninetyAgo).Select(g => 1).CountAsync(ct);
        // Terminal >= 3 keeps the ratio defined; 1 delivered of 3 terminal gives 0.33, which
        // counts as risky.
        var risky = await agg.Where(g => g.Parcels >= 3 && g.Terminal >= 3 && g.Delivered * 1d / g.Terminal < 0.5).Select(g => 1).CountAsync(ct);

        // Segments overlap, so one buyer can appear in several counts.
        return new[]
        {
            new BuyerSegmentDto("champions", champions),
            new BuyerSegmentDto("repeat", repeat),
            new BuyerSegmentDto("new", newBuyers),
            new BuyerSegmentDto("quiet", quiet),
            new BuyerSegmentDto("risky", risky)
        };
    }
}
