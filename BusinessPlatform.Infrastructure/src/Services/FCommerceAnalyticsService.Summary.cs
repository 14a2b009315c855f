using BusinessPlatform.Application.Courier;
using BusinessPlatform.Domain.Courier;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Implements <see cref="IFCommerceAnalyticsService"/> via set-based aggregation
/// against the courier consignments mirror. The caller's date range is the only thing
/// that varies, no per-row hydration. All counts come out as ints; revenue uses
/// <c>decimal</c> for accuracy against the COD ledger.
/// </summary>
public sealed partial class FCommerceAnalyticsService : IFCommerceAnalyticsService
{
    public async Task<FCourierSummaryDto> SummaryAsync(
        DateOnly from,
        DateOnly to,
        CancellationToken ct)
    {
        // Every query below starts from the same range-filtered source, so counts, totals and
        // customer figures always describe the same set of parcels.
        var q = InRange(from, to);

        // One aggregate round-trip covers the outcome-bucket counts AND the COD-totals
        // (delivered COD, in-flight pending COD). Then two more queries for the
        // customer-cohort fields (UniqueCustomers, RepeatCustomers). EF translates the
        // outcome counts into a single COUNT(*) FILTER (...) query and the SUMs into
        // sibling aggregates — all in one SELECT.
        var counts = await q
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Parcels     = g.Count(),
                Delivered   = g.Count(x => x.Outcome == CourierOutcome.Delivered),
                Returned    = g.Count(x => x.Outcome == CourierOutcome.Returned),
                Cancelled   = g.Count(x => x.Outcome == CourierOutcome.Cancelled),
                Refunded    = g.Count(x => x.Outcome == CourierOutcome.Refunded),
                Pending     = g.Count(x => x.Outcome == CourierOutcome.Pending),
                Processing  = g.Count(x => x.Outcome == CourierOutcome.Processing),
                Shipped     = g.Count(x => x.Outcome == CourierOutcome.Shipped),
                Unknown     = g.Count(x => x.Outcome == CourierOutcome.Unknown),
                Collected   = g.Where(x => x.Outcome == CourierOutcome.Delivered)
                              .Sum(x => (decimal?)x.CodAmount) ?? 0m,
                PendingCod  = g.Where(x => x.Outcome == CourierOutcome.Pending
                                        || x.Outcome == CourierOutcome.Processing
                                        || x.Outcome == CourierOutcome.Shipped)
                              .Sum(x => (decimal?)x.CodAmount) ?? 0m,
                Fees        = g.Where(x => x.Outcome == CourierOutcome.Delivered)
                              .Sum(x => (decimal?)(x.DeliveryCharge + x.CodCharge)) ?? 0m,
            })
            .SingleOrDefaultAsync(ct);

        // Customer cohort is computed against the *deduped* denominator — phone-based
        // identity isn't part of the outcome-bucket aggregate, so doing it here keeps
        // the main aggregate query straightforward.
        var uniqueCustomers = await q
            .Where(c => c.PhoneNormalized != null)
            .Select(c => c.PhoneNormalized)
            .Distinct()
            .CountAsync(ct);

        // Phones seen on two or more parcels in the range count as repeat customers; a single
        // parcel never makes one. Null phones are excluded, matching the unique count.
        var repeatPhones = q
            .Where(c => c.PhoneNormalized != null)
            .GroupBy(c => c.PhoneNormalized)
            .Where(g => g.Count() >= 2)
            .Select(g => g.Key);
        var repeatCustomers = await repeatPhones.CountAsync(ct);

        // ---- derived rates -----------------------------------------------------
        var delivered = counts?.Delivered ?? 0;
        // A range with no rows makes the grouped query return nothing, so every count falls back
        // to 0.
        var returned  = counts?.Returned  ?? 0;
        var cancelled = counts?.Cancelled ?? 0;
        var refunded  = counts?.Refunded  ?? 0;
        // Only finished outcomes form the rate denominator, so in-flight and Unknown parcels don't
        // dilute the rates. For example, 80 delivered, 15 returned, 3 cancelled and 2 refunded
        // give 100 terminal, an 80% delivery rate and a 15% return rate.
        var terminal  = delivered + returned + cancelled + refunded;

        // An empty or all-in-flight range has zero terminal parcels; it reports 0 rather than
        // dividing by zero.
        var deliveryRatePct = terminal == 0
            ? 0d
            : delivered * 100.0 / terminal;

        var returnRatePct = terminal == 0
            ? 0d
            : returned * 100.0 / terminal;

        // Average collection per delivery uses the delivered COD total over delivered count, e.g.
        // 12,500 over 50 deliveries gives 250. Zero deliveries yield 0.
        var avgCodPerDelivery = delivered == 0
            ? 0m
            : (counts?.Collected ?? 0m) / delivered;

        // Parcels still in Pending, Processing or Shipped are reported as one Pending figure, the
        // same three outcomes whose COD sums into PendingCod.
        var pending = (counts?.Pending ?? 0) + (counts?.Processing ?? 0) + (counts?.Shipped ?? 0);

        return new FCourierSummaryDto(
            From:               from,
            To:                 to,
            Parcels:            counts?.Parcels ?? 0,
            Delivered:          delivered,
            InTransit:          pending,
            Returned:           returned,
            Cancelled:          cancelled,
            Refunded:           refunded,
            Unknown:            counts?.Unknown ?? 0,
            DeliveryRate:       deliveryRatePct,
            ReturnRate:         returnRatePct,
            CodCollected:       counts?.Collected ?? 0m,
            CodPending:         counts?.PendingCod ?? 0m,
            AvgParcelValue:     avgCodPerDelivery,
            TotalFees:          counts?.Fees ?? 0m,
            Buyers:             uniqueCustomers,
            RepeatBuyers:       repeatCustomers);
    }
}
