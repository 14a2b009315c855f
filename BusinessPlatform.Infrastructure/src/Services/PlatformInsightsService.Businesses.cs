/*
 * Builds the platform-wide business list and the single-account detail view by combining business,
 * sales, purchase, party, subscription and activity tables with sign-in directory lookups. The
 * list query filters, sizes, counts, sorts and pages businesses in the database first. It then
 * runs batched lookups keyed by the page's business and owner ids, so the extra queries cover only
 * the rows returned. The account view gathers owned and member businesses, reuses the same
 * per-business stats for each card and the onboarding stage, and returns null when the account or
 * its subscription cannot be found.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformInsightsService : IPlatformInsightsService
{
    private sealed partial record BusinessRow
    {
        /// <summary>
        /// Each property is set from the constructor parameter of the same name, with nullable
        /// types and init-only access, although both queries below pass "" rather than null for
        /// missing text.
        /// </summary>
        public bool IsActive { get; init; } = IsActive;
        public string? Phone { get; init; } = Phone;
        public string? Email { get; init; } = Email;
        public string? AddressLine { get; init; } = AddressLine;
        public string? City { get; init; } = City;
        public string CountryCode { get; init; } = CountryCode;
        public string CurrencyCode { get; init; } = CurrencyCode;
        public string? TaxRegistrationNo { get; init; } = TaxRegistrationNo;
        public string? LogoUrl { get; init; } = LogoUrl;
        public DateTimeOffset CreatedAtUtc { get; init; } = CreatedAtUtc;
    }

    /// <summary>
    /// Usage figures for one business, read by id from the dictionary GetStatsAsync returns.
    /// </summary>
    private sealed record BusinessStats(
        int Products, int Services, int Parties, int Members, int Employees,
        int SalesDocs, decimal SalesValue, int SalesDocs30d, decimal SalesValue30d,
        int PurchaseDocs, DateOnly? LastSaleOn)
    {
        /// <summary>
        /// Used when GetStatsAsync has no entry for a business, so every count reads zero and
        /// LastSaleOn reads null instead of throwing.
        /// </summary>
        public static readonly BusinessStats Empty = new(0, 0, 0, 0, 0, 0, 0m, 0, 0m, 0, null);
    }

    /// <summary>
    /// One page of businesses, real ones unless the filter asks for demo data. Search matches the
    /// business name, its city or the owner's email; size follows the same 90-day buckets as the
    /// summary ("dormant" is no sale in 90 days). Sort: "name" (default), "newest", "sales"
    /// (90-day value, highest first).
    /// </summary>
    public async Task<PagedResult<PlatformBusinessRowDto>> ListBusinessesAsync(
        PlatformBusinessFilter filter, PageRequest page, CancellationToken ct)
    {
        // Start of the activity window; invoices dated on or after this day count toward Docs90
        // and Value90.
        var since90 = PlatformClock.Today().AddDays(-ActivityWindowDays);
        // Demo ownership is decided by owner id, so every business of a demo owner falls on the
        // same side of the Demo filter.
        var demoOwners = DemoAccounts.OwnerIds(_db);

        // IgnoreQueryFilters drops the context's global filters, so the soft-delete check has to
        // be repeated here by hand.
        var q = _db.Businesses.IgnoreQueryFilters().AsNoTracking().Where(b => !b.IsDeleted);
        q = filter.Demo ? q.Where(b => demoOwners.Contains(b.OwnerUserId)) : q.Where(b => !demoOwners.Contains(b.OwnerUserId));
        if (filter.Type is { } type) q = q.Where(b => b.Type == type);
        var term = filter.Search?.Trim();
        if (!string.IsNullOrEmpty(term))
        {
            // ILike is PostgreSQL's case-insensitive LIKE; the surrounding % signs let the term
            // match anywhere in the name, city or owner email.
            var like = $"%{term}%";
            q = q.Where(b => EF.Functions.ILike(b.Name, like)
                             || (b.City != null && EF.Functions.ILike(b.City, like))
                             || _db.AccountProfiles.Any(a => a.UserId == b.OwnerUserId && EF.Functions.ILike(a.Email, like)));
        }

        // The projection stays an IQueryable, so the correlated invoice subqueries, the size
        // filter and the sort below all translate into one SQL statement. Summing as decimal?
        // turns an empty set into null, which then becomes 0.
        var rows = q.Select(b => new
        {
            b.Id, b.Name, b.Type, b.IsActive, b.OwnerUserId, b.City, b.CreatedAtUtc,
            Docs90 = _db.SalesInvoices.IgnoreQueryFilters()
                .Count(i => i.BusinessId == b.Id && i.Status != DocumentStatus.Cancelled && i.Date >= since90),
            Value90 = _db.SalesInvoices.IgnoreQueryFilters()
                .Where(i => i.BusinessId == b.Id && i.Status != DocumentStatus.Cancelled && i.Date >= since90)
                .Sum(i => (decimal?)i.GrandTotal) ?? 0m,
        });

        // Size buckets compare the 90-day value against three months of the monthly thresholds.
        var large = LargeMonthlySales * 3m;
        // Dormant means no non-cancelled invoice in the window. A business whose window invoices
        // total zero still has Docs90 > 0, so it counts as small.
        var medium = MediumMonthlySales * 3m;
        // A null or unknown size, after trimming and lower-casing, leaves the rows unfiltered.
        rows = filter.Size?.Trim().ToLowerInvariant() switch
        {
            "large" => rows.Where(r => r.Docs90 > 0 && r.Value90 >= large),
            "medium" => rows.Where(r => r.Docs90 > 0 && r.Value90 >= medium && r.Value90 < large),
            "small" => rows.Where(r => r.Docs90 > 0 && r.Value90 < medium),
            "dormant" => rows.Where(r => r.Docs90 == 0),
            _ => rows,
        };

        // The count runs after every filter and before paging, so it reports all matches rather
        // than the page length.
        var total = await rows.CountAsync(ct);
        // A null or unrecognised sort falls back to ordering by name.
        var ordered = filter.Sort?.Trim().ToLowerInvariant() switch
        {
            "newest" => rows.OrderByDescending(r => r.CreatedAtUtc),
            "sales" => rows.OrderByDescending(r => r.Value90),
            _ => rows.OrderBy(r => r.Name),
        };
        // Ordering by Id as a tie-breaker keeps the order stable between page requests when names,
        // dates or values repeat.
        var pageRows = await ordered.ThenBy(r => r.Id)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .ToListAsync(ct);
        // A page past the end returns no items but still carries the real total, and it skips all
        // the follow-up queries.
        if (pageRows.Count == 0)
            return new PagedResult<PlatformBusinessRowDto>([], total, page.NormalizedPage, page.NormalizedSize);

        var ids = pageRows.Select(r => r.Id).ToList();
        // One owner can hold several businesses on the page, so owner ids are deduplicated before
        // the per-owner lookups.
        var ownerIds = pageRows.Select(r => r.OwnerUserId).Distinct().ToList();
        var stats = await GetStatsAsync(ids, ct);
        // The customer count excludes the system walk-in party and includes parties of kind Both.
        // A business with no customers has no key and reads as 0.
        var customers = await _db.Parties.IgnoreQueryFilters().AsNoTracking()
            .Where(p => ids.Contains(p.BusinessId) && !p.IsDeleted && !p.IsSystemWalkIn
                        && (p.Kind == PartyKind.Customer || p.Kind == PartyKind.Both))
            .GroupBy(p => p.BusinessId)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count, ct);
        // Purchase value has no date limit: every non-cancelled purchase the business has ever
        // made is summed.
        var purchaseValue = await _db.Purchases.IgnoreQueryFilters().AsNoTracking()
            .Where(p => ids.Contains(p.BusinessId) && p.Status != DocumentStatus.Cancelled)
            .GroupBy(p => p.BusinessId)
            .Select(g => new { g.Key, Value = g.Sum(p => p.GrandTotal) })
            .ToDictionaryAsync(x => x.Key, x => x.Value, ct);

        // Profiles are the first source for owner details; the directory is asked only for owners
        // who have no profile row.
        var owners = await _db.AccountProfiles.AsNoTracking()
            .Where(a => ownerIds.Contains(a.UserId))
            .Select(a => new { a.UserId, a.Email, a.FullName, a.Phone })
            .ToDictionaryAsync(a => a.UserId, ct);
        // Owners without a profile row fall back to the sign-in directory for name and email.
        var missing = ownerIds.Where(id => !owners.ContainsKey(id)).ToList();
        // Directory calls are skipped when every owner has a profile.
        var names = missing.Count == 0 ? new Dictionary<Guid, string>() : await _directory.GetDisplayNamesAsync(missing, ct);
        var emails = missing.Count == 0 ? new Dictionary<Guid, string?>() : await _directory.GetEmailsAsync(missing, ct);

        // The newest subscription per owner, with its plan name.
        var subs = (await _db.Subscriptions.AsNoTracking()
                .Where(s => ownerIds.Contains(s.OwnerUserId))
                .Join(_db.Plans.AsNoTracking(), s => s.PlanId, p => p.Id,
                    (s, p) => new { s.OwnerUserId, s.Status, PlanName = p.Name, s.TrialEndUtc, s.CurrentPeriodEndUtc, s.CreatedAtUtc })
                .ToListAsync(ct))
            .GroupBy(s => s.OwnerUserId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(s => s.CreatedAtUtc).First());
        // Owners with no last-active row are absent from the dictionary and show null.
        var lastActive = await _db.UserLastActive.AsNoTracking()
            .Where(x => ownerIds.Contains(x.UserId))
            .ToDictionaryAsync(x => x.UserId, x => x.LastActiveAtUtc, ct);

        // The map keeps the order of pageRows, so the database ordering carries through to the
        // result.
        var items = pageRows.Select(r =>
        {
            var st = stats.GetValueOrDefault(r.Id) ?? BusinessStats.Empty;
            owners.TryGetValue(r.OwnerUserId, out var owner);
            subs.TryGetValue(r.OwnerUserId, out var sub);
            // Email and name come from the profile first, then the directory, then "". An owner
            // with no subscription gets a null status and an empty plan name. The period end is
            // the trial end while trialing and the current period end otherwise.
            return new PlatformBusinessRowDto(
                r.Id, r.Name, r.Type, r.IsActive, r.OwnerUserId,
                owner?.Email ?? emails.GetValueOrDefault(r.OwnerUserId) ?? "",
                owner?.FullName ?? names.GetValueOrDefault(r.OwnerUserId) ?? "",
                sub?.Status, sub?.PlanName ?? "",
                st.Products, st.Services, st.Parties, customers.GetValueOrDefault(r.Id),
                st.SalesDocs, Round(st.SalesValue), r.Docs90, Round(r.Value90),
                st.PurchaseDocs, Round(purchaseValue.GetValueOrDefault(r.Id)),
                st.Members, st.Employees, st.LastSaleOn, r.CreatedAtUtc,
                r.Docs90 == 0 ? "dormant" : SizeOf(r.Value90),
                r.City ?? "", owner?.Phone ?? "",
                sub is null ? null : (sub.Status == SubscriptionStatus.Trialing ? sub.TrialEndUtc : sub.CurrentPeriodEndUtc),
                null,
                lastActive.TryGetValue(r.OwnerUserId, out var at) ? at : null);
        }).ToList();
        // Page number and size are the normalised values, the same ones used for Skip and Take.
        return new PagedResult<PlatformBusinessRowDto>(items, total, page.NormalizedPage, page.NormalizedSize);
    }

    /// <summary>
    /// One account: who it is, its subscription, the businesses it owns or works in (with their
    /// usage), where it stands in onboarding and the last emails sent to it. An id with neither a
    /// profile nor a sign-in account, or with no subscription, reads as not found (null).
    /// </summary>
    public async Task<PlatformAccountDetailDto> GetAccountAsync(Guid userId, CancellationToken ct)
    {
        var profile = await _db.AccountProfiles.AsNoTracking().FirstOrDefaultAsync(a => a.UserId == userId, ct);
        // The directory is asked even when a profile exists, because identity fields below fall
        // back from profile to directory values.
        var accounts = await _directory.GetAccountsAsync([userId], ct);
        accounts.TryGetValue(userId, out var account);
        // null! returns null under the non-nullable return type, which is how "not found" reaches
        // callers.
        if (profile is null && account is null) return null!;

        // An account that exists but has no subscription is also reported as not found.
        var subscription = await _subscriptions.GetSubscriptionAsync(userId, ct);
        if (subscription is null) return null!;

        // Missing optional text is turned into "" and a missing legal name falls back to the
        // trading name before the rows reach the DTO.
        var owned = await _db.Businesses.AsNoTracking()
            .Where(b => b.OwnerUserId == userId && !b.IsDeleted)
            .Select(b => new { Row = new BusinessRow(b.Id, b.Name, b.LegalName ?? b.Name, b.Type, b.IsActive,
                b.Phone ?? "", b.Email ?? "", b.AddressLine ?? "", b.City ?? "", b.CountryCode, b.CurrencyCode,
                b.TaxRegistrationNo ?? "", b.LogoUrl ?? "", b.CreatedAtUtc), RoleName = "Owner" })
            .ToListAsync(ct);
        var ownedIds = owned.Select(o => o.Row.Id).ToList();
        // Businesses the user already owns are excluded, so each business appears once, as owned.
        // The role shows the custom role name when set and the role enum's name otherwise.
        var memberOf = await _db.BusinessMembers.IgnoreQueryFilters().AsNoTracking()
            .Where(m => m.AegisUserId == userId && m.IsActive && !ownedIds.Contains(m.BusinessId))
            .Join(_db.Businesses.AsNoTracking().Where(b => !b.IsDeleted), m => m.BusinessId, b => b.Id, (m, b) => new
            {
                Row = new BusinessRow(b.Id, b.Name, b.LegalName ?? b.Name, b.Type, b.IsActive,
                    b.Phone ?? "", b.Email ?? "", b.AddressLine ?? "", b.City ?? "", b.CountryCode, b.CurrencyCode,
                    b.TaxRegistrationNo ?? "", b.LogoUrl ?? "", b.CreatedAtUtc),
                RoleName = m.RoleName ?? m.Role.ToString(),
            })
            .ToListAsync(ct);

        // Owned businesses come first, followed by those the user is only a member of.
        var all = owned.Select(o => (o.Row, IsOwner: true, o.RoleName))
            .Concat(memberOf.Select(m => (m.Row, IsOwner: false, m.RoleName)))
            .ToList();
        // A single stats call covers both owned and member businesses.
        var stats = await GetStatsAsync(all.Select(x => x.Row.Id).ToList(), ct);
        var businesses = all.Select(x =>
        {
            var st = stats.GetValueOrDefault(x.Row.Id) ?? BusinessStats.Empty;
            return new AccountBusinessDto(
                x.Row.Id, x.Row.Name, x.Row.LegalName, x.Row.Type, x.Row.IsActive, x.IsOwner, x.RoleName,
                x.Row.Phone, x.Row.Email, x.Row.AddressLine, x.Row.City, x.Row.CountryCode, x.Row.CurrencyCode,
                x.Row.TaxRegistrationNo, x.Row.LogoUrl, x.Row.CreatedAtUtc,
                st.Products, st.Services, st.Parties, st.Members, st.Employees,
                st.SalesDocs, Round(st.SalesValue), st.SalesDocs30d, Round(st.SalesValue30d),
                st.PurchaseDocs, st.LastSaleOn);
        }).ToList();

        // Onboarding stage from the businesses the account owns.
        var ownStats = ownedIds.Select(id => stats.GetValueOrDefault(id) ?? BusinessStats.Empty).ToList();
        // Products and services are added together, so a business with only services still counts
        // as having a catalogue.
        var products = ownStats.Sum(s => s.Products + s.Services);
        var salesDocs = ownStats.Sum(s => s.SalesDocs);
        var salesDocs30 = ownStats.Sum(s => s.SalesDocs30d);
        // Only owned businesses feed the stage, so membership in someone else's business does not
        // advance onboarding.
        var stage = OutreachCatalog.StageOf(ownedIds.Count > 0, products, salesDocs, salesDocs30);
        // The directory's creation time is preferred to the profile's.
        var signedUp = account?.CreatedAtUtc ?? profile?.CreatedAtUtc;
        // Days since sign-up are truncated to whole days and clamped at zero, so 36 hours reads as
        // 1 and a future timestamp reads as 0. Max over no owned businesses, or over all-null sale
        // dates, gives null.
        var engagement = new AccountEngagementDto(
            stage, OutreachCatalog.RecommendedTemplateFor(stage) ?? "",
            signedUp is { } s0 ? Math.Max(0, (int)(DateTimeOffset.UtcNow - s0).TotalDays) : 0,
            ownedIds.Count, products, ownStats.Sum(s => s.Parties), salesDocs, salesDocs30,
            Round(ownStats.Sum(s => s.SalesValue30d)),
            ownStats.Max(s => s.LastSaleOn));

        // Only the first page of ten outreach emails is loaded, with no filters.
        var emails = await _outreach.ListAsync(userId, null, null, new PageRequest(1, 10), ct);
        // Casting to a nullable value makes a missing row come back as null instead of the default
        // timestamp.
        var lastActive = await _db.UserLastActive.AsNoTracking()
            .Where(x => x.UserId == userId).Select(x => (DateTimeOffset?)x.LastActiveAtUtc).FirstOrDefaultAsync(ct);

        // Email verification takes the profile flag, then the directory's confirmation flag, then
        // false. Phone verification comes from the profile only.
        var identity = new PlatformAccountIdentityDto(
            userId,
            Coalesce(profile?.FullName, account?.DisplayName, account?.UserName) ?? "",
            Coalesce(profile?.Email, account?.Email) ?? "",
            Coalesce(profile?.Phone, account?.Phone),
            profile?.IsEmailVerified ?? account?.EmailConfirmed ?? false,
            profile?.IsPhoneVerified ?? false,
            account?.Status ?? "",
            profile?.PreferredLocale ?? "",
            profile?.MarketingOptIn ?? false,
            signedUp,
            account?.LastLoginAtUtc,
            LastActiveAtUtc: lastActive);

        // The subscription is passed through as GetSubscriptionAsync returned it, and only the
        // email items are kept, without the paging totals.
        return new PlatformAccountDetailDto(identity, subscription.Subscription, businesses, engagement, emails.Items);
    }
}
