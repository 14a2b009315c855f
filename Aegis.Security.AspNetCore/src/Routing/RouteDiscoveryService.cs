/*
 * Syncs the app's endpoint table into the Aegis store. Each route endpoint is read for its
 * controller module attribute and its AegisPermission metadata. Missing modules and permissions
 * are created through the repository, and one AegisRoute with its permission links is built per
 * HTTP verb. Those additions are saved, the routes are upserted, newly created permissions are
 * granted to the SuperAdmin role, and the route caches are cleared so readers reload.
 */
using System.Security.Cryptography;
using System.Text;
using Aegis.Security.AspNetCore.Authorization;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;

namespace Aegis.Security.AspNetCore.Routing;

public sealed class RouteDiscoveryService : IRouteDiscoveryService
{
    private readonly EndpointDataSource     _endpoints;
    private readonly IAegisRepo             _repo;
    private readonly IAegisClock            _clock;
    private readonly IAegisCache            _cache;
    private readonly ILogger<RouteDiscoveryService> _log;

    public RouteDiscoveryService(
        EndpointDataSource endpoints,
        IAegisRepo repo,
        IAegisClock clock,
        IAegisCache cache,
        ILogger<RouteDiscoveryService> log)
    {
        _endpoints = endpoints;
        _repo      = repo;
        _clock     = clock;
        _cache     = cache;
        _log       = log;
    }

    public async Task SyncAsync(CancellationToken ct = default)
    {
        var now    = _clock.UtcNow;
        var routes = new List<AegisRoute>();

        // ── 1. Resolve modules / permissions that may be referenced ──────────
        var moduleCache = new Dictionary<string, AegisModule>(StringComparer.OrdinalIgnoreCase);
        var newPerms    = new List<AegisPermission>();

        foreach (var endpoint in _endpoints.Endpoints.OfType<RouteEndpoint>())
        {
            var action = endpoint.Metadata.GetMetadata<ControllerActionDescriptor>();
            // An endpoint without verb metadata yields a single route under the verb "ANY".
            var verbs  = endpoint.Metadata.GetMetadata<HttpMethodMetadata>()?.HttpMethods
                         ?? new[] { "ANY" };
            var allowAnon = endpoint.Metadata.GetMetadata<IAllowAnonymous>() is not null;

            var permAttrs = endpoint.Metadata.GetOrderedMetadata<AegisPermissionAttribute>();
            // The module comes only from the controller type, so minimal-API endpoints (no action
            // descriptor) get no module, and any permission first created for them has a null
            // ModuleId.
            var moduleAttr = action?.ControllerTypeInfo
                .GetCustomAttributes(typeof(AegisModuleAttribute), inherit: true)
                .OfType<AegisModuleAttribute>()
                .FirstOrDefault();

            // resolve / create module
            AegisModule? ownerModule = null;
            // On a cache hit, TryGetValue fills ownerModule, so each module name (matched
            // case-insensitively) is looked up or created at most once per run. With no module
            // attribute, ownerModule stays null.
            if (moduleAttr is not null && !moduleCache.TryGetValue(moduleAttr.Name, out ownerModule))
            {
                ownerModule = await _repo.GetModuleByNameAsync(moduleAttr.Name, ct);
                if (ownerModule is null)
                {
                    ownerModule = new AegisModule
                    {
                        Id          = Guid.NewGuid(),
                        Name        = moduleAttr.Name,
                        DisplayName = moduleAttr.DisplayName,
                        Icon        = moduleAttr.Icon,
                        IsSystem    = false,
                    };
                    await _repo.AddModuleAsync(ownerModule, ct);
                }
                moduleCache[moduleAttr.Name] = ownerModule;
            }

            // resolve / create permissions referenced by [AegisPermission]
            foreach (var pa in permAttrs)
            {
                // One attribute can name several permissions: "orders.read, orders.write,,x"
                // yields orders.read, orders.write and x.
                foreach (var name in pa.Permission.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    var perm = await _repo.GetPermissionByNameAsync(name, ct);
                    // The newPerms check stops a name from being created twice in one run when the
                    // repository lookup returns null again before the save. The check is
                    // case-sensitive, and a shared permission takes the module of the first
                    // endpoint that names it.
                    if (perm is null && !newPerms.Any(p => p.Name == name))
                    {
                        perm = new AegisPermission
                        {
                            Id          = Guid.NewGuid(),
                            Name        = name,
                            DisplayName = name,
                            Description = "Auto-discovered from controller attribute.",
                            ModuleId    = ownerModule?.Id,
                            IsSystem    = false,
                        };
                        await _repo.AddPermissionAsync(perm, ct);
                        newPerms.Add(perm);
                    }
                }
            }

            // ── 2. Build one AegisRoute per (verb, pattern) ──────────────────
            foreach (var verb in verbs)
            {
                // A pattern with no raw text is stored as an empty template.
                var template = endpoint.RoutePattern.RawText ?? string.Empty;
                var route = new AegisRoute
                {
                    Id             = Guid.NewGuid(),
                    HttpMethod     = verb,
                    Template       = template,
                    Area           = action?.RouteValues.TryGetValue("area", out var a) == true ? a ?? string.Empty : string.Empty,
                    ControllerType = action?.ControllerTypeInfo.FullName ?? string.Empty,
                    ControllerName = action?.ControllerName ?? string.Empty,
                    ActionName     = action?.ActionName ?? endpoint.DisplayName ?? string.Empty,
                    DisplayName    = endpoint.DisplayName ?? string.Empty,
                    AllowAnonymous = allowAnon,
                    AssemblyName   = action?.ControllerTypeInfo.Assembly.GetName().Name ?? string.Empty,
                    Signature      = ComputeSignature(verb, template, permAttrs),
                    DiscoveredAt   = now,
                    LastSeenAt     = now,
                    IsActive       = true,
                };

                foreach (var pa in permAttrs)
                {
                    foreach (var name in pa.Permission.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        // The link always records the permission name, with the permission id
                        // filled in only when this lookup finds it.
                        var perm = await _repo.GetPermissionByNameAsync(name, ct);
                        route.RoutePermissions.Add(new RoutePermission
                        {
                            RouteId        = route.Id,
                            PermissionId   = perm?.Id,
                            PermissionName = name,
                            Mode           = pa.Mode,
                        });
                    }
                }

                routes.Add(route);
            }
        }

        // The first save persists the modules and permissions added above before the routes are
        // upserted; the second save persists the upsert.
        await _repo.SaveAsync(ct);
        await _repo.UpsertRoutesAsync(routes, ct);
        await _repo.SaveAsync(ct);

        // grant all newly-discovered perms to SuperAdmin
        if (newPerms.Count > 0)
        {
            // If no SuperAdmin role exists, the new permissions stay ungranted and the permission
            // cache is left alone.
            var sa = await _repo.GetRoleByNameAsync("SuperAdmin", ct);
            if (sa is not null)
            {
                foreach (var perm in newPerms)
                    if (!sa.RolePermissions.Any(rp => rp.PermissionId == perm.Id))
                        sa.RolePermissions.Add(new RolePermission
                        {
                            RoleId       = sa.Id,
                            PermissionId = perm.Id,
                            GrantedAt    = now,
                        });
                await _repo.UpdateRoleAsync(sa, ct);
                await _repo.SaveAsync(ct);
                // Cached permission sets are dropped so the new grants take effect on the next
                // lookup.
                await _cache.RemoveByPrefixAsync("aegis:perms:", ct);
            }
        }

        // The route caches are cleared on every run, whether or not anything changed.
        await _cache.RemoveByPrefixAsync("aegis:routes", ct);
        await _cache.RemoveAsync("aegis:route-roles", ct);
        await _cache.RemoveAsync("aegis:route-id-map", ct);
        _log.LogInformation("Aegis route discovery: {Count} routes processed.", routes.Count);
    }

    /// <summary>
    /// The signature is verb, template and the raw permission strings, joined by "|". The strings
    /// are sorted ordinally, so attribute order does not affect it. For GET, "api/x" and
    /// permissions "b", "a", the input is "GET|api/x|a,b", and the result is the 64-character
    /// uppercase hex SHA-256 of its UTF-8 bytes. Modes are not included.
    /// </summary>
    private static string ComputeSignature(string verb, string template,
        IReadOnlyList<AegisPermissionAttribute> perms)
    {
        var raw = $"{verb}|{template}|{string.Join(",", perms.Select(p => p.Permission).OrderBy(s => s, StringComparer.Ordinal))}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }
}
