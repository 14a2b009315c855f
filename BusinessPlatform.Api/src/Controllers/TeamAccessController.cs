/*
 * Serves the api/members endpoints that list the business permission catalogue, read one member's
 * role and per-permission overrides, and replace them. LoadPermissionCatalogueAsync supplies the
 * business-module permissions and a name-to-group lookup. ResolvePlanScopeAsync then uses the
 * caller's plan to split those groups into grantable and locked modules. UpdateAccess runs every
 * check before it writes. It then replaces the member's Aegis role and override rows and updates
 * the member's RoleName, Role and Permissions. It saves the Aegis context and then the application
 * context, and finally evicts that user's cached permissions and menu.
 */
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Constants;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Infrastructure.Persistence;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Application.Security;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Common;
using ITenantContext = BusinessPlatform.Domain.Common.ITenantContext;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Access management for the workspace's own team members. A business owner grants or
/// denies permissions per member and assigns roles. A role is only assignable if it
/// passes the current plan's check, and assigning one also keeps the member's legacy
/// role and <c>ModuleAccess</c> in step. The business owner's own access is not
/// editable here.
/// </summary>
[ApiController]
[Route("api/members")]
public sealed class TeamAccessController(
    AppDbContext db,
    AegisDbContext aegis,
    IAegisCache cache,
    ICurrentUser user,
    ITenantContext tenant,
    IEntitlementService entitlements,
    IBranchAccess branch) : TenantControllerBase
{
    private readonly AppDbContext _db = db;
    private readonly AegisDbContext _aegis = aegis;
    private readonly IAegisCache _cache = cache;
    private readonly ICurrentUser _user = user;
    private readonly ITenantContext _tenant = tenant;
    private readonly IEntitlementService _entitlements = entitlements;

    /// <summary>
    /// The role/permission set the admin UI needs in one call: every assignable role, the
    /// permission catalogue with plain-language groups, and the plan's module scope.
    /// </summary>
    [HttpGet("access-catalog")]
    public async Task<IActionResult> AccessCatalog(CancellationToken ct)
    {
        // The catalogue and group lookup are loaded first because the plan scope derives its
        // locked modules from the catalogue's groups.
        var (catalogue, groupOf) = await LoadPermissionCatalogueAsync(ct);
        var (grantable, planLocked, hasPolicies) = await ResolvePlanScopeAsync(catalogue, groupOf, ct);

        // Roles come back ordered by name, so the role templates in the response keep that order.
        var roles = await AssignableRolesAsync(ct);

        // One round trip for every assignable role's permission ids, grouped after.
        var roleIds = roles.Select(r => r.Id).ToList();
        // The id list becomes a Contains filter, so every role's permission names arrive in one
        // query. Names from any module are returned here, not only those in the business
        // catalogue.
        var rolePerms = await _aegis.RolePermissions.AsNoTracking()
            .Join(_aegis.Permissions.AsNoTracking(),
                rp => rp.PermissionId, p => p.Id,
                (rp, p) => new { rp.RoleId, p.Name })
            .Where(x => roleIds.Contains(x.RoleId))
            .ToListAsync(ct);

        // Each role picks its rows from the in-memory result. A role with no RolePermission rows
        // gets an empty, not null, list.
        var roleTemplates = roles.Select(r => new RoleTemplateDto(
            r.Name, r.DisplayName, r.Description,
            rolePerms.Where(x => x.RoleId == r.Id).Select(x => x.Name).OrderBy(n => n).ToList())).ToList();

        // Platform-operator-only modules are never offered to tenant members.
        var permissions = catalogue
            .Select(p => new PermissionInfoDto(p.Name, p.DisplayName, groupOf(p.Name)))
            .Where(p => !PlatformFeatures.OperatorOnlyModules.Contains(p.Module))
            .OrderBy(p => p.Module).ThenBy(p => p.Name).ToList();

        // All three module lists are sorted for stable output. Locked modules and the policies
        // flag come straight from ResolvePlanScopeAsync.
        return Ok(new TeamAccessCatalogDto(
            roleTemplates, permissions,
            grantable.OrderBy(m => m).ToList(),
            planLocked.OrderBy(m => m).ToList(),
            hasPolicies));
    }

    /// <summary>The grants and denies recorded on a member plus their effective projection.</summary>
    [HttpGet("{id:guid}/access")]
    public async Task<IActionResult> GetAccess(Guid id, CancellationToken ct)
    {
        // This is a read-only lookup, so the entity is not tracked.
        var member = await _db.BusinessMembers.AsNoTracking().FirstOrDefaultAsync(m => m.Id == id, ct);
        if (member is null)
            return ApiResults.Problem(Error.NotFound("Member not found."));

        var (catalogue, _) = await LoadPermissionCatalogueAsync(ct);
        // The ordinal name set hides overrides that belong to permissions outside the business
        // catalogue.
        var catalogueNames = catalogue.Select(p => p.Name).ToHashSet(StringComparer.Ordinal);

        // A blank stored role falls back to the member's Aegis role, or to "Viewer", so the result
        // is never null.
        var roleName = await ResolveMemberRoleNameAsync(member.AegisUserId, member.RoleName, ct);
        // Role grants are not filtered by the catalogue, so the effective set can include names
        // from other modules.
        var roleGrants = await RolePermissionNamesAsync(roleName!, ct);

        // Overrides for every module are fetched, and the catalogue filter is applied in memory
        // below.
        var overrides = await _aegis.UserPermissions
            .Join(_aegis.Permissions,
                up => up.PermissionId, p => p.Id, (up, p) => new { up, p })
            .Where(x => x.up.UserId == member.AegisUserId)
            .Select(x => new { x.p.Name, x.up.Grant })
            .ToListAsync(ct);

        // Grant true marks an explicit grant and false marks a deny. Both lists are sorted
        // ordinally.
        var grants = overrides.Where(o => o.Grant && catalogueNames.Contains(o.Name)).Select(o => o.Name).Order().ToList();
        var denies = overrides.Where(o => !o.Grant && catalogueNames.Contains(o.Name)).Select(o => o.Name).Order().ToList();

        // The union comes before the except, so a deny removes a permission even when the role or
        // an explicit grant supplies it. For example, role {sales.view, sales.edit} plus grant
        // {reports.view} minus deny {sales.edit} leaves {reports.view, sales.view}.
        var effective = new HashSet<string>(roleGrants, StringComparer.Ordinal);
        effective.UnionWith(grants);
        effective.ExceptWith(denies);

        return Ok(new MemberAccessDto(
            member.Id, roleName!, grants, denies,
            effective.OrderBy(n => n).ToList()));
    }

    /// <summary>
    /// Assigns a member's role and replaces their per-permission grants and denies.
    /// Grants must fall inside the plan's modules; operator-only permissions are refused.
    /// </summary>
    [HttpPut("{id:guid}/access")]
    public async Task<IActionResult> UpdateAccess(
        Guid id, [FromBody] UpdateMemberAccessInput input, CancellationToken ct)
    {
        // The member is tracked because RoleName, Role and Permissions are changed and saved
        // below. A member outside the caller's branch pin gets the same NotFound as a missing one.
        var member = await _db.BusinessMembers.FirstOrDefaultAsync(m => m.Id == id, ct);
        if (member is null || await BusinessMembersController.OutsidePinAsync(branch, member, ct))
            return ApiResults.Problem(Error.NotFound("Member not found."));

        var ownerUserId = await _db.Businesses
            .Where(b => b.Id == _tenant.BusinessId)
            .Select(b => b.OwnerUserId)
            .FirstOrDefaultAsync(ct);
        // The owner check runs before any role or permission validation, so the owner's row is
        // never touched.
        if (member.AegisUserId == ownerUserId)
            return ApiResults.Problem(Error.Forbidden("The business owner's access can't be edited here."));

        var assignable = await AssignableRolesAsync(ct);
        // Matching ignores case. The role's stored Name, not the input's casing, is what gets
        // written.
        var role = assignable.FirstOrDefault(r => string.Equals(r.Name, input.RoleName, StringComparison.OrdinalIgnoreCase));
        if (role is null)
            return ApiResults.Problem(Error.Validation($"'{input.RoleName}' is not an assignable business role."));

        // Any plan refusal returns before anything is written.
        if (await MemberRoleAssignment.PlanRefusalAsync(role.Name, _entitlements, _user.UserId, ct) is { } refusal)
            return ApiResults.Problem(refusal);

        var (catalogue, groupOf) = await LoadPermissionCatalogueAsync(ct);
        var catalogueByName = catalogue.ToDictionary(p => p.Name, StringComparer.Ordinal);
        // The grantable set ignores case, while the catalogue lookups are ordinal.
        var (grantable, _, _) = await ResolvePlanScopeAsync(catalogue, groupOf, ct);

        // Each distinct grant must exist in the catalogue, must not be operator-only, and must
        // fall in a grantable module. The first failure ends the request with nothing saved.
        foreach (var name in input.Grants.Distinct(StringComparer.Ordinal))
        {
            if (!catalogueByName.ContainsKey(name))
                return ApiResults.Problem(Error.Validation($"Unknown permission '{name}'."));
            var module = groupOf(name);
            if (PlatformFeatures.OperatorOnlyModules.Contains(module))
                return ApiResults.Problem(Error.Forbidden($"'{name}' is a platform-operator permission."));
            if (!grantable.Contains(module))
                return ApiResults.Problem(Error.Forbidden(
                    $"Your plan doesn't include the '{module}' module — upgrade to grant '{name}'."));
        }

        // Denies only need to exist and not be operator-only. Denying a permission in a module
        // outside the plan is allowed.
        foreach (var name in input.Denies.Distinct(StringComparer.Ordinal))
        {
            if (!catalogueByName.ContainsKey(name))
                return ApiResults.Problem(Error.Validation($"Unknown permission '{name}'."));
            if (PlatformFeatures.OperatorOnlyModules.Contains(groupOf(name)))
                return ApiResults.Problem(Error.Forbidden($"'{name}' is a platform-operator permission."));
        }

        var uid = member.AegisUserId;
        // The chosen role id goes in together with every assignable role id.
        await MemberRoleAssignment.SetSingleRoleAsync(
            _aegis, uid, role.Id, assignable.Select(r => r.Id).ToList(), ct);

        // IgnoreQueryFilters makes ownership of any business count. The owner role is dropped only
        // when this user owns none.
        if (!await _db.Businesses.IgnoreQueryFilters().AsNoTracking().AnyAsync(b => b.OwnerUserId == uid, ct))
            await MemberRoleAssignment.DropOwnerRoleAsync(_aegis, uid, ct);

        // Every input name has already passed the catalogue check, so the indexer lookups below
        // find an id.
        var catalogueIds = catalogue.ToDictionary(p => p.Name, p => p.Id, StringComparer.Ordinal);
        var catalogueIdSet = catalogue.Select(p => p.Id).ToHashSet();

        // Only override rows for business-catalogue permissions are removed. Overrides in other
        // modules survive the replace.
        var existing = await _aegis.UserPermissions
            .Where(up => up.UserId == uid && catalogueIdSet.Contains(up.PermissionId))
            .ToListAsync(ct);
        _aegis.UserPermissions.RemoveRange(existing);

        var now = DateTimeOffset.UtcNow;
        // A name listed as both grant and deny is stored only as a deny. For example, grants [a,
        // b] and denies [b] produce a grant row for a and a deny row for b. Distinct stops
        // duplicate input from producing duplicate rows.
        var denySet = input.Denies.Distinct(StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);

        foreach (var name in input.Grants.Distinct(StringComparer.Ordinal).Where(g => !denySet.Contains(g)))
            _aegis.UserPermissions.Add(new UserPermission
            {
                UserId = uid,
                PermissionId = catalogueIds[name],
                Grant = true,
                GrantedAt = now,
                GrantedBy = _user.UserId,
            });

        foreach (var name in denySet)
            _aegis.UserPermissions.Add(new UserPermission
            {
                UserId = uid,
                PermissionId = catalogueIds[name],
                Grant = false,
                GrantedAt = now,
                GrantedBy = _user.UserId,
            });

        // The effective set is rebuilt from the newly assigned role, using the same
        // union-then-except order as GetAccess.
        var roleGrants = await RolePermissionNamesAsync(role.Name, ct);
        var effective = new HashSet<string>(roleGrants, StringComparer.Ordinal);
        effective.UnionWith(input.Grants);
        effective.ExceptWith(denySet);

        // These keep the application's member row in step with the new Aegis role.
        member.RoleName = role.Name;
        member.Role = LegacyEnumFor(role.Name);
        // Each effective permission is reduced to its group and folded into ModuleAccess flags.
        member.Permissions = DeriveModuleAccess(effective.Select(groupOf));

        // There are two separate saves, with the Aegis rows written before the member row.
        await _aegis.SaveChangesAsync(ct);
        await _db.SaveChangesAsync(ct);

        // The cache is evicted only after both saves, so the next read rebuilds from the stored
        // rows.
        await _cache.RemoveAsync(CacheKeys.PermsForUser(uid), ct);
        await _cache.RemoveAsync(CacheKeys.MenuForUser(uid), ct);

        // The response grants omit any name that was also denied, which matches the rows written
        // above.
        return Ok(new MemberAccessDto(
            member.Id, role.Name,
            input.Grants.Where(g => !denySet.Contains(g)).OrderBy(n => n).ToList(),
            denySet.OrderBy(n => n).ToList(),
            effective.OrderBy(n => n).ToList()));
    }

    /// <summary>
    /// The modules the current plan lets an admin grant, the catalogue modules the plan
    /// leaves locked, and whether the plan includes policies. Operator-only modules never
    /// appear.
    /// </summary>
    private async Task<(HashSet<string> grantable, List<string> planLocked, bool hasPolicies)>
        ResolvePlanScopeAsync(
            List<AegisPermission> catalogue, Func<string, string> groupOf, CancellationToken ct)
    {
        // The plan is resolved for the calling user, not for the member being edited.
        var plan = await _entitlements.GetForUserAsync(_user.UserId, ct);
        var grantable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Without active access the grantable set stays empty. Every non-operator module then
        // shows as locked, and hasPolicies is false.
        if (plan.IsActiveAccess)
        {
            grantable.UnionWith(PlatformFeatures.AlwaysGrantableModules);
            foreach (var feature in plan.Features)
                if (PlatformFeatures.PermissionModulesByFeature.TryGetValue(feature, out var modules))
                    grantable.UnionWith(modules);
        }

        // Locked modules are catalogue groups that are neither operator-only nor grantable. For
        // example, groups {sales, hr} with grantable {sales} give locked [hr].
        var planLocked = catalogue
            .Select(p => groupOf(p.Name))
            .Where(m => !PlatformFeatures.OperatorOnlyModules.Contains(m))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(m => !grantable.Contains(m))
            .ToList();

        // Policies need both active access and a feature named "policies".
        return (grantable, planLocked, plan.IsActiveAccess && plan.Features.Contains("policies"));
    }

    /// <summary>
    /// The same name-ordered list feeds both the catalogue response and role validation in
    /// UpdateAccess.
    /// </summary>
    private async Task<List<AegisRole>> AssignableRolesAsync(CancellationToken ct)
        => await MemberRoleAssignment.Assignable(_aegis).AsNoTracking()
            .OrderBy(r => r.Name).ToListAsync(ct);

    /// <summary>A role's stored <c>RolePermission</c> names.</summary>
    private async Task<IReadOnlyList<string>> RolePermissionNamesAsync(string roleName, CancellationToken ct)
        => await _aegis.RolePermissions.AsNoTracking()
            .Join(_aegis.Roles.AsNoTracking().Where(r => r.Name == roleName),
                rp => rp.RoleId, r => r.Id, (rp, _) => rp.PermissionId)
            .Join(_aegis.Permissions.AsNoTracking(), id => id, p => p.Id, (_, p) => p.Name)
            .ToListAsync(ct);

    /// <summary>
    /// The business module's permission catalogue plus a name → group lookup: the
    /// statically declared group from <see cref="PlatformPermissions"/> first, otherwise
    /// the name's first dotted segment.
    /// </summary>
    private async Task<(List<AegisPermission> catalogue, Func<string, string> groupOf)>
        LoadPermissionCatalogueAsync(CancellationToken ct)
    {
        // The catalogue is scoped to the module named "business". If that module is missing, the
        // catalogue is empty and every submitted permission is rejected as unknown.
        var module = await _aegis.Modules.AsNoTracking()
            .FirstOrDefaultAsync(m => m.Name == "business", ct);
        var catalogue = module is null
            ? new List<AegisPermission>()
            : await _aegis.Permissions.AsNoTracking().Where(p => p.ModuleId == module.Id).ToListAsync(ct);

        // A statically declared group takes precedence. Otherwise the group is the first dotted
        // segment in lower case, so "Inventory.Adjust" maps to "inventory", and a name without a
        // dot maps to the whole name lower-cased.
        var staticGroups = PlatformPermissions.All.ToDictionary(x => x.Permission, x => x.Group, StringComparer.Ordinal);
        return (catalogue,
            name => staticGroups.TryGetValue(name, out var group)
                ? group
                : name.Split('.')[0].ToLowerInvariant());
    }

    /// <summary>
    /// The member's stored role name; when none is stored, their first non-system Aegis
    /// role by name, or "Viewer" if they have none.
    /// </summary>
    private async Task<string> ResolveMemberRoleNameAsync(
        Guid userId, string? stored, CancellationToken ct)
    {
        // A whitespace-only stored name counts as none.
        if (!string.IsNullOrWhiteSpace(stored)) return stored;
        // System roles are skipped, and the alphabetically first remaining role is chosen.
        var fromAegis = await _aegis.UserRoles
            .Join(_aegis.Roles,
                ur => ur.RoleId, r => r.Id, (ur, r) => new { ur.UserId, r.Name, r.IsSystem })
            .Where(x => x.UserId == userId && !x.IsSystem)
            .OrderBy(x => x.Name)
            .Select(x => x.Name)
            .FirstOrDefaultAsync(ct);
        return fromAegis ?? "Viewer";
    }

    /// <summary>The legacy role enum for a role name — keeps <c>Role</c> in step.</summary>
    private static BusinessRole LegacyEnumFor(string roleName) => roleName.ToUpperInvariant() switch
    {
        "MANAGER" => BusinessRole.Manager,
        "ACCOUNTANT" => BusinessRole.Accountant,
        "CASHIER" or "SUPERVISOR" => BusinessRole.Cashier,
        "STOREKEEPER" => BusinessRole.StoreKeeper,
        "VIEWER" => BusinessRole.Viewer,
        _ => BusinessRole.Manager,
    };

    /// <summary>
    /// Dashboard is always included, even for an empty input. For example, groups [sales, catalog,
    /// unknown] give Dashboard | Sales | Inventory, since an unrecognised group contributes
    /// ModuleAccess.None.
    /// </summary>
    private static ModuleAccess DeriveModuleAccess(IEnumerable<string> modules)
    {
        var access = ModuleAccess.Dashboard;
        // Distinct ignoring case avoids repeated switch work. Flags already set would be
        // unaffected by repetition anyway.
        foreach (var module in modules.Distinct(StringComparer.OrdinalIgnoreCase))
            access |= module.ToLowerInvariant() switch
            {
                "sales" => ModuleAccess.Sales,
                "purchases" => ModuleAccess.Purchases,
                "inventory" or "catalog" => ModuleAccess.Inventory,
                "parties" => ModuleAccess.Parties,
                "payments" => ModuleAccess.Payments,
                "expenses" => ModuleAccess.Expenses,
                "accounting" => ModuleAccess.Accounting,
                "reports" => ModuleAccess.Reports,
                "hr" => ModuleAccess.Hr,
                "notifications" => ModuleAccess.Notifications,
                "settings" or "team" => ModuleAccess.Settings,
                _ => ModuleAccess.None,
            };
        return access;
    }
}
