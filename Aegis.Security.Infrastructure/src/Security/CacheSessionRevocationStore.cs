using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Constants;
using Aegis.Security.Core.Options;
using Microsoft.Extensions.Options;

namespace Aegis.Security.Infrastructure.Security;

/// <summary>
/// Denylist of revoked access-token JTIs in the configured cache.
/// Every cached entry expires one access-token lifetime (+ skew) after it is written, and the
/// JWT's own <c>exp</c> also bounds its validity — so the denylist is self-pruning and can
/// never outlive the tokens it targets.
/// </summary>
public sealed class CacheSessionRevocationStore : IAegisSessionRevocationStore
{
    private static readonly TimeSpan Skew = TimeSpan.FromMinutes(2);

    private readonly IAegisCache _cache;
    private readonly TimeSpan _ttl;

    public CacheSessionRevocationStore(IAegisCache cache, IOptions<AegisOptions> opts)
    {
        _cache = cache;
        // The TTL is at least 1 minute plus the skew. For example, 15-minute access tokens give
        // entries that live 17 minutes, which covers any token still valid when it is revoked.
        _ttl = TimeSpan.FromMinutes(Math.Max(1, opts.Value.Jwt.AccessTokenMinutes)) + Skew;
    }

    public async Task RevokeAsync(IEnumerable<string> jwtIds, CancellationToken ct = default)
    {
        foreach (var jti in jwtIds)
        {
            // Null or empty JTIs are skipped; RevokeAsync in the token service can pass a null JTI
            // when the refresh token was not found.
            if (!string.IsNullOrEmpty(jti))
                await _cache.SetAsync(CacheKeys.RevokedJwt(jti), true, _ttl, ct);
        }
    }

    public async Task<bool> IsRevokedAsync(string jwtId, CancellationToken ct = default)
        => await _cache.GetAsync<bool>(CacheKeys.RevokedJwt(jwtId), ct);
}
