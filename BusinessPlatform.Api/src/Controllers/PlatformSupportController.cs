/*
 * Exposes HTTP endpoints for platform support staff to start, renew, end and list impersonation
 * sessions, and to look up customer accounts and the businesses tied to them. Session endpoints
 * hand the current user's id, client IP and user agent to ImpersonationService and turn its result
 * into the response. Account search gathers candidate user ids from the user directory, account
 * profiles, and matching businesses with their active members. It then drops operator ids and
 * builds one row per account from directory accounts, profiles, memberships and subscriptions.
 * Write rights come from the SuperAdmin role or the Platform.ImpersonateWrite permission.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security.Impersonation;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Aegis.Security.Infrastructure.Persistence;
using Aegis.Security.Core.Abstractions;

namespace BusinessPlatform.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/admin/platform/support")]
public sealed partial class PlatformSupportController : ControllerBase
{
    private readonly BusinessPlatform.Domain.Common.ICurrentUser _user;
    private readonly ImpersonationService _impersonation;
    private readonly IPermissionEvaluator _permissions;
    private readonly BusinessPlatform.Infrastructure.Persistence.AppDbContext _db;
    private readonly Aegis.Security.Infrastructure.Persistence.AegisDbContext _aegis;
    private readonly IUserDirectory _directory;
    /// <summary>
    /// Caps each candidate source on its own (directory, profiles, businesses), so the combined set
    /// can exceed 25; business member ids have a separate cap of 50.
    /// </summary>
    private const int CandidateLimit = 25;

    public PlatformSupportController(
        BusinessPlatform.Domain.Common.ICurrentUser user,
        ImpersonationService impersonation,
        IPermissionEvaluator permissions,
        BusinessPlatform.Infrastructure.Persistence.AppDbContext db,
        Aegis.Security.Infrastructure.Persistence.AegisDbContext aegis,
        IUserDirectory directory)
    {
        _user = user;
        _impersonation = impersonation;
        _permissions = permissions;
        _db = db;
        _aegis = aegis;
        _directory = directory;
    }

    [HttpPost("sessions")]
    public async Task<IActionResult> Start(
        [FromBody] StartImpersonationInput input,
        CancellationToken ct)
    {
        // Only a Full-scope request needs write rights; for any other scope the && short-circuits
        // and no permission lookup happens.
        if (input.Scope == ImpersonationScope.Full && !await CanWriteAsync(ct))
        {
            return ApiResults.Problem(Error.Forbidden(
                "You can open a read-only support session, but not one that changes the customer's data."));
        }

        var ticket = await _impersonation.StartAsync(
            _user.UserId,
            input,
            ClientIp(),
            UserAgent(),
            ct);

        return ticket.ToOk();
    }

    [HttpPost("sessions/{id:guid}/renew")]
    public async Task<IActionResult> Renew(Guid id, CancellationToken ct)
    {
        var ticket = await _impersonation.RenewAsync(
            _user.UserId,
            id,
            ClientIp(),
            UserAgent(),
            ct);

        return ticket.ToOk();
    }

    [HttpPost("sessions/{id:guid}/end")]
    public async Task<IActionResult> End(
        Guid id,
        [FromBody] EndSupportSessionInput input,
        CancellationToken ct)
    {
        // Write rights are looked up first; their negation is passed as the third argument to
        // EndAsync, so it is true for callers without write rights.
        var isAdmin = await CanWriteAsync(ct);

        // A missing body, a null reason or a whitespace-only reason all fall back to the fixed
        // text; anything else is trimmed before it is stored.
        var reason = string.IsNullOrWhiteSpace(input?.Reason)
            ? "Ended by the operator"
            : input!.Reason!.Trim();

        var result = await _impersonation.EndAsync(
            id,
            _user.UserId,
            !isAdmin,
            reason,
            ct);

        return result.ToNoContent();
    }

    [HttpGet("sessions")]
    public async Task<IActionResult> Sessions(
        [FromQuery] string? search,
        [FromQuery] Guid? actorUserId,
        [FromQuery] Guid? targetUserId,
        [FromQuery] bool activeOnly = false,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25,
        CancellationToken ct = default)
    {
        // page and pageSize go into PageRequest exactly as received; this action applies no limits
        // of its own.
        var rows = await _impersonation.ListAsync(
            new ImpersonationLogFilter(search, actorUserId, targetUserId, activeOnly),
            new PageRequest(page, pageSize),
            ct);

        return Ok(rows);
    }

    /// <summary>
    /// Finds accounts and shows the businesses each one belongs to. Matching
    /// is deliberately partial: operators usually have part of a name,
    /// phone number or email and need to choose the right account before
    /// starting a session.
    /// </summary>
    [HttpGet("accounts")]
    public async Task<IActionResult> SearchAccounts(
        [FromQuery] string? search,
        [FromQuery] int take = 20,
        CancellationToken ct = default)
    {
        var needle = search?.Trim();
        // Input is trimmed before the length check, so " a " becomes "a" and returns an empty list
        // without touching any store.
        if (string.IsNullOrEmpty(needle) || needle.Length < 2)
        {
            return Ok(Array.Empty<SupportAccountMatchDto>());
        }

        // Clamping maps 0 to 1 and 200 to 50; the limit is applied only to the final sorted
        // results, not to candidate gathering.
        take = Math.Clamp(take, 1, 50);
        // Wrapping the needle in % makes ILIKE match it anywhere in the field, case-insensitively;
        // "smi" matches "Ann Smith".
        var pattern = $"%{needle}%";

        // Account profiles live in the primary context, where PostgreSQL
        // translates ILIKE directly. Candidates are de-duplicated and then verified
        // against the user directory before being shown.
        var ids = new HashSet<Guid>(
            await _directory.SearchUserIdsAsync(needle, CandidateLimit, ct));

        // Sorting by email before Take makes the 25 profile matches the same on repeated searches
        // instead of depending on row order.
        var profileIds = await _db.AccountProfiles.AsNoTracking()
            .Where(p =>
                EF.Functions.ILike(p.Email, pattern) ||
                (p.FullName != null && EF.Functions.ILike(p.FullName, pattern)) ||
                (p.Phone != null && EF.Functions.ILike(p.Phone, pattern)))
            .OrderBy(p => p.Email)
            .Take(CandidateLimit)
            .Select(p => p.UserId)
            .ToListAsync(ct);

        // HashSet.Add ignores ids already present, so an account found through several sources is
        // handled once.
        foreach (var id in profileIds)
        {
            ids.Add(id);
        }

        // Businesses are tenant-filtered and the platform context can have no
        // tenant selected. Match on the fields a support person may know and
        // then include both owners and invited staff in the related identities.
        var shops = await _db.Businesses.AsNoTracking().IgnoreQueryFilters()
            .Where(b =>
                !b.IsDeleted &&
                (EF.Functions.ILike(b.Name, pattern) ||
                 (b.Phone != null && EF.Functions.ILike(b.Phone, pattern)) ||
                 (b.Email != null && EF.Functions.ILike(b.Email, pattern)) ||
                 (b.City != null && EF.Functions.ILike(b.City, pattern))))
            .OrderBy(b => b.Name)
            .Take(CandidateLimit)
            .Select(b => new { b.Id, b.OwnerUserId })
            .ToListAsync(ct);

        // The owner of each matched business becomes a candidate even when the owner's own name,
        // email or phone does not match.
        foreach (var shop in shops)
        {
            ids.Add(shop.OwnerUserId);
        }

        // Members are loaded only when at least one business matched; they are ordered by id
        // before the cap of 50, so the cut depends on id order, not on relevance.
        if (shops.Count > 0)
        {
            var shopIds = shops.Select(s => s.Id).ToList();
            var memberIds = await _db.BusinessMembers.AsNoTracking().IgnoreQueryFilters()
                .Where(m => shopIds.Contains(m.BusinessId) && m.IsActive)
                .Select(m => m.AegisUserId)
                .Distinct()
                .OrderBy(id => id)
                .Take(50)
                .ToListAsync(ct);
            foreach (var id in memberIds)
            {
                ids.Add(id);
            }
        }

        // No candidate from any source means an empty list is returned before any further queries
        // run.
        if (ids.Count == 0)
        {
            return Ok(Array.Empty<SupportAccountMatchDto>());
        }

        // Every id in the set returned by OperatorUserIdsAsync is removed, so those accounts never
        // appear in the results.
        var operators = await OperatorUserIdsAsync(ids, ct);
        var candidateIds = ids.Where(id => !operators.Contains(id)).ToList();
        if (candidateIds.Count == 0)
        {
            return Ok(Array.Empty<SupportAccountMatchDto>());
        }

        // Only ids found in this lookup produce a result row; the loop below skips the rest.
        var accounts = await _directory.GetAccountsAsync(candidateIds, ct);
        var profiles = await _db.AccountProfiles.AsNoTracking()
            .Where(p => candidateIds.Contains(p.UserId))
            .Select(p => new { p.UserId, p.FullName, p.Phone, p.Email })
            .ToListAsync(ct);
        // GroupBy then First keeps a single profile per user, so ToDictionary does not throw when
        // two profile rows share a UserId.
        var profileById = profiles
            .GroupBy(p => p.UserId)
            .ToDictionary(g => g.Key, g => g.First());

        // Owned businesses are loaded for every candidate, not only the matched shops, so an
        // owner's full list of live businesses is shown.
        var businesses = await _db.Businesses.AsNoTracking().IgnoreQueryFilters()
            .Where(b => !b.IsDeleted && candidateIds.Contains(b.OwnerUserId))
            .Select(b => new { b.Id, b.Name, b.OwnerUserId, b.IsActive })
            .ToListAsync(ct);

        // Joining memberships to businesses supplies each business's name, owner and active flag;
        // inactive memberships and deleted businesses are both left out.
        var memberships = await _db.BusinessMembers.AsNoTracking().IgnoreQueryFilters()
            .Join(
                _db.Businesses.AsNoTracking().IgnoreQueryFilters(),
                m => m.BusinessId,
                b => b.Id,
                (m, b) => new { m, b })
            .Where(x =>
                candidateIds.Contains(x.m.AegisUserId) &&
                x.m.IsActive &&
                !x.b.IsDeleted)
            .Select(x => new
            {
                x.m.AegisUserId,
                BusinessId = x.b.Id,
                x.b.Name,
                x.b.OwnerUserId,
                x.b.IsActive,
                x.m.RoleName,
                x.m.Role
            })
            .ToListAsync(ct);

        // Besides the candidates themselves, owners of businesses where a candidate is a member
        // are included, so staff rows can show their employer's plan.
        var subscriptionOwners = new HashSet<Guid>(candidateIds);
        foreach (var m in memberships)
        {
            subscriptionOwners.Add(m.OwnerUserId);
        }

        var subscriptions = await _db.Subscriptions.AsNoTracking()
            .Include(x => x.Plan)
            .Where(x => subscriptionOwners.Contains(x.OwnerUserId))
            .ToListAsync(ct);
        // When an owner has several subscriptions, First takes whichever row the query returned
        // first, as no ordering is applied.
        var subByOwner = subscriptions
            .GroupBy(x => x.OwnerUserId)
            .ToDictionary(g => g.Key, g => g.First());

        // Read once, so every row's access flag is judged against the same instant.
        var now = DateTimeOffset.UtcNow;
        var results = new List<SupportAccountMatchDto>(candidateIds.Count);

        foreach (var id in candidateIds)
        {
            // Candidates without a directory account are skipped, such as a matching profile whose
            // user id the directory does not return.
            if (!accounts.TryGetValue(id, out var account))
            {
                continue;
            }

            profileById.TryGetValue(id, out var profile);

            var owned = businesses
                .Where(b => b.OwnerUserId == id)
                .Select(b => new SupportAccountBusinessDto(
                    b.Id, b.Name, true, "Owner", b.IsActive))
                .ToList();

            // Membership businesses are added only when not already listed as owned; a null
            // RoleName falls back to the enum name of Role.
            foreach (var m in memberships.Where(x =>
                         x.AegisUserId == id &&
                         !owned.Any(o => o.BusinessId == x.BusinessId)))
            {
                owned.Add(new SupportAccountBusinessDto(
                    m.BusinessId,
                    m.Name,
                    m.OwnerUserId == id,
                    m.OwnerUserId == id
                        ? "Owner"
                        : m.RoleName ?? m.Role.ToString(),
                    m.IsActive));
            }

            // The user's own subscription is used first; otherwise the first membership whose
            // business owner has one supplies the plan, so staff of a shop whose owner has a plan
            // show that plan.
            subByOwner.TryGetValue(id, out var subscription);
            var subscriptionCandidate = subscription ?? memberships
                .Where(m => m.AegisUserId == id)
                .Select(m => subByOwner.GetValueOrDefault(m.OwnerUserId))
                .FirstOrDefault(s => s is not null);

            // The name falls back from DisplayName to profile FullName, UserName, Email and
            // finally the id text, skipping blank values; account type is "owner" only with an own
            // subscription, so an owner without one shows as "staff".
            results.Add(new SupportAccountMatchDto(
                id,
                FirstNonEmpty(account.DisplayName, profile?.FullName, account.UserName, account.Email)
                    ?? id.ToString(),
                account.Email ?? profile?.Email,
                account.Phone ?? profile?.Phone,
                account.Status,
                account.EmailConfirmed,
                subscription is not null ? "owner" : owned.Count > 0 ? "staff" : "account",
                subscriptionCandidate?.Plan?.Name,
                subscriptionCandidate?.Status,
                subscriptionCandidate?.HasAccessAt(now) ?? false,
                account.CreatedAtUtc,
                account.LastLoginAtUtc,
                owned));
        }

        // Rows of type "owner" come first, then newer accounts by creation time, and only then is
        // take applied.
        return Ok(results
            .OrderByDescending(r => r.AccountType == "owner")
            .ThenByDescending(r => r.CreatedAtUtc)
            .Take(take)
            .ToList());
    }

    [HttpGet("businesses/{businessId:guid}/accounts")]
    public async Task<IActionResult> BusinessAccounts(Guid businessId, CancellationToken ct)
    {
        // Query filters are bypassed so the business is found by id whatever tenant the request
        // context has.
        var business = await _db.Businesses.AsNoTracking().IgnoreQueryFilters()
            .Where(b => b.Id == businessId)
            .Select(b => new { b.Id, b.Name, b.OwnerUserId, b.IsDeleted })
            .FirstOrDefaultAsync(ct);

        // A deleted business gets the same NotFound answer as one that does not exist.
        if (business is null || business.IsDeleted)
        {
            return ApiResults.Problem(Error.NotFound("That business no longer exists."));
        }

        var members = await _db.BusinessMembers.AsNoTracking().IgnoreQueryFilters()
            .Where(m => m.BusinessId == businessId && m.IsActive)
            .Select(m => new { m.AegisUserId, m.RoleName, m.Role })
            .ToListAsync(ct);

        // The owner is appended so they are listed even without a member row; Distinct drops the
        // duplicate when the owner is also a member.
        var userIds = members
            .Select(m => m.AegisUserId)
            .Append(business.OwnerUserId)
            .Distinct()
            .ToList();

        // Names and status come from the Aegis user store; ids with no user there simply have no
        // row in the response.
        var users = await _aegis.Users.AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .Select(u => new
            {
                u.Id,
                u.UserName,
                u.Email,
                u.DisplayName,
                u.Status
            })
            .ToListAsync(ct);

        var byId = members.ToDictionary(m => m.AegisUserId, m => m);
        // Staff are real user accounts. Always include the owner even if a
        // legacy/imported business has no owner row in BusinessMembers.
        var accounts = users
            .Select(u => new SupportAccountDto(
                u.Id,
                string.IsNullOrWhiteSpace(u.DisplayName) ? u.UserName : u.DisplayName,
                u.Email,
                u.Id == business.OwnerUserId
                    ? "Owner"
                    : byId.TryGetValue(u.Id, out var m) ? m.RoleName ?? m.Role.ToString() : null,
                u.Id == business.OwnerUserId,
                u.Status.ToString()))
            .OrderByDescending(a => a.IsOwner)
            .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return Ok(new SupportBusinessAccountsDto(
            business.Id,
            business.Name,
            accounts));
    }

    private async Task<bool> CanWriteAsync(CancellationToken ct)
    {
        // SuperAdmin returns true at once, skipping the permission lookup.
        if (User.IsInRole("SuperAdmin"))
        {
            return true;
        }

        // Other callers need the exact string Platform.ImpersonateWrite among their effective
        // permissions.
        var permissions = await _permissions.GetEffectiveStringsAsync(_user.UserId, ct);
        return permissions.Contains("Platform.ImpersonateWrite");
    }

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, or null if none is; ("", " ",
    /// "sam") gives "sam".
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>
    /// Yields null when the connection has no remote address.
    /// </summary>
    private string? ClientIp() => HttpContext.Connection.RemoteIpAddress?.ToString();

    private string? UserAgent()
    {
        // An absent header gives an empty string here, which is turned into null before it reaches
        // the impersonation service.
        var value = Request.Headers.UserAgent.ToString();
        return value.Length == 0 ? null : value;
    }
}
