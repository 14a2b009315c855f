namespace Aegis.Security.Core.Abstractions;

/// <summary>
/// Revocation marker store keyed by JWT id (`jti`).
/// </summary>
public interface IAegisSessionRevocationStore
{
    /// <summary>
    /// Marks the given JWT ids as revoked.
    /// </summary>
    Task RevokeAsync(IEnumerable<string> jwtIds, CancellationToken ct = default);

    /// <summary>
    /// True when the given JWT id has been revoked.
    /// </summary>
    Task<bool> IsRevokedAsync(string jwtId, CancellationToken ct = default);
}
