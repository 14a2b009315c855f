using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Constants;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Models;

namespace Aegis.Security.Infrastructure.Services;

/// <summary>
/// Builds a per-user menu tree from <see cref="AegisMenu"/>. A node is
/// shown when (1) the user holds any required permission (or none is required), and
/// (2) the user has at least one required role (or no role restriction). Branches that
/// end up with no Url and no children are pruned. Cached 5 minutes; invalidated via the
/// domain event dispatcher or <see cref="InvalidateAsync"/>.
/// </summary>
public sealed class MenuBuilder : IMenuBuilder
{
    private readonly IAegisRepo _repo;
    private readonly IPermissionEvaluator _eval;
    private readonly IAegisCache _cache;
    private readonly IPolicyEvaluator _policyEval;
    public MenuBuilder(IAegisRepo repo, IPermissionEvaluator eval, IAegisCache cache, IPolicyEvaluator policyEval)
    { _repo = repo; _eval = eval; _cache = cache; _policyEval = policyEval; }

    /// <summary>
    /// A cache hit returns the stored tree unchanged. Permission or role changes show only after
    /// invalidation or after the five-minute expiry.
    /// </summary>
    public async Task<MenuTreeDto> BuildForUserAsync(Guid userId, CancellationToken ct = default)
    {
        var key = CacheKeys.MenuForUser(userId);
        var cached = await _cache.GetAsync<MenuTreeDto>(key, ct);
        if (cached is not null) return cached;

        // Fetch raw data once, then run the visibility rules and tree assembly in memory.
        var all   = await _repo.GetAllVisibleMenusAsync(ct);
        var perms = await _eval.GetEffectiveStringsAsync(userId, ct);
        var user  = await _repo.GetUserAsync(userId, ct);
        // A missing user gets an empty role set, so every role-restricted node is hidden. Roles
        // without a Role or a Name are skipped, and names are compared ignoring case.
        var userRoleNames = user?.UserRoles.Select(ur => ur.Role?.Name)
                                 .Where(n => n is not null).Select(n => n!)
                                 .ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>();

        // Each node is filtered alone. A visible child whose parent is hidden is never reached,
        // because the tree is walked down from the roots through visible nodes only.
        var visible = all.Where(m =>
        {
            // (1) permission - any of the (possibly multiple) required permissions, or none.
            bool hasPerms = m.MenuPermissions.Count > 0 || !string.IsNullOrEmpty(m.RequiredPermission);
            bool hasRoles = m.MenuRoles.Count > 0;
            // A node with neither restriction is always shown.
            if (!hasPerms && !hasRoles) return true;

            // OR within each axis (multi-grant links): shown if the user holds ANY required
            // permission AND ANY required role.
            bool permOk = !hasPerms
                || (!string.IsNullOrEmpty(m.RequiredPermission) && perms.Contains(m.RequiredPermission))
                || m.MenuPermissions.Any(mp => perms.Contains(mp.PermissionName));

            // Roles match on name, not id.
            bool roleOk = !hasRoles || m.MenuRoles.Any(mr => mr.Role is not null && userRoleNames.Contains(mr.Role.Name));
            if (!permOk || !roleOk) return false;

            return true;
        }).ToList();

        // (3) prune: drop Url-less leaves bottom-up. Group visible children by parent
        // once → O(n) tree build.
        var byParent = visible.ToLookup(m => m.ParentId);
        // A null ParentId key selects the top-level nodes.
        var roots = BuildChildren(byParent, null);
        // Pruning needs the fully built tree, because it checks final child counts.
        Prune(roots);
        var result = new MenuTreeDto { Nodes = roots };

        await _cache.SetAsync(key, result, TimeSpan.FromMinutes(5), ct);
        return result;

        // Local recursive converter. byParent already holds only visible nodes.
        static List<MenuNode> BuildChildren(
            ILookup<Guid?, AegisMenu> byParent, Guid? parentId)
            => byParent[parentId].OrderBy(m => m.Order).Select(m => new MenuNode
                 {
                     Id = m.Id, ParentId = m.ParentId,
                     Name = m.Name, DisplayName = m.DisplayName, Icon = m.Icon,
                     Url = m.Url, RouteName = m.RouteName,
                     ModuleId = m.ModuleId, Order = m.Order,
                     OpenInNewTab = m.OpenInNewTab, CssClass = m.CssClass,
                     Children = BuildChildren(byParent, m.Id),
                 }).ToList();
    }

    /// <summary>
    /// Recursive bottom-up pruning: removes any node with no Url (a pure grouping) and
    /// no remaining children, so an emptied branch cascades up its ancestors.
    /// </summary>
    private static void Prune(List<MenuNode> nodes)
    {
        // Children are pruned first, so a parent emptied in this pass is removed too. For example,
        // if A and B have no Url and B is A's only child with no children, B goes and then A goes.
        foreach (var n in nodes) Prune(n.Children);
        nodes.RemoveAll(n => string.IsNullOrEmpty(n.Url) && n.Children.Count == 0);
    }

    /// <summary>
    /// A null userId clears the menu cache of every user.
    /// </summary>
    public Task InvalidateAsync(Guid? userId = null, CancellationToken ct = default) =>
        userId.HasValue ? _cache.RemoveAsync(CacheKeys.MenuForUser(userId.Value), ct)
                        : _cache.RemoveByPrefixAsync("aegis:menu:", ct);
}
