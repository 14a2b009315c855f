/*
 * Serves an admin directory of accounts by reading two stores: the Aegis identity store for users,
 * roles and permissions, and the app database for profiles, shops, memberships, subscriptions and
 * plans. List narrows users by search words, gives every matching account one of four kinds from
 * permission and role data, counts the kinds, applies the type filter and paging in memory, and
 * only then builds full rows for the page's ids. The two POST endpoints take a batch of ids,
 * capped at 200 distinct, and answer per-account verification and plan state. Every query in the
 * code is read with no tracking.
 */
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Infrastructure.Persistence;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Controllers;

/// <summary>The accounts workspace read surface — a directory of every Aegis
/// account with its kind, roles, effective permissions and shops.</summary>
[ApiController]
[Authorize]
[Route("api/admin/platform/users")]
public sealed class PlatformUsersController(
    AegisDbContext aegis,
    AppDbContext db,
    IPermissionEvaluator permissions) : ControllerBase
{
    private readonly AegisDbContext aegis = aegis;
    private readonly AppDbContext db = db;
    private readonly IPermissionEvaluator permissions = permissions;

    /// <summary>
    /// Owner and affiliate kinds match these permission names exactly, while operator permissions
    /// are found by prefix through OperatorPrefixes.
    /// </summary>
    private const string OwnerPermission = "Billing.Subscribe";
    private const string AffiliatePermission = "Affiliate.Portal";
    private const string SuperAdminNormalized = "SUPERADMIN";

    /// <summary>
    /// Per search word, profile matches are capped at this many ids, and so are shop owners and
    /// members together, so one word can add up to twice this many related ids; beyond the cap,
    /// accounts with higher ids drop out of that word's related matches.
    /// </summary>
    private const int IdsPerWord = 2_000;

    /// <summary>
    /// Matched with ordinal StartsWith, so "Billing.Manage" also catches any permission whose name
    /// merely begins with it, and "Aegis." catches the whole Aegis namespace.
    /// </summary>
    private static readonly string[] OperatorPrefixes =
    [
        "Aegis.",
        "Platform.",
        "Billing.Manage",
        "Billing.Verify",
        "Affiliate.Manage"
    ];

    /// <summary>A batch of account ids; at most 200 distinct ids are read.</summary>
    public sealed record UnverifiedInput(List<Guid> Ids);

    /// <summary>The plan state of one account: its newest shop subscription's plan,
    /// status and billing cycle, plus any lifetime plan grant.</summary>
    public sealed record AccountPlanDto(
        Guid UserId,
        string? PlanName,
        int? Status,
        int? BillingCycle,
        string? LifetimePlanName);

    /// <summary>
    /// The three sets may overlap; TypeOf in List settles which kind wins.
    /// </summary>
    private sealed record Kinds(
        HashSet<Guid> Operators,
        HashSet<Guid> Owners,
        HashSet<Guid> Affiliates);

    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] string? search,
        [FromQuery] string? type,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25,
        CancellationToken ct = default)
    {
        // Out-of-range input is corrected rather than rejected: page 0 becomes 1, pageSize 5
        // becomes 10 and 500 becomes 100.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 10, 100);
        var query = aegis.Users.AsNoTracking();

        // The directory's search matches people: account fields, the profile's name
        // and phone, a shop the account owns, or a shop the account is a member of.
        foreach (var pattern in SearchTerms.PeoplePatterns(search))
        {
            // Ordering by id before Take makes the capped cut the same on every call; the
            // backslash is passed as ILike's escape character.
            var profileIds = await db.AccountProfiles.AsNoTracking()
                .Where(p => EF.Functions.ILike(p.Email, pattern, "\\")
                    || (p.FullName != null && EF.Functions.ILike(p.FullName, pattern, "\\"))
                    || (p.Phone != null && EF.Functions.ILike(p.Phone, pattern, "\\")))
                .Select(p => p.UserId)
                .OrderBy(id => id)
                .Take(IdsPerWord)
                .ToListAsync(ct);
            // Not executed here: this query is reused both for owners and inside the member
            // subquery, and IgnoreQueryFilters lets shops hidden by global filters still match.
            var shops = db.Businesses.IgnoreQueryFilters().AsNoTracking()
                .Where(b => EF.Functions.ILike(b.Name, pattern, "\\"));
            // Owners and active members of matching shops are unioned in SQL and capped, then
            // joined with the profile ids and de-duplicated in memory.
            var related = profileIds.Concat(await shops.Select(b => b.OwnerUserId)
                    .Union(db.BusinessMembers.IgnoreQueryFilters().AsNoTracking()
                        .Where(m => m.IsActive && shops.Any(b => b.Id == m.BusinessId))
                        .Select(m => m.AegisUserId))
                    .OrderBy(id => id)
                    .Take(IdsPerWord)
                    .ToListAsync(ct))
                .Distinct().ToList();
            // Each word adds another Where, so words are combined with AND: an account must match
            // every word, though each word may match through a different field or related id. Each
            // loop pass captures its own related list.
            query = query.Where(u =>
                (u.Email != null && EF.Functions.ILike(u.Email, pattern, "\\"))
                || (u.UserName != null && EF.Functions.ILike(u.UserName, pattern, "\\"))
                || (u.DisplayName != null && EF.Functions.ILike(u.DisplayName, pattern, "\\"))
                || (u.PhoneNumber != null && EF.Functions.ILike(u.PhoneNumber, pattern, "\\"))
                || related.Contains(u.Id));
        }

        // All matching ids are loaded, newest first, because kind is worked out in memory and both
        // the counts and the type filter need the full result before paging.
        var ids = await query
            .OrderByDescending(u => u.CreatedAt)
            .Select(u => u.Id)
            .ToListAsync(ct);
        // Classification reads permission holders across all accounts, independent of the search.
        var kinds = await ClassifyAsync(ct);

        // Each account gets exactly one kind, checked in this order, so the groups
        // stay disjoint and the counts add up.
        string TypeOf(Guid id) =>
            kinds.Operators.Contains(id) ? "operator"
            : kinds.Owners.Contains(id) ? "owner"
            : kinds.Affiliates.Contains(id) ? "affiliate"
            : "staff";

        var rows = ids
            .Select(id => (Id: id, Type: TypeOf(id)))
            .ToList();

        // The counts strip covers the search results before the type filter.
        var counts = new PlatformUserCountsDto(
            rows.Count(t => t.Type == "operator"),
            rows.Count(t => t.Type == "owner"),
            rows.Count(t => t.Type == "affiliate"),
            rows.Count(t => t.Type == "staff"));
        // Any other type value, including null or a different casing, leaves the rows unfiltered.
        if (type is "operator" or "owner" or "affiliate" or "staff")
        {
            rows = rows.Where(t => t.Type == type).ToList();
        }

        // Example: page 3 with pageSize 25 skips 50 rows; a page past the end gives no items but
        // still reports the full total.
        var pageIds = rows.Skip((page - 1) * pageSize).Take(pageSize).Select(t => t.Id).ToList();
        var items = pageIds.Count == 0
            ? new List<PlatformUserRowDto>()
            : await RowsAsync(pageIds, ct);
        return Ok(new PlatformUsersPageDto(items, rows.Count, page, pageSize, counts));
    }

    /// <summary>Which of the given accounts are still unverified: a profile with
    /// neither email nor phone verified, no confirmed email, and either a shop
    /// owner or no active staff membership.</summary>
    [HttpPost("unverified")]
    public async Task<IActionResult> Unverified(
        [FromBody] UnverifiedInput input,
        CancellationToken ct)
    {
        // A null list counts as empty; Distinct runs before Take, so up to 200 different ids are
        // read.
        var ids = (input.Ids ?? []).Distinct().Take(200).ToList();
        if (ids.Count == 0)
        {
            return Ok(new { userIds = Array.Empty<Guid>() });
        }

        var confirmed = await aegis.Users.AsNoTracking()
            .Where(u => ids.Contains(u.Id) && u.EmailConfirmed)
            .Select(u => u.Id)
            .ToListAsync(ct);
        var open = await db.AccountProfiles.AsNoTracking()
            .Where(p => ids.Contains(p.UserId) && p.EmailVerifiedAtUtc == null
                && p.PhoneVerifiedAtUtc == null)
            .Select(p => p.UserId)
            .ToListAsync(ct);
        var owners = await db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => ids.Contains(b.OwnerUserId))
            .Select(b => b.OwnerUserId)
            .Distinct()
            .ToListAsync(ct);
        var staff = await db.BusinessMembers.IgnoreQueryFilters().AsNoTracking()
            .Where(m => m.IsActive && ids.Contains(m.AegisUserId))
            .Select(m => m.AegisUserId)
            .Distinct()
            .ToListAsync(ct);

        // Only ids with a profile can appear, since open comes from profiles. Trace: an
        // unverified, unconfirmed account that is an active member but owns no shop is dropped; if
        // it also owns a shop it is kept; with no membership at all it is kept.
        var result = open.Except(confirmed)
            .Where(id => owners.Contains(id) || staff.Contains(id) == false)
            .ToList();
        return Ok(new { userIds = result });
    }

    /// <summary>Read-only plan state: for each account its newest shop subscription,
    /// joined to its plan (canceled or not, its status tells which), and any
    /// lifetime plan grant. The batch is capped at 200 ids.</summary>
    [HttpPost("plans")]
    public async Task<IActionResult> Plans([FromBody] UnverifiedInput input, CancellationToken ct)
    {
        var ids = (input.Ids ?? []).Distinct().Take(200).ToList();
        if (ids.Count == 0)
        {
            return Ok(new { items = Array.Empty<AccountPlanDto>() });
        }

        // Every subscription these accounts own is loaded, and the newest is picked per account in
        // memory; the inner join leaves out subscriptions whose plan row does not exist.
        var subs = await db.Subscriptions.AsNoTracking()
            .Join(db.Plans.AsNoTracking(), s => s.PlanId, p => p.Id,
                (s, p) => new { s, p })
            .Where(x => ids.Contains(x.s.OwnerUserId))
            .Select(x => new
            {
                x.s.OwnerUserId,
                PlanName = x.p.Name,
                x.s.Status,
                x.s.BillingCycle,
                x.s.CreatedAtUtc
            })
            .ToListAsync(ct);
        var lifetimes = await LifetimeAccounts.ForOwnersAsync(db, ids, ct);

        AccountPlanDto PlanFor(Guid id)
        {
            // If two subscriptions share the newest CreatedAtUtc, which one is picked is not
            // defined.
            var sub = subs.Where(x => x.OwnerUserId == id)
                .OrderByDescending(x => x.CreatedAtUtc)
                .FirstOrDefault();
            // Status and cycle go out as their integer enum values, null when there is no
            // subscription; the lifetime grant is looked up independently, so an account can have
            // both or either.
            return new AccountPlanDto(
                id,
                sub?.PlanName,
                sub is null ? null : (int)sub.Status,
                sub is null ? null : (int)sub.BillingCycle,
                lifetimes.TryGetValue(id, out var l) ? l.PlanName : null);
        }

        // Output follows the distinct input order, and ids with no data at all still get a row of
        // nulls.
        var result = ids.Select(PlanFor).ToList();
        return Ok(new { items = result });
    }

    private async Task<Kinds> ClassifyAsync(CancellationToken ct)
    {
        // Holders of any of the given permissions, through a role or a direct grant.
        // A direct deny only removes a holder when a single permission is asked for.
        async Task<HashSet<Guid>> UsersHolding(List<Guid> permIds)
        {
            // A permission name missing from the store yields an empty id list, so that kind is
            // empty and no query runs.
            if (permIds.Count == 0)
            {
                return new HashSet<Guid>();
            }

            var viaRoles = await aegis.UserRoles.AsNoTracking()
                .Join(
                    aegis.RolePermissions.AsNoTracking(),
                    ur => ur.RoleId,
                    rp => rp.RoleId,
                    (ur, rp) => new { ur, rp })
                .Where(x => permIds.Contains(x.rp.PermissionId))
                .Select(x => x.ur.UserId)
                .Distinct()
                .ToListAsync(ct);
            var direct = await aegis.UserPermissions.AsNoTracking()
                .Where(up => permIds.Contains(up.PermissionId))
                .Select(up => new { up.UserId, up.Grant })
                .ToListAsync(ct);

            var holders = viaRoles.ToHashSet();
            holders.UnionWith(direct.Where(d => d.Grant).Select(d => d.UserId));
            // With one permission, a direct deny removes the account even if a role or a direct
            // grant for the same permission added it, so deny wins. With several ids, denies are
            // ignored, so a user denied one operator permission stays an operator.
            if (permIds.Count == 1)
            {
                holders.ExceptWith(direct.Where(d => !d.Grant).Select(d => d.UserId));
            }

            return holders;
        }

        // All permission names are loaded so prefix and exact matching can run in memory.
        var permIds = await aegis.Permissions.AsNoTracking()
            .Select(p => new { p.Id, p.Name })
            .ToListAsync(ct);

        var operatorIds = permIds
            .Where(p => OperatorPrefixes.Any(x => p.Name.StartsWith(x, StringComparison.Ordinal)))
            .Select(p => p.Id)
            .ToList();
        var ownerPermIds = permIds.Where(p => p.Name == OwnerPermission).Select(p => p.Id).ToList();
        var affiliatePermIds = permIds
            .Where(p => p.Name == AffiliatePermission)
            .Select(p => p.Id)
            .ToList();

        var operators = await UsersHolding(operatorIds);

        // A superadmin counts as an operator.
        var superAdmins = await aegis.UserRoles.AsNoTracking()
            .Join(
                aegis.Roles.AsNoTracking(),
                ur => ur.RoleId,
                r => r.Id,
                (ur, r) => new { ur, r })
            .Where(x => x.r.NormalizedName == SuperAdminNormalized)
            .Select(x => x.ur.UserId)
            .ToListAsync(ct);
        // A role named superadmin makes its holders operators whatever permissions that role
        // carries.
        operators.UnionWith(superAdmins);

        var owners = await UsersHolding(ownerPermIds);
        var affiliates = await UsersHolding(affiliatePermIds);

        return new Kinds(operators, owners, affiliates);
    }

    private async Task<List<PlatformUserRowDto>> RowsAsync(
        List<Guid> ids,
        CancellationToken ct)
    {
        // Loaded in one query, then looked up per id below; ids with no user row are skipped.
        var users = await aegis.Users.AsNoTracking()
            .Where(u => ids.Contains(u.Id))
            .Select(u => new
            {
                u.Id,
                u.UserName,
                u.Email,
                u.DisplayName,
                u.EmailConfirmed,
                u.TwoFactorEnabled,
                u.CreatedAt,
                u.LastLoginAt,
                u.Status,
                u.PhoneNumber
            })
            .ToListAsync(ct);

        var roleRows = await aegis.UserRoles.AsNoTracking()
            .Join(
                aegis.Roles.AsNoTracking(),
                ur => ur.RoleId,
                r => r.Id,
                (ur, r) => new { ur, r })
            .Where(x => ids.Contains(x.ur.UserId))
            .Select(x => new { x.ur.UserId, x.r.Name })
            .ToListAsync(ct);
        // Role names are sorted per account; accounts without roles are absent here and get an
        // empty list in the row.
        var roles = roleRows
            .GroupBy(x => x.UserId)
            .ToDictionary(
                g => g.Key,
                g => g.Select(x => x.Name).OrderBy(n => n).ToList());

        // The profile's phone and whether its email or phone was verified.
        var profiles = await db.AccountProfiles.AsNoTracking()
            .Where(p => ids.Contains(p.UserId))
            .Select(p => new
            {
                p.UserId,
                p.Phone,
                Verified = p.EmailVerifiedAtUtc != null || p.PhoneVerifiedAtUtc != null
            })
            .ToDictionaryAsync(p => p.UserId, ct);

        // Owned shops take no IsActive check, while staffed shops need an active membership.
        var shopsOwned = await db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => ids.Contains(b.OwnerUserId))
            .Select(b => new { UserId = b.OwnerUserId, b.Name })
            .ToListAsync(ct);
        var shopsStaffed = await db.BusinessMembers.IgnoreQueryFilters().AsNoTracking()
            .Join(db.Businesses.IgnoreQueryFilters().AsNoTracking(),
                m => m.BusinessId, b => b.Id, (m, b) => new { m, b })
            .Where(x => x.m.IsActive && ids.Contains(x.m.AegisUserId))
            .Select(x => new { UserId = x.m.AegisUserId, x.b.Name })
            .ToListAsync(ct);

        // Names are de-duplicated, so a shop both owned and staffed, or two shops sharing a name,
        // appear once.
        var shopsByAccount = shopsOwned.Concat(shopsStaffed)
            .GroupBy(x => x.UserId)
            .ToDictionary(
                g => g.Key,
                g => g.Select(x => x.Name).Distinct().OrderBy(n => n).ToList());

        var rows = new List<PlatformUserRowDto>(users.Count);
        // Walking ids rather than users keeps the newest-first order that List handed in.
        foreach (var id in ids)
        {
            var user = users.FirstOrDefault(x => x.Id == id);
            if (user is null)
            {
                continue;
            }

            // One evaluator call per row, so a page of 100 rows makes 100 calls after the batched
            // queries.
            var perms = (await permissions.GetEffectiveStringsAsync(id, ct))
                .OrderBy(p => p)
                .ToList();
            // The phone falls back to the profile's when the account has none, and verified is
            // true for a confirmed email or a profile with either verification time set.
            rows.Add(new PlatformUserRowDto(
                user.Id,
                user.UserName ?? "",
                user.Email ?? "",
                user.DisplayName,
                user.EmailConfirmed,
                user.TwoFactorEnabled,
                user.CreatedAt,
                user.LastLoginAt,
                user.Status.ToString(),
                roles.GetValueOrDefault(id) ?? [],
                perms,
                user.PhoneNumber ?? profiles.GetValueOrDefault(id)?.Phone,
                shopsByAccount.GetValueOrDefault(id) ?? [],
                user.EmailConfirmed || (profiles.GetValueOrDefault(id)?.Verified ?? false)));
        }

        return rows;
    }
}
