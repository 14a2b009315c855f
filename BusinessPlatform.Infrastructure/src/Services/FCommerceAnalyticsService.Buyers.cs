using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Courier;
using BusinessPlatform.Domain.Courier;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Read-side F-commerce analytics: the buyer audience (distinct normalised
/// phones from the consignment history). Public interfaces use the F-commerce
/// "buyer" vocabulary; persistence keeps the domain word (phone-centric = buyer).
///
/// List page: EF translates the aggregate + filter to SQL
/// (COUNT/SUM/MIN/MAX/GROUP BY, NpgsqlDbFunctions), the count query runs over
/// the filtered groups, and the page query materialises one page of rows;
/// only the rows actually returned get a profile lookup.
/// </summary>
public sealed partial class FCommerceAnalyticsService : IFCommerceAnalyticsService
{
    /// <summary>
    /// Buyer profiles are looked up per page rather than for the whole
    /// distinct-phone set.
    /// </summary>
    public async Task<PagedResult<BuyerDto>> BuyersAsync(ParcelQuery query, CancellationToken ct)
    {
        var req = new PageRequest(query.Page, query.PageSize);

        var filtered = _db.CourierConsignments.AsNoTracking().Where(c => c.PhoneNormalized != null);

        // From/To filter the buyer list by last-activity date (coalesced)
        if (query.From is { } from)
        {
            var start = DhakaDayStart(from);
            filtered = filtered.Where(c => (c.OrderedAt ?? c.CreatedAtUtc) >= start);
        }
        if (query.To is { } to)
        {
            // The upper bound is the start of the day after To and the comparison is strict, so
            // every order on the To day itself is included.
            var end = DhakaDayStart(to.AddDays(1));
            filtered = filtered.Where(c => (c.OrderedAt ?? c.CreatedAtUtc) < end);
        }

        // match on the buyer's phone and their name (free-text client search)
        if (!string.IsNullOrWhiteSpace(query.Search))
            foreach (var pat in SearchTerms.Patterns(query.Search))
            {
                // Each loop pass copies the pattern into its own local, and each pass adds another
                // Where. Because those filters stack, every search term must match the phone or
                // the name.
                var p = pat;
                filtered = filtered.Where(c => EF.Functions.ILike(c.PhoneNormalized!, p, "\\")
                    || (c.RecipientName != null && EF.Functions.ILike(c.RecipientName, p, "\\")));
            }

        var by = filtered.GroupBy(c => c.PhoneNormalized!);
        var rows = by.Select(g => new
        {
            Phone = g.Key,
            Parcels = g.Count(),
            Delivered = g.Count(x => x.Outcome == CourierOutcome.Delivered),
            Terminal = g.Count(x => x.Outcome == CourierOutcome.Delivered
                                 || x.Outcome == CourierOutcome.Cancelled
                                 || x.Outcome == CourierOutcome.Returned
                                 || x.Outcome == CourierOutcome.Refunded),
            LifetimeCod = g.Where(x => x.Outcome == CourierOutcome.Delivered)
                           .Sum(x => (decimal?)x.CodAmount) ?? 0,
            First = g.Min(x => x.OrderedAt ?? x.CreatedAtUtc),
            Last = g.Max(x => x.OrderedAt ?? x.CreatedAtUtc),
            Valid = g.Any(x => x.PhoneValid)
        });

        // Filter pills: evaluated over the whole (search/date-filtered) buyer set
        // server-side — translated to SQL like the rest of the query — so paging
        // and the totals stay correct for any chip, not just the loaded page.
        switch (query.Filter?.Trim().ToLowerInvariant())
        {
            case "repeat":    // bought from us at least twice
                rows = rows.Where(g => g.Parcels >= 2);
                break;
            case "risky":     // chronic non-delivery: mostly returned / unreachable
                // The ratio is taken over terminal parcels only, so parcels still in transit
                // neither help nor hurt. Multiplying by 1d forces floating division; integer
                // division would give 0 for every mix short of all-delivered. Example: 1 delivered
                // out of 4 terminal is 0.25, so the buyer is risky.
                rows = rows.Where(g => g.Parcels >= 3 && g.Terminal >= 3 && g.Delivered * 1d / g.Terminal < 0.5);
                break;
            case "champions": // loyal + reliable, with enough history to be meaningful
                // The Terminal > 0 check guards the division and is already implied by Delivered
                // >= 5. Example: 8 delivered out of 10 terminal is exactly 0.80, which qualifies.
                rows = rows.Where(g => g.Delivered >= 5 && g.Terminal > 0 && g.Delivered * 1d / g.Terminal >= 0.80);
                break;
            case "new":       // first seen in the last 30 days
                var cutoff = DateTimeOffset.UtcNow.AddDays(-30);
                rows = rows.Where(g => g.First >= cutoff);
                break;
            case "quiet":     // slipping away: 2+ orders, last one 30–90 days ago
                var now = DateTimeOffset.UtcNow;
                // This is a window, not a threshold: a buyer whose last order was 91 or more days
                // ago drops out of this pill as well as buyers active in the last 30 days.
                rows = rows.Where(g => g.Parcels >= 2 && g.Last < now.AddDays(-30) && g.Last >= now.AddDays(-90));
                break;
        }

        // The count runs over the same filtered groups as the page, so the total matches the
        // selected pill and not just the rows on this page.
        var total = await rows.CountAsync(ct);
        // LifetimeCod can tie, for example at 0 for buyers with nothing delivered, and Parcels can
        // tie too. Rows tied on both have no fixed order, so they may move between pages.
        var page = await rows.OrderByDescending(g => g.LifetimeCod).ThenByDescending(g => g.Parcels)
            .Skip(req.Skip).Take(req.NormalizedSize).ToListAsync(ct);
        // Profiles are fetched only for the phones on this page. A phone with no profile leaves pr
        // as null, and every profile field then falls back to null, 0 or false.
        var profiles = await LoadBuyerProfilesAsync(page.Select(p => p.Phone).ToList(), ct);

        var buyers = page.Select(g =>
        {
            profiles.TryGetValue(g.Phone, out var pr);
            return new BuyerDto(g.Phone, pr?.Name, pr?.District, pr?.Address, g.Valid, g.Parcels, g.Delivered,
                                g.Terminal == 0 ? 0 : g.Delivered * 100d / g.Terminal, g.LifetimeCod, g.First, g.Last);
        }).ToList();
        return new PagedResult<BuyerDto>(buyers, total, req.NormalizedPage, req.NormalizedSize);
    }
}
