/*
 * Declares the token lifecycle: issuing an access and refresh pair for a user on a device,
 * exchanging a raw refresh token for a new pair using the caller's IP and user agent, and revoking
 * either one token or every token of a user, each with a reason.
 */
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Models;

namespace Aegis.Security.Core.Abstractions;

public interface ITokenService
{
    /// <summary>
    /// Issue an access+refresh pair for the given user and device.
    /// </summary>
    Task<TokenPair> IssueAsync(AegisUser user, string deviceId, string ip, string userAgent,
        string? deviceName = null, CancellationToken ct = default);
    Task<TokenPair> RefreshAsync(string refreshToken, string ip, string userAgent,
        string? deviceName = null, CancellationToken ct = default);
    Task RevokeAsync(string refreshToken, string reason, CancellationToken ct = default);
    Task RevokeAllForUserAsync(Guid userId, string reason, CancellationToken ct = default);
}
