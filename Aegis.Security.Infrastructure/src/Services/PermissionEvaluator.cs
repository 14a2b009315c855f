using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Constants;
using Aegis.Security.Core.Models;

namespace Aegis.Security.Infrastructure.Services;

/// <summary>Resolves a user's effective permission set with a cached permission→index dictionary.</summary>
public sealed class PermissionEvaluator : IPermissionEvaluator
{
    private readonly IAegisRepo _repo;
    private readonly IAegisCache _cache;

    public PermissionEvaluator(IAegisRepo repo, IAegisCache cache)
    {
        _repo = repo;
        _cache = cache;
    }

    /// <summary>
    /// The authoritative permission vocabulary: sorted alphabetically (ordinal) and indexed 0..N-1.
    /// Keyed on permission NAME (not id) so a renumber/reorder cannot alias bits across two indexes.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, int>> GetPermissionIndexAsync(CancellationToken ct = default)
    {
        // A permission added after this entry is cached has no index until the two-hour entry
        // expires.
        var cached = await _cache.GetAsync<Dictionary<string, int>>("aegis:perm-index", ct);
        if (cached is not null) return cached;

        var all = await _repo.ListPermissionsAsync(ct);
        // Ordinal order puts upper case first. For example, "b.read", "A.write" and "a.read" map
        // to "A.write"=0, "a.read"=1 and "b.read"=2. Duplicate names make ToDictionary throw.
        var index = all.OrderBy(p => p.Name, StringComparer.Ordinal).Select((p, i) => (p.Name, i))
                       .ToDictionary(t => t.Name, t => t.i);

        await _cache.SetAsync("aegis:perm-index", index, TimeSpan.FromHours(2), ct);
        return index;
    }

    /// <summary>Returns the user's effective PermissionSet built from the permission names and the index.</summary>
    public async Task<PermissionSet> GetEffectiveAsync(Guid userId, CancellationToken ct = default)
    {
        var granted = await GetEffectiveStringsAsync(userId, ct);
        // The granted names and the index come from separate cache entries with different
        // lifetimes (30 minutes and 2 hours), so a granted name may be absent from the index.
        var index = await GetPermissionIndexAsync(ct);
        return new PermissionSet(index, granted);
    }

    /// <summary>
    /// String-level resolver: fetches the permission names via the repository and
    /// caches the resulting HashSet for 30 minutes.
    /// </summary>
    public async Task<IReadOnlySet<string>> GetEffectiveStringsAsync(Guid userId, CancellationToken ct = default)
    {
        var key = CacheKeys.PermsForUser(userId);
        var cached = await _cache.GetAsync<HashSet<string>>(key, ct);
        if (cached is not null) return cached;

        var fetched = await _repo.GetEffectivePermissionsAsync(userId, ct);
        // Matching is ordinal and case-sensitive. Duplicate names from the repository collapse to
        // one.
        var set = new HashSet<string>(fetched, StringComparer.Ordinal);
        await _cache.SetAsync(key, set, TimeSpan.FromMinutes(30), ct);
        return set;
    }

    /// <summary>Invalidates this user's effective-permission and menu caches.</summary>
    public async Task InvalidateAsync(Guid userId, CancellationToken ct = default)
    {
        await _cache.RemoveAsync(CacheKeys.PermsForUser(userId), ct);
        // The menu is built from these permissions, so it is dropped together with them.
        await _cache.RemoveAsync(CacheKeys.MenuForUser(userId), ct);
    }

    /// <summary>Clears all per-user permission caches (via prefix).</summary>
    public Task InvalidateAllAsync(CancellationToken ct = default) =>
        _cache.RemoveByPrefixAsync("aegis:perms:", ct);

    /// <summary>Deterministic hash for the permission set version stamp.</summary>
    public static string HashPermissions(IEnumerable<string> permissions)
    {
        // Sorting makes the hash independent of input order. Duplicates are kept, so ["a","a"] and
        // ["a"] hash differently.
        string joined = string.Join(',', permissions.OrderBy(s => s, StringComparer.Ordinal));
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(joined));
        // 32 SHA-256 bytes encode to 44 Base64 characters.
        return Convert.ToBase64String(hash);
    }
}
