/*
 * Builds a public snapshot of real signups: a capped list of recent businesses shown by owner
 * first name and place, a count of businesses created in the last 30 days, and shop tallies by
 * place and by trade. Each query bypasses the global query filters and reapplies its own rules:
 * not deleted, active, owner not a demo account, and no demo session attached.
 */
using BusinessPlatform.Application.Public;
using BusinessPlatform.Domain.Accounts;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Public marketing signals. Thin projections — a registered business and its owner's
/// profile name are already public-by-signup on this platform.
/// </summary>
public sealed partial class PublicService : IPublicService
{
    public async Task<RecentSignupsDto> RecentSignupsAsync(int take, CancellationToken ct)
    {
        // Keeps take between 1 and 200, so 0 or a negative value yields 1 and 500 yields 200; the
        // fetch below then reads at most 800 rows.
        take = Math.Clamp(take, 1, 200);
        // Demo owner ids are gathered once and reused by all three queries.
        var demoOwners = DemoAccounts.OwnerIds(_db);
        // Rows come newest first at four times take, because repeat owners and rows without a
        // usable first name or place are dropped in the loop.
        var recentRows = await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => !b.IsDeleted && b.IsActive && !demoOwners.Contains(b.OwnerUserId))
            .Where(b => !_db.DemoSessions.Any(d => d.BusinessId == b.Id))
            .Join(_db.AccountProfiles.AsNoTracking(), b => b.OwnerUserId, p => p.UserId,
                  (b, p) => new { b, p })
            .OrderByDescending(x => x.b.CreatedAtUtc)
            .Select(x => new
            {
                x.b.OwnerUserId, x.p.FullName, x.b.Type, x.b.CreatedAtUtc,
                x.b.District, x.b.City,
                SeenCity = _db.MarketingIdentities
                    .Where(i => i.UserId == x.b.OwnerUserId && i.Country == "BD")
                    .Select(i => i.City)
                    .FirstOrDefault(),
            })
            .Take(take * 4) // headroom: demo-like names are filtered out below
            .ToListAsync(ct);

        // Holds one entry per owner, so an owner with several businesses appears only with the
        // newest one.
        var seen = new HashSet<Guid>();
        var recent = new List<RecentSignupDto>();
        foreach (var r in recentRows)
        {
            // With take 5 and 20 rows fetched, fewer than 5 can remain if too many rows are
            // dropped.
            if (recent.Count >= take) break;
            if (!seen.Add(r.OwnerUserId)) continue;
            var first = PublicFirstName(r.FullName);
            // District wins over city, which wins over the Bangladesh marketing city.
            var city = FirstNonBlank(r.District, r.City, r.SeenCity);
            if (first is not null && city is not null)
                recent.Add(new RecentSignupDto(first, city, r.Type, r.CreatedAtUtc));
        }

        // A rolling 30 days back from the current UTC time, not a calendar month.
        var since = DateTimeOffset.UtcNow.AddDays(-30);
        var shopsLast30Days = await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .CountAsync(b => !b.IsDeleted && b.IsActive && b.CreatedAtUtc >= since
                && !demoOwners.Contains(b.OwnerUserId)
                && !_db.DemoSessions.Any(d => d.BusinessId == b.Id), ct);

        // By place and trade: demo/dummy filtered in-DB, then aggregated in memory.
        var keyed = await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => !b.IsDeleted && b.IsActive && !demoOwners.Contains(b.OwnerUserId)
                && !_db.DemoSessions.Any(d => d.BusinessId == b.Id))
            .Select(b => new
            {
                b.Type, b.District, b.City,
                SeenCity = _db.MarketingIdentities
                    .Where(i => i.UserId == b.OwnerUserId && i.Country == "BD")
                    .Select(i => i.City)
                    .FirstOrDefault(),
            })
            .ToListAsync(ct);

        // Places are grouped case-insensitively; only places with two or more shops count, keeping
        // the top 16 with ties ordered by name.
        var places = keyed
            .Select(r => CanonicalPlace(FirstNonBlank(r.District, r.City, r.SeenCity)))
            .Where(p => p is not null)
            .GroupBy(p => p!, StringComparer.OrdinalIgnoreCase)
            .Select(g => new PlaceShopsDto(g.Key, g.Count()))
            .Where(p => p.Shops >= 2)
            .OrderByDescending(p => p.Shops)
            .ThenBy(p => p.Place, StringComparer.Ordinal)
            .Take(16)
            .ToList();

        // Trades need three or more shops, and the top 10 are kept; ties keep their grouping order
        // because the sort is stable.
        var byTrade = keyed
            .GroupBy(r => r.Type)
            .Select(g => new TradeShopsDto(g.Key, g.Count()))
            .Where(t => t.Shops >= 3)
            .OrderByDescending(t => t.Shops)
            .Take(10)
            .ToList();

        return new RecentSignupsDto(shopsLast30Days, recent, places, byTrade);
    }
}
