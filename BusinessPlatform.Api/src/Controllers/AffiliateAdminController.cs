/*
 * Exposes the admin HTTP endpoints of the affiliate programme, mostly as thin pass-throughs to
 * IAffiliateService whose results are wrapped with Ok or ApiResults. Portal access and account
 * lookup are handled here directly against the Aegis security context. A user is blocked by a deny
 * row (Grant false) on the "Affiliate.Portal" permission, and having no such row means the user is
 * not blocked. PortalPermissionIdAsync resolves that permission on every access path. Changing a
 * block also evicts the user's cached permissions and menu.
 */
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Constants;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Infrastructure.Persistence;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Npgsql.EntityFrameworkCore.PostgreSQL;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Back-office control of the affiliate programme: the global settings, the partners, the coupon
/// codes and the payout queue.
/// </summary>
[ApiController]
[Authorize]
[Route("api/admin/affiliates")]
public sealed class AffiliateAdminController : ControllerBase
{
    /// <summary>
    /// Supplies the acting user's id, which is passed to the service for payout settlement, manual
    /// payouts and status changes, and stored as GrantedBy on new portal blocks.
    /// </summary>
    private readonly ICurrentUser _user;
    private readonly IAffiliateService _affiliates;
    /// <summary>
    /// Queried directly for users, permissions and per-user permission rows; only SetAccess writes
    /// through it.
    /// </summary>
    private readonly AegisDbContext _aegis;
    /// <summary>
    /// Holds the per-user permission and menu entries that SetAccess evicts after saving a change.
    /// </summary>
    private readonly IAegisCache _cache;

    public AffiliateAdminController(ICurrentUser user, IAffiliateService affiliates, AegisDbContext aegis, IAegisCache cache)
    {
        _user = user;
        _affiliates = affiliates;
        _aegis = aegis;
        _cache = cache;
    }

    // ----------------------------------------------------------------------------------------- programme

    [HttpGet("settings")]
    public async Task<IActionResult> GetSettings(CancellationToken ct) =>
        Ok(await _affiliates.GetSettingsAsync(ct));

    [HttpPut("settings")]
    public async Task<IActionResult> UpdateSettings([FromBody] AffiliateProgramSettingsDto input, CancellationToken ct) =>
        Ok(await _affiliates.UpdateSettingsAsync(input, ct));

    [HttpGet("overview")]
    public async Task<IActionResult> Overview(CancellationToken ct) =>
        Ok(await _affiliates.GetOverviewAsync(ct));

    // ------------------------------------------------------------------------------------------ payouts

    [HttpGet("payouts")]
    public async Task<IActionResult> Payouts(
        [FromQuery] PayoutStatus? status,
        [FromQuery] Guid? affiliateId,
        [FromQuery] bool open = false,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25,
        CancellationToken ct = default) =>
        Ok(await _affiliates.ListPayoutsAsync(affiliateId, status, new PageRequest(page, pageSize), ct, open));

    /// <summary>
    /// The approve, paid and reject routes all call SettlePayoutAsync with the same body and actor
    /// and differ only in the target PayoutStatus; the service decides whether the transition is
    /// allowed.
    /// </summary>
    [HttpPost("payouts/{id:guid}/approve")]
    public async Task<IActionResult> ApprovePayout(Guid id, [FromBody] SettlePayoutInput input, CancellationToken ct)
        => ApiResults.ToOk(await _affiliates.SettlePayoutAsync(id, PayoutStatus.Approved, input, _user.UserId, ct));

    [HttpPost("payouts/{id:guid}/paid")]
    public async Task<IActionResult> MarkPayoutPaid(Guid id, [FromBody] SettlePayoutInput input, CancellationToken ct)
        => ApiResults.ToOk(await _affiliates.SettlePayoutAsync(id, PayoutStatus.Paid, input, _user.UserId, ct));

    [HttpPost("payouts/{id:guid}/reject")]
    public async Task<IActionResult> RejectPayout(Guid id, [FromBody] SettlePayoutInput input, CancellationToken ct)
        => ApiResults.ToOk(await _affiliates.SettlePayoutAsync(id, PayoutStatus.Rejected, input, _user.UserId, ct));

    /// <summary>Cuts a manual payout for one partner — an operator paying someone directly.</summary>
    [HttpPost("{id:guid}/payouts")]
    public async Task<IActionResult> CreatePayoutFor(Guid id, [FromBody] RequestPayoutInput input, CancellationToken ct)
        => ApiResults.ToOk(await _affiliates.CreatePayoutForAsync(id, input, _user.UserId, ct));

    // --------------------------------------------------------------------------------- referrals & ledger

    [HttpGet("referrals")]
    public async Task<IActionResult> Referrals([FromQuery] Guid? affiliateId, [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25, CancellationToken ct = default) =>
        Ok(await _affiliates.ListReferralsAsync(affiliateId, new PageRequest(page, pageSize), ct));

    /// <summary>
    /// Page and pageSize are forwarded as given inside a PageRequest, with no bounds applied here.
    /// </summary>
    [HttpGet("commissions")]
    public async Task<IActionResult> Commissions([FromQuery] Guid? affiliateId, [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25, CancellationToken ct = default) =>
        Ok(await _affiliates.ListCommissionsAsync(affiliateId, new PageRequest(page, pageSize), ct));

    /// <summary>Who is currently blocked from the affiliate portal.</summary>
    [HttpGet("access")]
    public async Task<IActionResult> ListAccess(CancellationToken ct)
    {
        // With no portal permission row, nobody can carry a block, so an empty list is returned
        // rather than an error.
        var pid = await PortalPermissionIdAsync(ct);
        if (pid is null) return Ok(Array.Empty<AffiliateAccessRowDto>());

        // Collects the ids of users holding a deny row (Grant false) for the portal permission,
        // which are the blocked accounts.
        var grantedIds = await _aegis.UserPermissions.AsNoTracking()
            .Where(up => up.PermissionId == pid && !up.Grant)
            .Select(up => up.UserId).ToListAsync(ct);
        // Skips the user query when nobody is blocked.
        if (grantedIds.Count == 0) return Ok(Array.Empty<AffiliateAccessRowDto>());

        // Every row reports Enabled false because only blocked users are listed; the label falls
        // back from email to username to an empty string.
        var rows = await _aegis.Users.AsNoTracking()
            .Where(u => grantedIds.Contains(u.Id))
            .Select(u => new AffiliateAccessRowDto(
                u.Id, u.Email ?? u.UserName ?? "", u.DisplayName, false))
            .ToListAsync(ct);

        return Ok(rows);
    }

    [HttpPut("access")]
    public async Task<IActionResult> SetAccess([FromBody] SetAffiliateAccessInput input, CancellationToken ct)
    {
        // Trimmed before validation, so whitespace-only input is rejected; the trimmed form is
        // also the last fallback label in the response.
        var email = input.Email?.Trim();
        if (string.IsNullOrWhiteSpace(email))
            return ApiResults.Problem(Error.Validation("An account email is required."));
        // The upper-invariant form is compared with both normalized email and normalized username,
        // so an account whose username is the address is also found.
        var normalized = email.ToUpperInvariant();

        var user = await _aegis.Users.AsNoTracking()
            .Where(u => u.NormalizedEmail == normalized || u.NormalizedUserName == normalized)
            .Select(u => new { u.Id, Email = u.Email, u.UserName, u.DisplayName })
            .FirstOrDefaultAsync(ct);
        if (user is null)
            return ApiResults.Problem(Error.NotFound("No account was found with that email."));

        // Runs after the account lookup, so an unknown email reports not found even when the
        // permission is missing.
        var pid = await PortalPermissionIdAsync(ct);
        if (pid is null)
            return ApiResults.Problem(Error.Conflict("The affiliate permission has not been seeded yet."));

        // Loaded with tracking so that Remove below can delete this same row.
        var existing = await _aegis.UserPermissions
            .FirstOrDefaultAsync(up => up.UserId == user.Id && up.PermissionId == pid && !up.Grant, ct);

        // Enabling deletes the deny row if present, and disabling adds one only when none exists.
        // Repeated calls in either direction therefore leave at most one deny row.
        if (input.Enabled)
        {
            if (existing is not null) _aegis.UserPermissions.Remove(existing);
        }
        else if (existing is null)
        {
            // The deny row records when the block was set and which operator set it.
            _aegis.UserPermissions.Add(new UserPermission
            {
                UserId = user.Id,
                PermissionId = pid.Value,
                Grant = false,
                GrantedAt = DateTimeOffset.UtcNow,
                GrantedBy = _user.UserId,
            });
        }

        // Saves even when nothing changed. The cache is evicted only after the save, so the next
        // reload reads the stored state.
        await _aegis.SaveChangesAsync(ct);
        await _cache.RemoveAsync(CacheKeys.PermsForUser(user.Id), ct);
        await _cache.RemoveAsync(CacheKeys.MenuForUser(user.Id), ct);

        // Echoes the requested state instead of re-reading it from the database.
        return Ok(new AffiliateAccessRowDto(user.Id, user.Email ?? user.UserName ?? email, user.DisplayName, input.Enabled));
    }

    /// <summary>Find accounts by name or email so the Access tab can search rather than take an email typed blind.</summary>
    [HttpGet("customers")]
    public async Task<IActionResult> SearchCustomers([FromQuery] string q, [FromQuery] int take = 8,
        CancellationToken ct = default)
    {
        // A term shorter than two characters after trimming returns an empty list without
        // querying.
        var term = q?.Trim();
        if (string.IsNullOrWhiteSpace(term) || term.Length < 2)
            return Ok(Array.Empty<AffiliateCustomerHitDto>());

        // The term is wrapped for a contains match; ILike makes it case-insensitive, and a hit on
        // email, username or display name counts.
        var pattern = $"%{term}%";
        // Ordered by email before the cut. take is clamped to 1..25, so take=0 yields one row and
        // take=100 yields 25.
        var candidates = await _aegis.Users.AsNoTracking()
            .Where(u => (u.Email != null && EF.Functions.ILike(u.Email!, pattern))
                     || (u.UserName != null && EF.Functions.ILike(u.UserName!, pattern))
                     || (u.DisplayName != null && EF.Functions.ILike(u.DisplayName!, pattern)))
            .OrderBy(u => u.Email)
            .Take(Math.Clamp(take, 1, 25))
            .Select(u => new AccountIdentityDto(u.Id, u.Email ?? u.UserName ?? "", u.DisplayName))
            .ToListAsync(ct);
        if (candidates.Count == 0)
            return Ok(Array.Empty<AffiliateCustomerHitDto>());

        // The service builds the hit rows from the identities, and the blocked flag is applied to
        // them afterwards here.
        var described = await _affiliates.DescribeAccountsAsync(candidates, ct);

        // Mark the accounts that are blocked from the affiliate portal so the picker shows the programme
        // is hidden from them.
        var pid = await PortalPermissionIdAsync(ct);
        // Without the portal permission nobody can be blocked, so the described rows are returned
        // as the service built them.
        if (pid is not null)
        {
            var ids = candidates.Select(c => c.UserId).ToList();
            // Restricted to the candidate ids, so only the accounts being shown are checked.
            var blockedIds = await _aegis.UserPermissions.AsNoTracking()
                .Where(up => up.PermissionId == pid.Value && !up.Grant && ids.Contains(up.UserId))
                .Select(up => up.UserId)
                .ToListAsync(ct);
            var hidden = blockedIds.ToHashSet();
            // Rows are rewritten only when at least one candidate is blocked; otherwise
            // ProgrammeHidden keeps the service's value.
            if (hidden.Count > 0)
                described = described.Select(r => r with { ProgrammeHidden = hidden.Contains(r.UserId) }).ToList();
        }

        return Ok(described);
    }

    /// <summary>
    /// Casting to Guid? makes FirstOrDefaultAsync yield null rather than Guid.Empty when the
    /// permission is absent, and null is the value callers test for.
    /// </summary>
    private async Task<Guid?> PortalPermissionIdAsync(CancellationToken ct) => await _aegis.Permissions.AsNoTracking()
        .Where(p => p.Name == "Affiliate.Portal")
        .Select(p => (Guid?)p.Id)
        .FirstOrDefaultAsync(ct);

    // ---------------------------------------------------------------------------------------- partners

    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] string? search,
        [FromQuery] AffiliateStatus? status,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25,
        CancellationToken ct = default) =>
        Ok(await _affiliates.ListAsync(new AffiliateFilter(search, status), new PageRequest(page, pageSize), ct));

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct)
    {
        // A null from the service becomes a not-found problem response instead of an empty Ok.
        var result = await _affiliates.GetAsync(id, ct);
        return result is null ? ApiResults.Problem(Error.NotFound("Partner not found.")) : Ok(result);
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] UpsertAffiliateInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _affiliates.CreateAsync(input, ct));

    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpsertAffiliateInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _affiliates.UpdateAsync(id, input, ct));

    /// <summary>
    /// Unlike Create and Update, a status change carries the acting user's id.
    /// </summary>
    [HttpPost("{id:guid}/status")]
    public async Task<IActionResult> SetStatus(Guid id, [FromBody] AffiliateStatusInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _affiliates.SetStatusAsync(id, input, _user.UserId, ct));

    // -------------------------------------------------------------------------------------------- codes

    [HttpGet("{id:guid}/codes")]
    public async Task<IActionResult> Codes(Guid id, CancellationToken ct) =>
        Ok(await _affiliates.ListCodesAsync(id, ct));

    [HttpPost("{id:guid}/codes")]
    public async Task<IActionResult> CreateCode(Guid id, [FromBody] UpsertAffiliateCodeInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _affiliates.CreateCodeAsync(id, input, ct));

    [HttpPost("{id:guid}/attribute")]
    public async Task<IActionResult> Attribute(Guid id, [FromBody] AttributeReferralInput input, CancellationToken ct)
    {
        // Uses the same email lookup as SetAccess, but projects only the id, cast to Guid? so a
        // miss yields null.
        var email = input.OwnerEmail?.Trim();
        if (string.IsNullOrWhiteSpace(email))
            return ApiResults.Problem(Error.Validation("The customer's account email is required."));

        var normalized = email.ToUpperInvariant();
        var user = await _aegis.Users.AsNoTracking()
            .Where(u => u.NormalizedEmail == normalized || u.NormalizedUserName == normalized)
            .Select(u => (Guid?)u.Id)
            .FirstOrDefaultAsync(ct);

        if (user is null)
            return ApiResults.Problem(Error.NotFound("No customer account was found with that email."));

        // The trimmed email replaces the raw one in a copy of the input record, so the service
        // sees the value that was matched.
        return ApiResults.ToOk(await _affiliates.AttributeManuallyAsync(id, user.Value, input with { OwnerEmail = email }, ct));
    }

    [HttpDelete("codes/{couponId:guid}")]
    public async Task<IActionResult> DeleteCode(Guid couponId, CancellationToken ct)
    {
        // Success maps to 204 with no body rather than going through ApiResults.ToOk.
        var result = await _affiliates.DeleteCodeAsync(couponId, ct);
        return result.IsSuccess ? NoContent() : ApiResults.Problem(result.Error);
    }

    // ---------------------------------------------------------------------------- release a tenant's grant

    /// <summary>Releases every affiliation a tenant holds on one click.</summary>
    [HttpPost("release-user/{userId:guid}")]
    public async Task<IActionResult> ReleaseUser(Guid userId, CancellationToken ct) =>
        Ok(await _affiliates.ReleaseForUserAsync(userId, ct));
}
