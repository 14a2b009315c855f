using Aegis.Security.Core.Abstractions;

namespace Aegis.Security.Infrastructure.Security;

/// <summary>
/// Bridges the hot-path refresh-token hash (kept synchronous in Core) to the
/// canonical <see cref="JwtTokenService.HashToken"/> implementation.
/// </summary>
public sealed class Sha256RefreshTokenHasher : IRefreshTokenHasher
{
    /// <summary>SHA-256 hash of a raw refresh token, base64-encoded (delegates to <see cref="JwtTokenService.HashToken"/>).</summary>
    public string Hash(string token) => JwtTokenService.HashToken(token);
}
