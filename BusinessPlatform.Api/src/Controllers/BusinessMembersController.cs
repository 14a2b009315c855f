using System.Net.Mail;
using Aegis.Security.Application.Auth;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Exceptions;
using Aegis.Security.Infrastructure.Persistence;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Accounts;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ITenantContext = BusinessPlatform.Domain.Common.ITenantContext;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// A business's own staff. The business owner adds people by their mobile number or email
/// address: if that person already has a Cytanex account they're linked to this business;
/// if not, they get a new account to sign in with.
/// </summary>
[ApiController]
[Route("api/members")]
public sealed class BusinessMembersController : TenantControllerBase
{
    /// <summary>
    /// Your own workspace membership: who this person is at this business (owner, and the
    /// role they've been given). Served from cache, 60s, so it's hot on every authenticated load.
    /// </summary>
    private static string MeKey(Guid businessId, Guid userId) => $"member-me:{businessId:N}:{userId:N}";
    /// <summary>
    /// Other members' changes reach this entry within 60 seconds at most. Add, Update and Remove
    /// drop it straight away.
    /// </summary>
    private static readonly TimeSpan MeTtl = TimeSpan.FromSeconds(60);

    [AllowWithoutSubscription]
    [HttpGet("me")]
    [AnyMember("the caller's own membership")]
    public async Task<IActionResult> Me(CancellationToken ct)
    {
        var businessId = _tenant.BusinessId;
        var me = await _cache.GetOrSetAsync<BusinessMemberDto>(MeKey(businessId, _user.UserId), MeTtl,
            async c =>
            {
                var ownerUserId = await _db.Businesses.Where(b => b.Id == businessId)
                    .Select(b => b.OwnerUserId).FirstOrDefaultAsync(c);
                var m = await _db.BusinessMembers.FirstOrDefaultAsync(x => x.AegisUserId == _user.UserId, c);
                // A caller with no membership row here gets a null body, not a not-found error.
                if (m is null) return null!;

                var user = await _aegis.Users.Where(x => x.Id == m.AegisUserId)
                    .Select(x => new { x.Email, x.DisplayName })
                    .FirstOrDefaultAsync(c);
                var isOwner = m.AegisUserId == ownerUserId;
                // The owner's stored branch is used as-is. Other members get their effective pin
                // worked out from their branch.
                var pin = isOwner
                    ? m.BranchId
                    : await BusinessPlatform.Infrastructure.Services.BranchAccess.EffectivePinAsync(_db, m.BranchId, c);

                return new BusinessMemberDto(
                    m.Id, m.AegisUserId, user?.Email ?? "", user?.DisplayName,
                    m.Role, m.Permissions, m.IsActive, isOwner,
                    m.JoinedAtUtc, m.RoleName, pin);
            }, ct);
        return Ok(me);
    }

    private readonly AppDbContext _db;
    private readonly AegisDbContext _aegis;
    private readonly ICurrentUser _user;
    private readonly ITenantContext _tenant;
    private readonly IEntitlementService _entitlements;
    private readonly ICacheService _cache;
    private readonly IBusinessService _businesses;
    private readonly IPermissionEvaluator _permissions;
    private readonly IAccountProfileService _profiles;
    private readonly ISender _mediator;
    private readonly IBranchAccess _branch;
    private readonly ICloudTeamBridge _cloudTeam;

    public BusinessMembersController(AppDbContext db, AegisDbContext aegis, ICurrentUser user,
        ITenantContext tenant, IEntitlementService entitlements, ICacheService cache,
        IBusinessService businesses, IPermissionEvaluator permissions,
        IAccountProfileService profiles, ISender mediator, IBranchAccess branch,
        ICloudTeamBridge cloudTeam)
    {
        _branch = branch;
        _mediator = mediator;
        _db = db;
        _aegis = aegis;
        _user = user;
        _tenant = tenant;
        _entitlements = entitlements;
        _cache = cache;
        _businesses = businesses;
        _permissions = permissions;
        _profiles = profiles;
        _cloudTeam = cloudTeam;
    }

    /// <summary>
    /// Use the requested modules, EXCEPT for Partner which always gets everything (-1), same
    /// as the owner. A partner is a co-owner and needs to reach every part of the shop, now
    /// and as new modules are added, so a hand-picked list would quietly shrink on them.
    /// </summary>
    public static ModuleAccess ModulesFor(BusinessRole role, ModuleAccess requested)
        => role == BusinessRole.Partner ? (ModuleAccess)(-1) : requested;

    /// <summary>
    /// Owner and Manager share one role name. Any unlisted value falls to Viewer, the narrowest
    /// one.
    /// </summary>
    private static string AegisRoleFor(BusinessRole role) => role switch
    {
        // Owner maps to the Manager role.
        BusinessRole.Owner => "Manager",
        BusinessRole.Partner => "Partner",
        BusinessRole.Manager => "Manager",
        BusinessRole.Accountant => "Accountant",
        BusinessRole.Cashier => "Cashier",
        BusinessRole.StoreKeeper => "StoreKeeper",
        BusinessRole.Viewer => "Viewer",
        _ => "Viewer",
    };

    /// <summary>
    /// Lists the business's staff. A caller pinned to one shop sees the owner, that shop's
    /// staff and, when that shop is the default one, the staff with no shop assigned.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct)
    {
        var ownerUserId = await _db.Businesses.Where(b => b.Id == _tenant.BusinessId)
            .Select(b => b.OwnerUserId).FirstOrDefaultAsync(ct);

        var list = await _db.BusinessMembers.OrderBy(m => m.JoinedAtUtc).ToListAsync(ct);
        var pin = (await _branch.GetAsync(ct)).PinnedBranchId;

        // Someone pinned to one shop doesn't see other shops' staff.
        if (pin is { } p)
        {
            var isDefault = p == await _branch.DefaultBranchIdAsync(ct);
            // The owner always stays visible to a pinned caller. Unassigned staff appear only when
            // the pin is the default shop.
            list = list.Where(m => m.AegisUserId == ownerUserId
                || m.BranchId == p
                || (m.BranchId is null && isDefault)).ToList();
        }

        // Accounts missing from Aegis still appear in the list, with an empty e-mail and no
        // display name.
        var ids = list.Select(m => m.AegisUserId).ToList();
        var users = await _aegis.Users.Where(u => ids.Contains(u.Id))
            .Select(u => new { u.Id, u.Email, u.DisplayName })
            .ToListAsync(ct);

        var result = list.Select(m =>
        {
            var user = users.FirstOrDefault(x => x.Id == m.AegisUserId);
            return new BusinessMemberDto(
                m.Id, m.AegisUserId, user?.Email ?? "", user?.DisplayName,
                m.Role, m.Permissions, m.IsActive, m.AegisUserId == ownerUserId,
                m.JoinedAtUtc, m.RoleName, m.BranchId);
        }).ToList();

        return Ok(result);
    }

    [HttpPost]
    public async Task<IActionResult> Add([FromBody] AddMemberInput input, CancellationToken ct)
    {
        var businessId = _tenant.BusinessId;
        // Checked once here. Add uses the same answer for both the cloud add and its undo.
        var shared = await _cloudTeam.IsActiveAsync(businessId, ct);

        // Cloud first: an add mutates the shared team, so another device's roster fills in on
        // its next sync. The local mirror below then links the same Cytanex cloud id to this
        // device's copy of it.
        Guid? cloudUserId = null;
        if (shared)
        {
            // With a shared team, both a login and a password are required. E-mail-only linking of
            // an existing account is refused.
            if (string.IsNullOrWhiteSpace(input.Login) || string.IsNullOrWhiteSpace(input.Password))
                return ApiResults.Problem(Error.Conflict(
                    "Connect to the internet to add a team member. On Cytanex Cloud Desktop, team logins live in your Cytanex account. · টিম মেম্বার যোগ করতে ইন্টারনেট সংযোগ দিন। Cytanex Cloud Desktop-এ টিমের লগইন আপনার Cytanex অ্যাকাউন্টে থাকে।"));

            var cloud = await _cloudTeam.AddAsync(businessId, input, ct);
            if (cloud.IsFailure) return ApiResults.Problem(cloud.Error);
            cloudUserId = cloud.Value;
        }

        var local = await AddLocalAsync(input, ct);
        if (local.IsFailure)
        {
            // A half-done add would leave a cloud login nobody here can use. Take the cloud
            // login back out.
            if (shared && cloudUserId is { } undo)
                await _cloudTeam.UndoAddAsync(businessId, undo, ct);

            return ApiResults.Problem(local.Error);
        }

        // The cloud id is linked only after the local membership exists.
        if (shared && cloudUserId is { } linkWith)
            await _cloudTeam.MapAsync(businessId, local.Value.UserId, local.Value.MemberId, linkWith, ct);

        return Ok(new
        {
            ok = true,
            id = local.Value.UserId,
            created = local.Value.Created,
            signIn = local.Value.SignIn,
        });
    }

    private sealed record LocalMember(Guid UserId, bool Created, string SignIn, Guid MemberId);

    /// <summary>
    /// The tenanted half of Add. Split out so Add can call the cloud in between: the login
    /// is created in the cloud first, and this is what records the membership it should
    /// attach to.
    /// </summary>
    private async Task<Result<LocalMember>> AddLocalAsync(AddMemberInput input, CancellationToken ct)
    {
        var businessId = _tenant.BusinessId;
        // True when the sign-in was created by this add, or only moments ago and never used.
        var wasUnverified = false;

        if (input.BranchId is Guid wanted)
        {
            // Only active branches of this business can be chosen, and the check happens before
            // the pin may replace the choice.
            var okBranch = await _db.Branches.AnyAsync(b => b.Id == wanted && b.IsActive, ct);
            if (!okBranch) return Result.Failure<LocalMember>(Error.Validation("Pick an active branch."));
        }

        var roleName = await ResolveAssignableRoleNameAsync(input.RoleName, input.Role, ct);
        if (roleName is null)
            return Result.Failure<LocalMember>(Error.Validation(
                $"'{input.RoleName}' is not an assignable business role."));

        // The chosen role may need a higher plan. The refusal is returned as-is.
        if (await MemberRoleAssignment.PlanRefusalAsync(roleName, _entitlements, _user.UserId, ct) is { } refusal)
            return Result.Failure<LocalMember>(refusal);

        AegisUser? aegisUser;
        // A login with a password takes the find-or-create path. Otherwise only an existing
        // account can be linked by e-mail.
        if (!string.IsNullOrWhiteSpace(input.Login) && !string.IsNullOrWhiteSpace(input.Password))
        {
            // Phone-first sign-in. The login is either a Bangladeshi mobile number or an
            // e-mail address, and for a phone we use the derived address (<digits>@phone.cytanex)
            // so find-or-create and the password below all work off one stable account key.
            var parsed = ParseLogin(input.Login, input.Email, input.Phone);
            if (parsed is null)
                return Result.Failure<LocalMember>(Error.Validation(
                    "Enter a Bangladeshi mobile number (01XXXXXXXXX) or an e-mail address."));
            var (userName, email, phone) = parsed.Value;

            aegisUser = await FindUserAsync(userName, email, ct);
            if (aegisUser is null)
            {
                // The plan is checked before registering. A business at its user cap therefore
                // never gets an orphan sign-in.
                var plan = await _entitlements.GetForUserAsync(_user.UserId, ct);
                if (!plan.CanAddUser)
                    return Result.Failure<LocalMember>(Error.Forbidden(UserCapMessage(plan)));

                // Register the account on its canonical key: the bare mobile number for a phone
                // sign-up, otherwise the e-mail address.
                try
                {
                    await _mediator.Send(new RegisterUserCommand(userName, email,
                        input.Password.Trim(),
                        string.IsNullOrWhiteSpace(input.FullName) ? null : input.FullName.Trim(),
                        phone), ct);
                }
                catch (AegisConflictException ex)
                {
                    return Result.Failure<LocalMember>(Error.Conflict(ex.Message));
                }
                catch (ValidationException ex)
                {
                    return Result.Failure<LocalMember>(Error.Validation(string.Join(" ",
                        ex.Errors.Select(e => e.ErrorMessage).Distinct())));
                }

                // Looked up again after registering because the command's result is not used here.
                // A null at this point means registration stored nothing findable under these
                // keys.
                aegisUser = await FindUserAsync(userName, email, ct);
                if (aegisUser is null)
                    return Result.Failure<LocalMember>(Error.Validation(
                        "Could not create the sign-in for this member."));
                wasUnverified = true;
            }
        }
        else
        {
            if (string.IsNullOrWhiteSpace(input.Email))
                return Result.Failure<LocalMember>(Error.Validation("Email is required."));

            // Upper-invariant is the same form FindUserAsync compares against.
            var norm = input.Email.Trim().ToUpperInvariant();
            aegisUser = await _aegis.Users.FirstOrDefaultAsync(u => u.NormalizedEmail == norm, ct);
            if (aegisUser is null)
                return Result.Failure<LocalMember>(Error.NotFound(
                    "That user account could not be found. Ask them to be created first."));

            // Counts as "just created" only when all three hold: e-mail not confirmed, never
            // signed in, and created under 15 minutes ago. For example, an account made 10 minutes
            // ago that has never signed in passes. One made 20 minutes ago does not, even if it
            // was never used.
            wasUnverified = !aegisUser.EmailConfirmed
                && aegisUser.LastLoginAt is null
                && aegisUser.CreatedAt > DateTimeOffset.UtcNow.AddMinutes(-15);
        }

        // An account that owns a business can't be added as staff.
        if (await MemberRoleAssignment.OwnsABusinessAsync(
                _db, aegisUser.Id, ct))
        {
            return Result.Failure<LocalMember>(Error.Conflict(
                "This mobile number or e-mail already owns a business on Cytanex, so it can't be added as staff. Ask them for a different number or e-mail for their staff sign-in."));
        }

        // An existing login already working at ANOTHER business is refused rather than
        // re-pointed. Re-adding someone HERE updates their existing membership instead.
        if (!wasUnverified && await MemberRoleAssignment.WorksForAnotherOwnerAsync(
                _db, aegisUser.Id, _tenant.BusinessId, ct))
        {
            return Result.Failure<LocalMember>(Error.Conflict(
                "This mobile number or e-mail already works at another business on Cytanex, so it can't be added here. Ask them for a different number or e-mail for their sign-in at this shop."));
        }

        // An existing login that holds a system role other than the plain user or owner role
        // isn't added as staff.
        if (!wasUnverified && await _aegis.UserRoles
                .AnyAsync(ur => ur.UserId == aegisUser.Id
                    && _aegis.Roles.Any(r => r.Id == ur.RoleId && r.IsSystem
                        && r.NormalizedName != "USER" && r.NormalizedName != "OWNER"), ct))
        {
            return Result.Failure<LocalMember>(Error.Conflict(
                "This sign-in can't be added as staff."));
        }

        var existing = await _db.BusinessMembers.FirstOrDefaultAsync(m => m.AegisUserId == aegisUser.Id, ct);
        if (existing is null)
        {
            // A second cap check for accounts that already existed but aren't members here yet.
            // Re-adding an existing member does not count against the cap.
            var plan = await _entitlements.GetForUserAsync(_user.UserId, ct);
            if (!plan.CanAddUser)
                return Result.Failure<LocalMember>(Error.Forbidden(UserCapMessage(plan)));
        }

        // Only once every check above has passed is the new sign-in marked confirmed.
        if (wasUnverified)
        {
            // These edits to the tracked account are only written by the Aegis save further down.
            // Any failure between here and that save returns first, so it leaves the account
            // unconfirmed.
            aegisUser.EmailConfirmed = true;
            if (!string.IsNullOrWhiteSpace(input.FullName))
                aegisUser.DisplayName = input.FullName.Trim();
        }

        // Runs only after every refusal above, so a refused add never changes the account's role.
        await SetAegisRoleAsync(aegisUser.Id, roleName, ct);

        // Verified by the owner creating the account, which is the whole point of a staff
        // login created this way.
        if (wasUnverified) await _profiles.MarkEmailVerifiedAsync(
            aegisUser.Id, aegisUser.Email ?? aegisUser.UserName ?? input.Email ?? "",
            input.FullName, ct);

        // A caller pinned to one shop can only add staff to that shop.
        var branchId = input.BranchId;
        var pin = (await _branch.GetAsync(ct)).PinnedBranchId;
        // A pinned caller's shop always wins over the requested branch.
        if (pin is { } p)
            branchId = p;

        Guid memberId;
        if (existing is null)
        {
            var member = new BusinessMember
            {
                BusinessId = businessId,
                AegisUserId = aegisUser.Id,
                Role = input.Role,
                RoleName = roleName,
                Permissions = ModulesFor(input.Role, input.Permissions),
                IsActive = true,
                JoinedAtUtc = DateTimeOffset.UtcNow,
                BranchId = branchId,
            };
            _db.BusinessMembers.Add(member);
            memberId = member.Id;
        }
        else
        {
            existing.Role = input.Role;
            existing.RoleName = roleName;
            existing.Permissions = ModulesFor(input.Role, input.Permissions);
            existing.IsActive = true;
            // For an existing member, the shop changes only when the request named one. This holds
            // even when the caller is pinned, so a pinned re-add without a branch keeps the
            // member's old shop.
            if (input.BranchId is not null)
                existing.BranchId = branchId;
            memberId = existing.Id;
        }

        // The business database is saved before the Aegis one. If the second save throws, the
        // membership row already exists while the role change on the sign-in does not.
        await _db.SaveChangesAsync(ct);
        await _aegis.SaveChangesAsync(ct);
        // The cached "me" entry is dropped after both saves, so the next read rebuilds it from
        // committed data and not the 60-second copy.
        await _cache.RemoveAsync(MeKey(businessId, aegisUser.Id), ct);
        await _businesses.InvalidateMembershipAsync(aegisUser.Id, ct);   // members list + switcher
        await _permissions.InvalidateAsync(aegisUser.Id, ct);   // their role just changed
        await InvalidateEntitlementsAsync(aegisUser.Id, ct);
        return Result.Success(new LocalMember(aegisUser.Id, wasUnverified, aegisUser.UserName, memberId));
    }

    /// <summary>
    /// Resolves the sign-in a login refers to. A Bangladeshi mobile number is the canonical
    /// phone-first key (normalised by <see cref="PhoneIdentity"/>, never matched raw or by
    /// the derived address); an e-mail address is used as-is. Anything that is not a mobile
    /// number and not a real address is rejected, so no garbage is persisted.
    /// </summary>
    public static (string UserName, string Email, string Phone)? ParseLogin(
        string login, string? email = null, string? phone = null)
    {
        var l = login.Trim();
        string? addr = null;
        string? username = null;
        string? canonical = null;

        if (l.Contains('@'))
        {
            var lower = l.ToLowerInvariant();
            // A derived phone address typed as a login is refused, so a phone account can only be
            // reached through its number.
            if (!MailAddress.TryCreate(lower, out _) || PhoneIdentity.IsDerivedEmail(lower))
                return null;
            username = addr = lower;

            // An e-mail login can still carry this account's canonical phone, which is passed
            // on when the account is registered.
            canonical = PhoneIdentity.CanonicalBdMobile(phone);
        }
        else
        {
            canonical = PhoneIdentity.CanonicalBdMobile(l);
            if (canonical is null) return null;   // neither an address nor a mobile number

            // Use the given e-mail as the account key only when it is a real address, never
            // the synthetic <digits>@phone.cytanex mirror of the number itself.
            var e = (email ?? string.Empty).Trim().ToLowerInvariant();
            if (e.Length > 0 && MailAddress.TryCreate(e, out _) && !PhoneIdentity.IsDerivedEmail(e))
                username = addr = e;
        }

        // With no real e-mail, the canonical mobile is used three times over: user name, the
        // derived address, and phone. With an e-mail, that address is both user name and e-mail,
        // and the phone is whatever canonical mobile was found. That phone is null if none was
        // passed for an e-mail login.
        return username is null
            ? (canonical, $"{canonical}@phone.cytanex", canonical)
            : (addr!, addr!, canonical);
    }

    private Task<AegisUser?> FindUserAsync(string userName, string email, CancellationToken ct)
    {
        // Matches on either the user name or the e-mail, so an account registered under the other
        // key is still found rather than duplicated.
        var u = userName.ToUpperInvariant();
        var e = email.ToUpperInvariant();
        return _aegis.Users.FirstOrDefaultAsync(x => x.NormalizedUserName == u || x.NormalizedEmail == e, ct);
    }

    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateMemberInput input, CancellationToken ct)
    {
        var member = await _db.BusinessMembers.FirstOrDefaultAsync(m => m.Id == id, ct);
        if (member is null || await OutsidePinAsync(_branch, member, ct)) return ApiResults.Problem(Error.NotFound("Member not found."));

        var ownerUserId = await _db.Businesses.Where(b => b.Id == _tenant.BusinessId)
            .Select(b => b.OwnerUserId).FirstOrDefaultAsync(ct);
        if (member.AegisUserId == ownerUserId)
            return ApiResults.Problem(Error.Forbidden("The business owner's role can't be changed here."));

        var roleName = await ResolveAssignableRoleNameAsync(input.RoleName, input.Role, ct);
        if (roleName is null)
            return ApiResults.Problem(Error.Validation($"'{input.RoleName}' is not an assignable business role."));

        // The same plan check as adding a member.
        if (await MemberRoleAssignment.PlanRefusalAsync(roleName, _entitlements, _user.UserId, ct) is { } refusal)
            return ApiResults.Problem(refusal);

        // Cloud first: change the role where the shared team lives. A cloud that can't be
        // reached doesn't block the local change.
        if (await ChangeInCloudAsync(_tenant.BusinessId, member.AegisUserId,
                (b, userId, body) => _cloudTeam.UpdateAsync(b, userId, body, ct), input, ct) is { IsFailure: true } cloud
            && !cloud.Error.IsUnreachable)
            return ApiResults.Problem(cloud.Error);

        member.Role = input.Role;
        member.RoleName = roleName;
        member.Permissions = ModulesFor(input.Role, input.Permissions);
        // The update can also reactivate or deactivate, unlike Remove, which only deactivates.
        member.IsActive = input.IsActive;

        await SetAegisRoleAsync(member.AegisUserId, roleName, ct);
        await _db.SaveChangesAsync(ct);
        await _aegis.SaveChangesAsync(ct);
        await _cache.RemoveAsync(MeKey(_tenant.BusinessId, member.AegisUserId), ct);
        await _businesses.InvalidateMembershipAsync(member.AegisUserId, ct);   // role / active state in the switcher
        await _permissions.InvalidateAsync(member.AegisUserId, ct);   // their role just changed
        return Ok(new { ok = true });
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Remove(Guid id, CancellationToken ct)
    {
        var member = await _db.BusinessMembers.FirstOrDefaultAsync(m => m.Id == id, ct);
        if (member is null || await OutsidePinAsync(_branch, member, ct)) return ApiResults.Problem(Error.NotFound("Member not found."));

        var ownerUserId = await _db.Businesses.Where(b => b.Id == _tenant.BusinessId)
            .Select(b => b.OwnerUserId).FirstOrDefaultAsync(ct);
        if (member.AegisUserId == ownerUserId)
            return ApiResults.Problem(Error.Forbidden("The business owner can't be removed."));

        if (await ChangeInCloudAsync(_tenant.BusinessId, member.AegisUserId,
                (b, userId, _) => _cloudTeam.RemoveAsync(b, userId, ct), null, ct) is { IsFailure: true } cloud
            && !cloud.Error.IsUnreachable)
            return ApiResults.Problem(cloud.Error);

        // A soft removal: the row stays and only IsActive is cleared. A later Add of the same
        // account reuses it.
        member.IsActive = false;
        await _db.SaveChangesAsync(ct);
        await _cache.RemoveAsync(MeKey(_tenant.BusinessId, member.AegisUserId), ct);
        await _businesses.InvalidateMembershipAsync(member.AegisUserId, ct);   // they shouldn't see it any more
        await InvalidateEntitlementsAsync(member.AegisUserId, ct);
        return Ok(new { ok = true });
    }

    /// <summary>
    /// Performs a member change in the Cytanex cloud, when this install shares one. Succeeds
    /// without doing anything when nothing needed doing in the cloud — not a cloud business,
    /// or the login was never given a cloud account — so plain offline staff management keeps
    /// working.
    /// </summary>
    private async Task<Result> ChangeInCloudAsync(Guid businessId, Guid memberUserId,
        Func<Guid, Guid, object?, Task<Result>> change, object? body, CancellationToken ct)
    {
        if (!await _cloudTeam.IsActiveAsync(businessId, ct)) return Result.Success();
        if (!await _cloudTeam.IsInCloudAsync(businessId, memberUserId, ct))
        {
            // No cloud account for this login: nothing to change there.
            SkipCapture();
            return Result.Success();
        }

        var result = await change(businessId, memberUserId, body);

        // Only when the change stuck: if the cloud refused or couldn't be reached, the local
        // edit is all there is, and skipping capture would forget it.
        if (result.IsSuccess) SkipCapture();
        return result;
    }

    /// <summary>
    /// Keeps the capture observer from pushing this change back into the workspace store.
    /// Per request: the flag lives in HttpContext.Items.
    /// </summary>
    private void SkipCapture() => HttpContext.Items["desktop.sync.skip"] = true;

    /// <summary>
    /// Drops the cached entitlements of the account owner, the caller and the member whose
    /// membership just changed.
    /// </summary>
    private async Task InvalidateEntitlementsAsync(Guid memberUserId, CancellationToken ct)
    {
        var ownerId = await _entitlements.ResolveAccountOwnerAsync(_user.UserId, ct);
        await _entitlements.InvalidateAsync(ownerId, ct);
        // Each account is invalidated at most once. When caller, owner and member are the same
        // person, only one call is made.
        if (_user.UserId != ownerId)
            await _entitlements.InvalidateAsync(_user.UserId, ct);
        if (memberUserId != ownerId && memberUserId != _user.UserId)
            await _entitlements.InvalidateAsync(memberUserId, ct);
    }

    /// <summary>
    /// The role to grant. A named <c>roleName</c> must match an EXISTING, assignable role.
    /// The legacy <c>role</c> enum falls back to its built-in name only when no name is
    /// supplied. Returns null when nothing usable was given, so the caller refuses rather
    /// than guesses.
    /// </summary>
    private async Task<string?> ResolveAssignableRoleNameAsync(string? requested, BusinessRole fallback, CancellationToken ct)
    {
        // A blank role name falls back to the enum's built-in name. For example, Cashier with no
        // name resolves to "CASHIER", and that name must still exist among the assignable roles.
        var norm = (string.IsNullOrWhiteSpace(requested)
                ? AegisRoleFor(fallback)
                : requested.Trim())
            .ToUpperInvariant();

        return (await MemberRoleAssignment.Assignable(_aegis).AsNoTracking()
            .FirstOrDefaultAsync(r => r.NormalizedName == norm, ct))?.Name;
    }

    private async Task SetAegisRoleAsync(Guid userId, string roleName, CancellationToken ct)
    {
        var aegisRole = await _aegis.Roles.FirstOrDefaultAsync(r => r.NormalizedName == roleName.ToUpperInvariant(), ct);
        // An unknown role name leaves the account's roles untouched without reporting anything.
        if (aegisRole is null) return;

        await MemberRoleAssignment.SetSingleRoleAsync(_aegis, userId, aegisRole.Id, null, ct);

        // Downgrading off Owner must pull the global Owner role back off if this
        // account owns no business.
        if (!await OwnsAnyBusinessAsync(userId, ct))
            await MemberRoleAssignment.DropOwnerRoleAsync(_aegis, userId, ct);
    }

    /// <summary>True when the caller is pinned to one shop and this member isn't in it.</summary>
    internal static async Task<bool> OutsidePinAsync(IBranchAccess branch, BusinessMember m, CancellationToken ct)
    {
        if ((await branch.GetAsync(ct)).PinnedBranchId is not { } p) return false;
        return m.BranchId != p && !(m.BranchId is null && p == await branch.DefaultBranchIdAsync(ct));
    }

    private Task<bool> OwnsAnyBusinessAsync(Guid userId, CancellationToken ct)
        => _db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .AnyAsync(b => b.OwnerUserId == userId, ct);

    /// <summary>Names the actual plan rather than quoting a number off the wire.</summary>
    private static string UserCapMessage(EntitlementDto e) =>
        e.IsActiveAccess && !string.IsNullOrWhiteSpace(e.PlanName)
            ? $"Your {e.PlanName} plan allows up to {e.MaxUsers} users. Upgrade to add more. · আপনার {e.PlanName} প্ল্যানে সর্বোচ্চ {e.MaxUsers} জন ব্যবহারকারী। আরও যোগ করতে আপগ্রেড করুন।"
            : "Your subscription is not active, so no one new can be added. Choose a plan to continue. · আপনার সাবস্ক্রিপশন চালু নেই, তাই নতুন কাউকে যোগ করা যাবে না। চালিয়ে যেতে একটি প্ল্যান বেছে নিন।";
}
