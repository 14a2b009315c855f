/*
 * MediatR handlers that read and change route access links through IAegisRepo. Listing pairs each
 * route with its policies by route Id. The two assign handlers load a route, optionally clear its
 * current links, add permission or role links resolved by name while skipping ones already
 * present, then save and drop cached route entries. Frontend registration builds page routes with
 * a path-derived signature, attaches whichever named permissions and roles exist, upserts the
 * batch, saves, and clears three cache keys.
 */
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Core.Exceptions;
using MediatR;

namespace Aegis.Security.Application.Routes;

public sealed class ListRoutesHandler : IRequestHandler<ListRoutesQuery, IReadOnlyList<RouteDto>>
{
    private readonly IAegisRepo _repo;
    public ListRoutesHandler(IAegisRepo repo) => _repo = repo;
    public async Task<IReadOnlyList<RouteDto>> Handle(ListRoutesQuery q, CancellationToken ct)
    {
        var routes = await _repo.ListRoutesAsync(ct);
        // The map is keyed by route Id, so a route with no entry or an empty list keeps whatever
        // PolicyIds ToDto gave it.
        var policyMap = await _repo.GetRoutePoliciesAsync(ct);

        return [.. routes.Select(r =>
        {
            var dto = r.ToDto();
            if (policyMap.TryGetValue(r.Id, out var policies) && policies.Count > 0)
            {
                // The with expression copies the record and replaces only PolicyIds; a route with
                // policies A and B gets PolicyIds [A.Id, B.Id] in list order.
                dto = dto with { PolicyIds = [.. policies.Select(p => p.Id)] };
            }
            return dto;
        })];
    }
}

public sealed class AssignRoutePermissionsHandler : IRequestHandler<AssignRoutePermissionsCommand, Unit>
{
    private readonly IAegisRepo _repo; private readonly IAegisCache _cache;
    public AssignRoutePermissionsHandler(IAegisRepo repo, IAegisCache cache) { _repo = repo; _cache = cache; }
    public async Task<Unit> Handle(AssignRoutePermissionsCommand cmd, CancellationToken ct)
    {
        // A missing route throws before any link is touched.
        var route = await _repo.GetRouteAsync(cmd.RouteId, ct) ?? throw new AegisNotFoundException("Route", cmd.RouteId);
        // With Replace the result is exactly the given names; without it the names are merged into
        // the existing links.
        if (cmd.Replace) route.RoutePermissions.Clear();
        foreach (var pn in cmd.Permissions)
        {
            // An unknown name throws mid-loop, so SaveAsync and the cache removal below are not
            // reached for this call.
            var perm = await _repo.GetPermissionByNameAsync(pn, ct) ?? throw new AegisNotFoundException("Permission", pn);
            // Matching on PermissionId keeps one link per permission: a repeated or already linked
            // name adds nothing, and the existing link keeps its old Mode.
            if (!route.RoutePermissions.Any(rp => rp.PermissionId == perm.Id))
                route.RoutePermissions.Add(new RoutePermission { RouteId = route.Id, PermissionId = perm.Id, PermissionName = perm.Name, Mode = cmd.Mode });
        }
        await _repo.SaveAsync(ct);
        // Cache keys are cleared only after the save succeeds.
        await _cache.RemoveAsync("aegis:routes", ct);
        await _cache.RemoveAsync("aegis:route-id-map", ct);
        return Unit.Value;
    }
}

public sealed class AssignRouteRolesHandler : IRequestHandler<AssignRouteRolesCommand, Unit>
{
    private readonly IAegisRepo _repo; private readonly IAegisCache _cache;
    public AssignRouteRolesHandler(IAegisRepo repo, IAegisCache cache) { _repo = repo; _cache = cache; }
    public async Task<Unit> Handle(AssignRouteRolesCommand cmd, CancellationToken ct)
    {
        var route = await _repo.GetRouteAsync(cmd.RouteId, ct) ?? throw new AegisNotFoundException("Route", cmd.RouteId);
        if (cmd.Replace) route.RouteRoles.Clear();
        foreach (var rn in cmd.Roles)
        {
            // Role names are upper-cased before lookup, while permission names go in as given; the
            // not-found error reports the name as supplied.
            var role = await _repo.GetRoleByNameAsync(rn.ToUpperInvariant(), ct) ?? throw new AegisNotFoundException("Role", rn);
            if (!route.RouteRoles.Any(rr => rr.RoleId == role.Id))
                route.RouteRoles.Add(new RouteRole { RouteId = route.Id, RoleId = role.Id, RoleName = role.Name, Mode = cmd.Mode });
        }
        await _repo.SaveAsync(ct);
        // Role changes clear the route-roles key where permission changes clear the routes key;
        // both clear route-id-map.
        await _cache.RemoveAsync("aegis:route-roles", ct);
        await _cache.RemoveAsync("aegis:route-id-map", ct);
        return Unit.Value;
    }
}

/// <summary>
/// Handles batch registration of frontend routes.
/// Upserts each route with IsFrontend = true so callers can distinguish them from server-discovered routes.
/// </summary>
public sealed class RegisterFrontendRoutesHandler : IRequestHandler<RegisterFrontendRoutesCommand, Unit>
{
    private readonly IAegisRepo _repo;
    private readonly IAegisClock _clock;
    private readonly IAegisCache _cache;

    public RegisterFrontendRoutesHandler(IAegisRepo repo, IAegisClock clock, IAegisCache cache)
    {
        _repo = repo;
        _clock = clock;
        _cache = cache;
    }

    public async Task<Unit> Handle(RegisterFrontendRoutesCommand cmd, CancellationToken ct)
    {
        // Taken once so every route in the batch gets the same DiscoveredAt and LastSeenAt.
        var now = _clock.UtcNow;
        var routes = new List<AegisRoute>();

        // Each entry becomes a new route with a fresh Guid; the signature hashes only the path, so
        // entries sharing a Path share a signature even when DisplayName or RequiresAuth differ.
        foreach (var entry in cmd.Routes)
        {
            // Build a deterministic signature from method + path so idempotent re-registrations don't create duplicates
            var route = new AegisRoute
            {
                Id = Guid.NewGuid(),
                HttpMethod = "PAGE", // frontend pages are not HTTP endpoints
                Template = entry.Path,
                Area = string.Empty,
                ControllerType = "Frontend",
                ControllerName = "Frontend",
                ActionName = entry.DisplayName,
                DisplayName = entry.DisplayName,
                AllowAnonymous = !entry.RequiresAuth,
                AssemblyName = "Frontend",
                Signature = Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(
                        System.Text.Encoding.UTF8.GetBytes($"PAGE|{entry.Path}"))),
                DiscoveredAt = now,
                LastSeenAt = now,
                IsActive = true,
                IsFrontend = true
            };

            // Attach permissions
            if (entry.Permissions is { Count: > 0 })
            {
                foreach (var permName in entry.Permissions)
                {
                    // An unknown permission name is skipped without error, unlike
                    // AssignRoutePermissionsHandler, which throws; links use the new route's Id
                    // and Mode "any".
                    var perm = await _repo.GetPermissionByNameAsync(permName, ct);
                    if (perm is not null)
                    {
                        route.RoutePermissions.Add(new RoutePermission
                        {
                            RouteId = route.Id,
                            PermissionId = perm.Id,
                            PermissionName = perm.Name,
                            Mode = "any"
                        });
                    }
                }
            }

            // Attach roles
            if (entry.Roles is { Count: > 0 })
            {
                foreach (var roleName in entry.Roles)
                {
                    // Upper-cased as in AssignRouteRolesHandler, but a role that is not found is
                    // dropped silently.
                    var role = await _repo.GetRoleByNameAsync(roleName.ToUpperInvariant(), ct);
                    if (role is not null)
                    {
                        route.RouteRoles.Add(new RouteRole
                        {
                            RouteId = route.Id,
                            RoleId = role.Id,
                            RoleName = role.Name,
                            Mode = "any"
                        });
                    }
                }
            }

            routes.Add(route);
        }

        // The whole batch goes to the store in one upsert followed by one save; an empty Routes
        // list still reaches both calls and clears the caches.
        await _repo.UpsertRoutesAsync(routes, ct);
        await _repo.SaveAsync(ct);

        // Invalidate the cache so subsequent ensure calls see the new frontend routes
        await _cache.RemoveAsync("aegis:routes", ct);
        // All three keys are cleared because a batch can change routes and their role and
        // permission links together.
        await _cache.RemoveAsync("aegis:route-roles", ct);
        await _cache.RemoveAsync("aegis:route-id-map", ct);

        return Unit.Value;
    }
}
