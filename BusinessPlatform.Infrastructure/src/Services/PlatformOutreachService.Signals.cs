/*
 * Builds one outreach record per account by reading each source table once into memory and then
 * joining the results in a single loop. Profiles, businesses, product counts, invoice totals,
 * subscriptions, desktop licences, team memberships, affiliate links and last activity days are
 * each loaded into dictionaries or sets keyed by user or business id. Owners who have businesses
 * but no profile row are filled in from the directory, so both kinds of account go through the
 * same loop.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Accounts;
using BusinessPlatform.Domain.Desktop;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Builds one outreach signal per account: contact details, owned businesses,
/// product and sales activity, subscription state and desktop licence state.
/// </summary>
public sealed partial class PlatformOutreachService : IPlatformOutreachService
{
    /// <summary>
    /// Returns profile-backed accounts first and directory-backed owners after them. A profile with
    /// no business still yields a signal with zero counts, unless the user is a team member or
    /// affiliate.
    /// </summary>
    private async Task<List<AccountSignal>> LoadSignalsAsync(CancellationToken ct)
    {
        // The named demo accounts are a fixed test population, never outreach targets.
        var demoOwners = DemoAccounts.OwnerIds(_db);
        // Demo owners are filtered here; their businesses still enter the owner map but are
        // also kept out of the orphan lookup below, so they are never emitted.
        var profiles = await _db.AccountProfiles.AsNoTracking()
            .Where(p => !demoOwners.Contains(p.UserId))
            .Select(p => new { p.UserId, p.Email, p.FullName, p.Phone, p.CreatedAtUtc })
            .ToListAsync(ct);

        // Global query filters are bypassed so that businesses from every tenant are read.
        // Soft-deleted rows are excluded explicitly instead.
        var businesses = await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => !b.IsDeleted)
            .Select(b => new { b.Id, b.OwnerUserId, b.Name, b.CreatedAtUtc })
            .ToListAsync(ct);

        var businessIds = businesses.Select(b => b.Id).ToList();
        // When there are no businesses, both the product and the sales queries are skipped and
        // replaced by empty dictionaries. Later lookups then read zero.
        var products = businessIds.Count == 0
            ? new Dictionary<Guid, int>()
            : await _db.Products.IgnoreQueryFilters().AsNoTracking()
                .Where(p => !p.IsDeleted)
                .GroupBy(p => p.BusinessId)
                .Select(g => new { Id = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.Id, x => x.Count, ct);

        // Every activity signal in one pass: total, last 30 days, first doc,
        // and yesterday.
        var since30 = PlatformClock.Today().AddDays(-30);
        // Both cut-offs are platform-clock days. If today is the 31st, since30 is the 1st, and
        // Docs30 counts invoices dated on or after it.
        var yesterday = PlatformClock.Today().AddDays(-1);
        // Draft invoices are left out of every figure. The nullable casts make Min and Sum return
        // null on an empty group, and ?? 0 turns those sums into zero.
        var sales = businessIds.Count == 0
            ? new Dictionary<Guid, (int Docs, int Docs30, DateOnly? First, decimal Yesterday, decimal Total)>()
            : (await _db.SalesInvoices.IgnoreQueryFilters().AsNoTracking()
                .Where(i => i.Status != DocumentStatus.Draft)
                .GroupBy(i => i.BusinessId)
                .Select(g => new
                {
                    Id = g.Key,
                    Docs = g.Count(),
                    Docs30 = g.Count(i => i.Date >= since30),
                    First = g.Min(i => (DateOnly?)i.Date),
                    Yesterday = g.Where(i => i.Date == yesterday).Sum(i => (decimal?)i.GrandTotal) ?? 0,
                    Total = g.Sum(i => (decimal?)i.GrandTotal) ?? 0,
                })
                .ToListAsync(ct))
                .ToDictionary(x => x.Id, x => (x.Docs, x.Docs30, x.First, x.Yesterday, x.Total));

        var subscriptions = await _db.Subscriptions.AsNoTracking()
            .Select(s => new { s.OwnerUserId, s.Status, s.TrialEndUtc, s.CurrentPeriodStartUtc, s.CurrentPeriodEndUtc })
            .ToListAsync(ct);
        // One row is kept per owner, the first one the query returned, so each owner maps to a
        // single subscription.
        var subs = subscriptions
            .GroupBy(s => s.OwnerUserId)
            .ToDictionary(g => g.Key, g => g.First());

        var nowUtc = DateTimeOffset.UtcNow;

        // Only key-type licences count here. Each must be active, bound to an owner, and either
        // without an expiry or expiring after nowUtc.
        var activated = await _db.DesktopLicenses.IgnoreQueryFilters().AsNoTracking()
            .Where(l => l.OwnerUserId != null
                && l.Kind == DesktopLicenseKind.Key
                && l.Status == DesktopLicenseStatus.Active
                && (l.ExpiresAtUtc == null || l.ExpiresAtUtc > nowUtc))
            .Select(l => new { Owner = l.OwnerUserId!.Value, l.Entitlements, l.CloudServicesUntilUtc })
            .ToListAsync(ct);

        // Owners in this set are reported as Active further down, whatever their subscription row
        // says.
        var paid = activated.Select(l => l.Owner).ToHashSet();
        // This is the subset of licensed owners whose licence currently includes cloud services,
        // judged at the same nowUtc.
        var hasCloud = activated
            .Where(l => LifetimeCloud.IsOn(l.Entitlements, l.CloudServicesUntilUtc, nowUtc))
            .Select(l => l.Owner).ToHashSet();

        var byOwner = businesses
            .GroupBy(b => b.OwnerUserId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Only active members count; a removed one is not.
        var members = await _db.BusinessMembers.IgnoreQueryFilters().AsNoTracking()
            .Where(m => m.IsActive)
            .Select(m => m.AegisUserId)
            .Distinct()
            .ToListAsync(ct);
        var onTeams = members.ToHashSet();

        var affiliates = await _db.Affiliates.AsNoTracking()
            .Where(a => a.UserId != null)
            .Select(a => a.UserId!.Value)
            .ToListAsync(ct);
        var refers = affiliates.ToHashSet();

        var profileIds = profiles.Select(p => p.UserId).ToHashSet();

        // The last platform-clock day each user was active in a client app; users with no
        // activity rows get no entry.
        var lastActive = await _db.ClientActivityDays.AsNoTracking()
            .GroupBy(a => a.UserId)
            .Select(g => new { g.Key, Last = g.Max(a => a.Day) })
            .ToDictionaryAsync(x => x.Key, x => x.Last, ct);

        // Owners with businesses but no profile row are looked up in the
        // directory instead.
        var orphanIds = byOwner.Keys.Where(owner => !profileIds.Contains(owner))
            .Except(await demoOwners.ToListAsync(ct)).ToList();
        // The directory is called only when at least one orphan exists, and it receives all of
        // their ids in one batch.
        var orphans = orphanIds.Count == 0
            ? new Dictionary<Guid, DirectoryAccount>()
            : await _directory.GetAccountsAsync(orphanIds, ct);

        var signals = new List<AccountSignal>(profiles.Count + orphanIds.Count);

        foreach (var (owner, email, name, phone, registered) in profiles
            .Select(p => (p.UserId, p.Email, p.FullName, p.Phone, p.CreatedAtUtc))
            .Concat(orphans.Values.Select(a => (a.UserId, (string?)a.Email, a.DisplayName ?? a.UserName, a.Phone, a.CreatedAtUtc))))
        {
            // For an account with no businesses, this is an empty list, so every sum below is
            // zero.
            var owned = byOwner.GetValueOrDefault(owner) ?? new();

            // Team members and affiliates without a business of their own
            // are not outreach targets.
            if (owned.Count == 0 && (onTeams.Contains(owner) || refers.Contains(owner)))
                continue;

            // Picks the business with the most non-draft invoices, and among equals the one
            // created most recently. Example: A and B both have 5 documents and B was created
            // later, so B is chosen. A business with no invoices reads as a default tuple with 0
            // documents.
            var span = owned
                .OrderByDescending(b => sales.GetValueOrDefault(b.Id).Docs)
                .ThenByDescending(b => b.CreatedAtUtc)
                .FirstOrDefault();
            var sub = subs.GetValueOrDefault(owner);
            // With no subscription row the state is null. Otherwise it is derived from the stored
            // status, trial end and period end at the current time.
            var state = sub is null
                ? (SubscriptionStatus?)null
                : SubscriptionState.At(
                    sub.Status, sub.TrialEndUtc, sub.CurrentPeriodEndUtc, DateTimeOffset.UtcNow);

            // A paid licence forces the status to Active and clears the trial end. The flag after
            // the yesterday total is true only for licensed owners who lack cloud services and
            // whose subscription state is not Active. The first-sale date is the earliest non-null
            // date across owned businesses, or null when none exist. The last active day becomes
            // midnight at the platform clock's offset.
            signals.Add(new AccountSignal(
                owner, email, name, phone,
                span?.Id, span?.Name,
                owned.Count,
                owned.Sum(b => products.GetValueOrDefault(b.Id)),
                owned.Sum(b => sales.GetValueOrDefault(b.Id).Docs),
                owned.Sum(b => sales.GetValueOrDefault(b.Id).Docs30),
                paid.Contains(owner) ? SubscriptionStatus.Active : state,
                paid.Contains(owner) ? null : sub?.TrialEndUtc,
                registered,
                sub?.CurrentPeriodStartUtc,
                owned.Select(b => sales.GetValueOrDefault(b.Id).First).Where(d => d.HasValue).Min(),
                owned.Sum(b => sales.GetValueOrDefault(b.Id).Yesterday),
                paid.Contains(owner) && !hasCloud.Contains(owner) && state != SubscriptionStatus.Active,
                owned.Sum(b => sales.GetValueOrDefault(b.Id).Total),
                lastActive.TryGetValue(owner, out var seen)
                    ? new DateTimeOffset(seen.ToDateTime(TimeOnly.MinValue), PlatformClock.Offset)
                    : null));
        }

        return signals;
    }
}
