/*
 * Turns each domain event into cache changes on the shared IAegisCache. Per-user role or
 * permission events remove that user's permission and menu entries, and role, menu and policy
 * events clear whole key prefixes. A security stamp event writes the new stamp. An event of any
 * other type changes nothing in the cache but is still logged.
 */
using System;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Constants;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Events;
using Aegis.Security.Core.Models;

namespace Aegis.Security.Infrastructure.Services;

/// <summary>Routes typed events to cache-invalidation handlers.</summary>
public sealed class DomainEventDispatcher : IDomainEventDispatcher
{
    private readonly IAegisCache _cache; private readonly ILogger<DomainEventDispatcher> _log;
    public DomainEventDispatcher(IAegisCache cache, ILogger<DomainEventDispatcher> log)
    { _cache = cache; _log = log; }

    public async Task DispatchAsync<TEvent>(TEvent ev, CancellationToken ct = default) where TEvent : IDomainEvent
    {
        // The switch matches on the runtime type of ev. The log line at the end uses
        // typeof(TEvent), the generic argument, so it can show an interface name rather than the
        // concrete event.
        switch (ev)
        {
            case UserRolesChangedEvent urc:
                await _cache.RemoveAsync(CacheKeys.PermsForUser(urc.UserId), ct);
                await _cache.RemoveAsync(CacheKeys.MenuForUser(urc.UserId), ct);
                break;
            case UserPermissionsChangedEvent upc:
                await _cache.RemoveAsync(CacheKeys.PermsForUser(upc.UserId), ct);
                await _cache.RemoveAsync(CacheKeys.MenuForUser(upc.UserId), ct);
                break;
            case RolePermissionsChangedEvent:
                // This case reads no user id, so every cached permission set and menu is cleared.
                // Menus are built from permission sets, so they go too.
                await _cache.RemoveByPrefixAsync("aegis:perms:", ct);
                await _cache.RemoveByPrefixAsync("aegis:menu:",  ct);
                break;
            case MenuChangedEvent:
                await _cache.RemoveByPrefixAsync("aegis:menu:", ct);
                break;
            case PolicyChangedEvent:
                await _cache.RemoveAsync("aegis:policies", ct);
                // Policy endpoint mappings changed — drop the derived route→id map so
                // the next lookup rebuilds it from the freshly reloaded policy set.
                // Menu visibility can shift too, so the menu cache goes with it.
                await _cache.RemoveAsync("aegis:route-id-map", ct);
                await _cache.RemoveByPrefixAsync("aegis:menu:", ct);
                break;
            case SecurityStampChangedEvent ssc:
                // The stamp is written with a one-hour expiry rather than removed, so the next
                // read returns the new value directly.
                await _cache.SetAsync(CacheKeys.SecurityStampForUser(ssc.UserId), ssc.NewStamp, TimeSpan.FromHours(1), ct);
                break;
        }
        _log.LogDebug("Dispatched domain event {Event}", typeof(TEvent).Name);
    }
}
