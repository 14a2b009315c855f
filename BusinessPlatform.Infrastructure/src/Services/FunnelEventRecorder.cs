using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Turns persisted state transitions into dedupe-keyed funnel milestones and
/// feeds them through the conversion tracker.
/// 
/// First product, first sale and first due dedupe on the business ID;
/// trial-expired dedupes on the subscription ID. Only shops created within
/// the last <see cref="ShopAgeDays"/> days are considered, so a box starting
/// the system is not reported as thousands of people who just entered an
/// activation funnel.
/// </summary>
public sealed class FunnelEventRecorder : IFunnelEventRecorder
{
    private const int ShopAgeDays = 30;
    private const int RecentDays = 3;

    private readonly AppDbContext _db;
    private readonly IConversionTracker _conversions;

    public FunnelEventRecorder(AppDbContext db, IConversionTracker conversions)
    {
        _db = db;
        _conversions = conversions;
    }

    public async Task<int> RecordAsync(DateTimeOffset now, CancellationToken ct)
    {
        // “New shop” means recently created businesses, not everyone who has
        // never added a product or issued an invoice.
        // Demo accounts are real owned rows but never visitors, so they must not
        // shape the measured population — see DemoAccounts.
        var shopSince = now.AddDays(-ShopAgeDays);
        // RecentDays sets how far back a milestone may be and still be reported. Running more
        // often than every three days overlaps windows, and the dedupe on event ID absorbs that
        // overlap.
        var since = now.AddDays(-RecentDays);
        var demo = DemoAccounts.OwnerIds(_db);

        var businesses = await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => !b.IsDeleted && b.CreatedAtUtc >= shopSince
                && !demo.Contains(b.OwnerUserId))
            .Select(b => new { b.Id, b.OwnerUserId })
            .ToListAsync(ct);

        var candidates = new List<(string Name, string EventId, Guid Owner,
            DateTimeOffset At, Dictionary<string, string>? Properties)>();

        if (businesses.Count > 0)
        {
            var ids = businesses.Select(s => s.Id).ToList();
            var owner = businesses.ToDictionary(s => s.Id, s => s.OwnerUserId);

            void fromFirst(string name, string prefix, IEnumerable<(Guid Id, DateTimeOffset At)> rows)
            {
                // Each milestone uses the shop's earliest timestamp and is kept only if that falls
                // within the last RecentDays days. A shop whose first product is older is never
                // reported for it, even if the shop itself is still new.
                foreach (var r in rows.Where(r => r.At >= since))
                    candidates.Add((name, $"{prefix}.{r.Id:N}", owner[r.Id], r.At,
                        new() { ["business_id"] = r.Id.ToString("N") }));
            }

            // First product — when the shop created its first product.
            var products = await _db.Products.IgnoreQueryFilters().AsNoTracking()
                .Where(p => !p.IsDeleted && ids.Contains(p.BusinessId))
                .GroupBy(p => p.BusinessId)
                .Select(g => new { Id = g.Key, At = g.Min(p => p.CreatedAtUtc) })
                .ToListAsync(ct);
            fromFirst("FirstProduct", "first_product", products.Select(r => (r.Id, r.At)));

            // First sale — a non-cancelled invoice.
            var issued = _db.SalesInvoices.IgnoreQueryFilters().AsNoTracking()
                .Where(i => i.Status != Domain.Enums.DocumentStatus.Cancelled
                    && ids.Contains(i.BusinessId));

            var first = await issued.GroupBy(i => i.BusinessId)
                .Select(g => new { Id = g.Key, At = g.Min(i => i.CreatedAtUtc) })
                .ToListAsync(ct);
            fromFirst("FirstSale", "first_sale", first.Select(r => (r.Id, r.At)));

            // First due invoice — an outstanding balance.
            var due = await issued.Where(i => i.GrandTotal - i.PaidAmount > 0.005m)
                .GroupBy(i => i.BusinessId)
                .Select(g => new { Id = g.Key, At = g.Min(i => i.CreatedAtUtc) })
                .ToListAsync(ct);
            fromFirst("FirstDue", "first_due", due.Select(r => (r.Id, r.At)));
        }

        // Trial expired — the trial ended without a paid period starting.
        var subs = await _db.Subscriptions.AsNoTracking()
            .Where(s => s.TrialEndUtc != null && s.TrialEndUtc <= now && s.TrialEndUtc >= since
                && s.CurrentPeriodStartUtc == null && !demo.Contains(s.OwnerUserId))
            .Select(s => new { s.Id, s.OwnerUserId, End = s.TrialEndUtc!.Value })
            .ToListAsync(ct);

        foreach (var s in subs)
            candidates.Add(("TrialExpired", $"trial_expired.{s.Id:N}",
                s.OwnerUserId, s.End, new()));

        // Returning early avoids a lookup with an empty ID list.
        if (candidates.Count == 0) return 0;

        // Preload every candidate's id in ONE indexed probe instead of a
        // per-row round-trip.
        var wanted = candidates.Select(c => c.EventId).ToList();
        var known = await _db.ConversionEvents.AsNoTracking()
            .Where(e => wanted.Contains(e.EventId))
            .Select(e => e.EventId)
            .ToListAsync(ct);
        var seen = known.ToHashSet();

        var emitted = 0;
        // Candidates whose event ID already exists in ConversionEvents are skipped, so a milestone
        // seen on an earlier run is not sent again. A candidate that recurs inside this batch is
        // not filtered here, because seen is built once before the loop.
        foreach (var c in candidates.Where(c => !seen.Contains(c.EventId)))
        {
            // Only calls where TrackAsync returns true are counted, so the result can be lower
            // than the number of new candidates.
            if (await _conversions.TrackAsync(new(c.Name, c.EventId, c.At,
                new(c.Owner, null, null, null, null, null, null, null,
                    null, null, null, null), null, null, c.Properties, false), ct))
                emitted++;
        }
        return emitted;
    }
}
