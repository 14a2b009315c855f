/*
 * Builds admin rows for businesses and for lapsed subscription owners. It loads the base rows
 * first, then runs separate lookup queries keyed into dictionaries, and joins them in memory.
 * ListBusinessesAsync filters businesses by demo ownership and type. It then adds activity counts
 * and owner contact details, with signup fallbacks, plus the newest subscription, lifetime licence
 * keys and last activity. BuildLapsedAccountsAsync takes a list of lapsed subscriptions it is
 * given and adds each owner's profile, plan name and last activity. Lookups that find nothing give
 * zero or null in the row.
 */
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Marketing;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformInsightsService(ApplicationDbContext db) : IPlatformInsightsService
{
    // ── ListBusinessesAsync ───────────────────────────────────────────────────

    public async Task<IReadOnlyList<PlatformBusinessRowDto>> ListBusinessesAsync(
        BusinessType? type = null, PlatformBusinessFilter filter = PlatformBusinessFilter.NonDemo,
        CancellationToken ct = default)
    {
        var demoOwners = DemoOwnerIds();   // accounts a demo-seeding run created — never platform data
        // The 90-day window starts at a UTC calendar date, and the test is >=, so invoices dated
        // on the boundary day count.
        var since90    = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-90);

        // 1) businesses (optionally by type), ordered by name so the grid is stable
        var biz = db.Businesses.AsNoTracking();
        // DemoOnly keeps only businesses owned by demo accounts and NonDemo drops them; any other
        // filter value applies no demo restriction.
        if (filter == PlatformBusinessFilter.DemoOnly) biz = biz.Where(b => demoOwners.Contains(b.OwnerUserId));
        else if (filter == PlatformBusinessFilter.NonDemo) biz = biz.Where(b => !demoOwners.Contains(b.OwnerUserId));
        // A null type means businesses of every type are returned.
        if (type is not null) biz = biz.Where(b => b.Type == type);
        // Docs90 and Value90 are correlated subqueries in the same SQL statement; casting
        // GrandTotal to decimal? makes Sum yield null when there are no invoices, which ?? turns
        // into 0.
        var businesses = await biz.OrderBy(b => b.Name)
            .Select(b => new
            {
                b.Id, b.Name, b.Type, b.IsActive, b.OwnerUserId, b.CreatedAtUtc, b.City,
                Docs90  = db.SalesInvoices.Count(s => s.BusinessId == b.Id && !s.IsCancelled && s.InvoiceDate >= since90),
                Value90 = db.SalesInvoices.Where(s => s.BusinessId == b.Id && !s.IsCancelled && s.InvoiceDate >= since90)
                            .Sum(s => (decimal?)s.GrandTotal) ?? 0m,
            })
            .ToListAsync(ct);
        // The ids and ownerIds lists drive every later query.
        var ids = businesses.Select(b => b.Id).ToList();
        // With no matching businesses the method returns at once and skips all follow-up queries.
        if (ids.Count == 0)
            return [];
        // Owners are distinct because one owner can hold several businesses, and profiles,
        // subscriptions, keys and activity are all looked up per owner.
        var ownerIds = businesses.Select(b => b.OwnerUserId).Distinct().ToList();

        // 2) each breakdown keyed by business
        var products = await db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.BusinessId))
            .GroupBy(p => p.BusinessId)
            .Select(g => new { BusinessId = g.Key, Total = g.Count(), Services = g.Count(p => p.Kind == ProductKind.Service) })
            .ToDictionaryAsync(x => x.BusinessId, ct);
        // Each breakdown dictionary only holds businesses that have rows, so absent ones become
        // zero during assembly. Product Total includes services: 12 products with 3 services
        // yields 9 goods and 3 services.
        var parties = await db.Parties.AsNoTracking()
            .Where(p => ids.Contains(p.BusinessId))
            .GroupBy(p => p.BusinessId)
            .Select(g => new { BusinessId = g.Key, Total = g.Count(), Customers = g.Count(p => p.IsCustomer) })
            .ToDictionaryAsync(x => x.BusinessId, ct);
        // Unlike Docs90, these sales figures span all time excluding cancelled invoices, and Last
        // is the latest invoice date.
        var sales = await db.SalesInvoices.AsNoTracking()
            .Where(s => ids.Contains(s.BusinessId) && !s.IsCancelled)
            .GroupBy(s => s.BusinessId)
            .Select(g => new { BusinessId = g.Key, Docs = g.Count(), Value = g.Sum(s => s.GrandTotal), Last = g.Max(s => s.InvoiceDate) })
            .ToDictionaryAsync(x => x.BusinessId, ct);
        // Purchases are totalled the same way as sales, but without a last-invoice date.
        var purchases = await db.PurchaseInvoices.AsNoTracking()
            .Where(p => ids.Contains(p.BusinessId) && !p.IsCancelled)
            .GroupBy(p => p.BusinessId)
            .Select(g => new { BusinessId = g.Key, Docs = g.Count(), Value = g.Sum(p => p.GrandTotal) })
            .ToDictionaryAsync(x => x.BusinessId, ct);

        // 3) owners, with the signup email/name for those that have no profile row
        var owners = await db.Set<LegacyUser>().AsNoTracking()
            .Where(u => ownerIds.Contains(u.Id))
            .Select(u => new { UserId = u.Id, u.Email, u.FullName, u.Phone })
            .ToDictionaryAsync(p => p.UserId, ct);
        // Only owners with no LegacyUser row get the separate fallback email and name lookups.
        var missing = ownerIds.Where(id => !owners.ContainsKey(id)).ToList();
        var fallbackEmails = await LoadFallbackEmailsAsync(missing, ct);
        var fallbackNames  = await LoadFallbackNamesAsync(missing, ct);

        // 4) the newest non-superseded subscription per owner, with its plan name
        var subs = (await db.Subscriptions.AsNoTracking()
                .Where(s => ownerIds.Contains(s.OwnerUserId))
                .Where(s => s.Status != SubscriptionStatus.Superseded)
                .Join(db.Plans.AsNoTracking(),
                    s => s.PlanId, p => p.Id,
                    (s, p) => new { s.OwnerUserId, s.Status, PlanName = p.Name, s.TrialEndUtc,
                                    s.CurrentPeriodEndUtc, s.CreatedAtUtc })
                .ToListAsync(ct))
            .GroupBy(s => s.OwnerUserId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(s => s.CreatedAtUtc).First());
        // Membership roles and employees are counted per business; a business with none reads 0
        // through GetValueOrDefault.
        var members   = await CountByBusinessAsync(db, db.BusinessMembershipRoles.AsNoTracking(), ids);
        var employees = await CountByBusinessAsync(db, db.Employees.AsNoTracking(), ids);
        // The query keeps unrevoked, non-Custom keys of these owners, then filters in memory for
        // notes mentioning lifetime or no expiry, ignoring case. The shown date is when the key
        // was consumed, or when it was created if it never was.
        var lifetimeKeys = (await db.PlanLicenceKeys.AsNoTracking()
                .Where(k => k.RevokedAtUtc == null
                         && k.BillingCycle != BillingCycle.Custom
                         && k.OwnerUserId.HasValue && ownerIds.Contains(k.OwnerUserId.Value))
                .Select(k => new { k.OwnerUserId, k.BillingCycle, k.PeriodBonusMonths, k.Note,
                                   k.RenewsFromId, k.CreatedAtUtc, k.ConsumedAtUtc })
                .ToListAsync(ct))
            .Where(k => k.Note != null && (k.Note.Contains("lifetime", StringComparison.OrdinalIgnoreCase)
                                        || k.Note.Contains("No expiry", StringComparison.OrdinalIgnoreCase)))
            .ToDictionary(k => k.OwnerUserId!.Value,
                          k => new AdminLifetimeDto(k.Note, k.BillingCycle, k.PeriodBonusMonths,
                                                    k.RenewsFromId, k.ConsumedAtUtc ?? k.CreatedAtUtc));
        // Owners with no activity record get a null last-active time in the row.
        var lastActive = await db.Set<UserLastActive>().AsNoTracking()
            .Where(x => ownerIds.Contains(x.UserId))
            .ToDictionaryAsync(x => x.UserId, x => x.LastActiveAtUtc, ct);

        // Rows keep the name order of the first query; each business is merged with its
        // per-business and per-owner lookups.
        return businesses.Select(r =>
        {
            var product  = products.GetValueOrDefault(r.Id);
            var party    = parties.GetValueOrDefault(r.Id);
            var sale     = sales.GetValueOrDefault(r.Id);
            var purchase = purchases.GetValueOrDefault(r.Id);
            var owner    = owners.GetValueOrDefault(r.OwnerUserId);
            // The subscription picked is the owner's newest non-superseded one by CreatedAtUtc,
            // chosen in memory after the join, so every business of that owner shows the same plan
            // and status.
            var sub      = subs.GetValueOrDefault(r.OwnerUserId);
            // a running paid period hides the lifetime key
            var running  = sub is not null && sub.Status == SubscriptionStatus.Active
                           && (sub.CurrentPeriodEndUtc is null || sub.CurrentPeriodEndUtc > DateTimeOffset.UtcNow);
            // The status passes the stored status, trial end, period end and the current time to
            // SubscriptionState.At. A business with no invoices in 90 days is labelled dormant,
            // otherwise SizeOf grades its 90-day value. The end date is the trial end for Trial
            // and the period end otherwise. An Active subscription whose period ends next month
            // counts as running, so its lifetime key is hidden.
            return new PlatformBusinessRowDto(
                r.Id, r.Name, r.Type, r.IsActive, r.OwnerUserId,
                owner?.Email ?? fallbackEmails.GetValueOrDefault(r.OwnerUserId),
                owner?.FullName ?? fallbackNames.GetValueOrDefault(r.OwnerUserId),
                sub is null ? (SubscriptionStatus?)null : SubscriptionState.At(sub.Status, sub.TrialEndUtc, sub.CurrentPeriodEndUtc, DateTimeOffset.UtcNow),
                sub?.PlanName,
                (product?.Total ?? 0) - (product?.Services ?? 0), product?.Services ?? 0,
                party?.Total ?? 0, party?.Customers ?? 0,
                sale?.Docs ?? 0, Round(sale?.Value ?? 0m),
                r.Docs90, Round(r.Value90),
                purchase?.Docs ?? 0, Round(purchase?.Value ?? 0m),
                members.GetValueOrDefault(r.Id), employees.GetValueOrDefault(r.Id),
                sale?.Last, r.CreatedAtUtc,
                r.Docs90 == 0 ? "dormant" : SizeOf(r.Value90),
                r.City, owner?.Phone,
                sub is null ? null : (sub.Status == SubscriptionStatus.Trial ? sub.TrialEndUtc : sub.CurrentPeriodEndUtc),
                running ? null : lifetimeKeys.GetValueOrDefault(r.OwnerUserId),
                lastActive.TryGetValue(r.OwnerUserId, out var at) ? at : (DateTimeOffset?)null);
        }).ToList();
    }

    // ── lapsed accounts ───────────────────────────────────────────────────────

    async Task<IReadOnlyList<LapsedAccountDto>> BuildLapsedAccountsAsync(
        IReadOnlyList<(Guid OwnerUserId, Guid PlanId, BillingCycle BillingCycle, decimal Amount,
                       DateTimeOffset StartedAtUtc, DateTimeOffset? EndedAtUtc)> lapsed,
        CancellationToken ct)
    {
        // An owner may appear in several lapsed entries; the distinct list keeps the lookups
        // small.
        var ownerIds = lapsed.Select(l => l.OwnerUserId).Distinct().ToList();
        var profiles = await db.Set<LegacyUser>().AsNoTracking()
            .Where(u => ownerIds.Contains(u.Id))
            .Select(u => new { UserId = u.Id, u.Email, u.FullName, u.Phone })
            .ToDictionaryAsync(p => p.UserId, ct);
        // Plan names are fetched once for all distinct plans in the input.
        var planIds = lapsed.Select(l => l.PlanId).Distinct().ToList();

        // signup name/email only for owners without a profile row
        var missing = ownerIds.Where(id => !profiles.ContainsKey(id)).ToList();
        // As in the business list, signup names and emails are only loaded for owners lacking a
        // profile row.
        var names  = await LoadFallbackNamesAsync(missing, ct);
        var emails = await LoadFallbackEmailsAsync(missing, ct);

        // A plan id with no Plans row yields an empty plan name instead of null.
        var planNames = await db.Plans.AsNoTracking()
            .Where(p => planIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        // Missing activity again maps to a null last-active time.
        var lastActive = await db.Set<UserLastActive>().AsNoTracking()
            .Where(x => ownerIds.Contains(x.UserId))
            .ToDictionaryAsync(x => x.UserId, x => x.LastActiveAtUtc, ct);

        // One row is produced per input entry, in input order, with duplicates kept.
        return lapsed.Select(l =>
        {
            // TryGetValue leaves profile null when the owner has no profile row, so the fallbacks
            // and a null phone apply.
            profiles.TryGetValue(l.OwnerUserId, out var profile);
            return new LapsedAccountDto(
                l.OwnerUserId,
                profile?.FullName ?? names.GetValueOrDefault(l.OwnerUserId),
                profile?.Email ?? emails.GetValueOrDefault(l.OwnerUserId),
                profile?.Phone,
                planNames.GetValueOrDefault(l.PlanId) ?? "",
                l.BillingCycle, Round(l.Amount), l.StartedAtUtc, l.EndedAtUtc,
                lastActive.TryGetValue(l.OwnerUserId, out var at) ? at : (DateTimeOffset?)null);
        }).ToList();
    }
}
