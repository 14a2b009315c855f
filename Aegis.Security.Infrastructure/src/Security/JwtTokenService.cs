using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Core.Enums;
using Aegis.Security.Core.Exceptions;
using Aegis.Security.Core.Models;
using Aegis.Security.Core.Options;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;

namespace Aegis.Security.Infrastructure.Security;

/// <summary>
/// JWT issuance/refresh. Access token = JWT carrying tenant + roles + permissions (as a bitset
/// or a hash) and a security stamp. Refresh token = opaque random, stored ONLY as its SHA-256
/// hash together with its device id and rotation family; reuse revokes the session. Signing
/// goes through ISigningKeyProvider, which supplies the active credentials and key id.
/// </summary>
public sealed class JwtTokenService : ITokenService
{
    /// <summary>
    /// Grace window for a benign concurrent refresh: two tabs or requests presenting the same
    /// refresh token within moments of each other. The first rotates it; a second one arriving
    /// within this window after that rotation is rejected without revoking the token family or
    /// forcing a logout. A token revoked/rotated longer ago still triggers the full session kill.
    /// </summary>
    private static readonly TimeSpan RotationGrace = TimeSpan.FromSeconds(60);

    private readonly AegisOptions _opts;
    private readonly ISigningKeyProvider _keys;
    private readonly IAegisRepo _repo;
    private readonly IPermissionEvaluator _permissions;
    private readonly IAegisClock _clock;
    private readonly IAegisSessionPolicy? _sessionPolicy;
    private readonly IAegisSessionRevocationStore? _revocations;

    public JwtTokenService(IOptions<AegisOptions> opts, ISigningKeyProvider keys, IAegisRepo repo,
        IPermissionEvaluator permissions, IAegisClock clock, IAegisSessionPolicy? sessionPolicy = null,
        IAegisSessionRevocationStore? revocations = null)
    {
        _opts = opts.Value;
        _keys = keys;
        _repo = repo;
        _permissions = permissions;
        _clock = clock;
        _sessionPolicy = sessionPolicy;
        _revocations = revocations;
    }

    /// <summary>
    /// Sign a user in and mint a new token pair. A given device has only ONE active session: if the same
    /// device signs in again (keeping its deviceId) its previous refresh tokens are revoked here, so
    /// sessions from one device do not accumulate as duplicates. Without a device id nothing is revoked.
    /// </summary>
    public async Task<TokenPair> IssueAsync(AegisUser user, string? deviceId, string? ip,
        string? userAgent, string? deviceName = null, CancellationToken ct = default)
    {
        // Deliberately NOT JTI-denylisted: the superseded access tokens expire naturally at
        // their own exp.
        if (!string.IsNullOrEmpty(deviceId))
            await _repo.RevokeAllForDeviceAsync(user.Id, deviceId, "Replaced by a new sign-in on this device", ct);

        TokenPair pair = await IssueCoreAsync(user, ip, userAgent, deviceId, deviceName, null, ct);

        if (_sessionPolicy is not null)
            await _sessionPolicy.OnSessionIssuedAsync(user, deviceId, ct);

        return pair;
    }

    public async Task<TokenPair> RefreshAsync(string refreshToken, string? ip, string? userAgent,
        string? deviceName = null, CancellationToken ct = default)
    {
        string hash = HashToken(refreshToken);
        RefreshToken? stored = await _repo.GetRefreshTokenAsync(hash, ct)
            ?? throw new AegisAuthException("invalid_refresh", "Invalid refresh token");

        if (stored.RevokedAt is { } revokedAt)
        {
            // A legitimate *concurrent* refresh reaches here with a token that was just
            // rotated, possibly before the winner recorded its child. Tightly bounded: Rotated
            // only (a user/admin revocation must never be "recovered" by an inbound refresh),
            // and recent.
            bool benignRace = stored.RevokedReason == "Rotated"
                && _clock.UtcNow - revokedAt < RotationGrace;
            // Anything outside the narrow race window, including user or admin revocations, ends
            // the whole session.
            if (!benignRace)
            {
                // Replay of an already-rotated/revoked token, or a real theft: revoke the whole
                // family and deny the access JWTs it issued, so a still-live access token does
                // not outlive the family cut-off.
                IReadOnlyList<string> doomed = await ActiveJwtIdsAsync(stored.UserId, stored.FamilyId, ct);
                // Tokens without a family id cannot be scoped, so the revoke falls back to every
                // session the user has.
                if (stored.FamilyId is { } reuseFamily) await _repo.RevokeTokenFamilyAsync(reuseFamily, "Refresh token reuse detected", ct);
                else await _repo.RevokeAllForUserAsync(stored.UserId, "Refresh token reuse detected", ct);
                // The revoke is saved before the denylist is written, so a failed save does not
                // deny sessions that are still valid.
                await _repo.SaveAsync(ct);
                await DenyAccessTokensAsync(doomed, ct);
                throw new AegisAuthException("refresh_reuse", "Refresh token reuse detected — session terminated.");
            }
            // Benign race: rejected without any writes and without affecting the family.
            throw new AegisAuthException("invalid_refresh", "Refresh token already used.");
        }

        // Expiry is checked only after the reuse check, so replaying an expired but rotated token
        // still triggers family revocation.
        if (stored.ExpiresAt < _clock.UtcNow)
            throw new AegisAuthException("refresh_expired", "Refresh token expired");

        AegisUser user = await _repo.GetUserAsync(stored.UserId, ct)
            ?? throw new AegisAuthException("user_not_found", "User not found");

        if (user.Status != UserStatus.Active)
            throw new AegisAuthException("account_inactive", $"Account is {user.Status}.");

        // A live lockout must not be bypassed by a refresh token.
        if (user.LockoutEnabled && user.LockoutEnd is { } end && end > _clock.UtcNow)
            throw new AegisAuthException("locked_out", "Account is locked.");

        // Winning the rotation race is decided by the store: of several concurrent refresh
        // calls carrying the same token, only one revokes it and proceeds; the others are
        // rejected here.
        if (!await _repo.TryRevokeRefreshTokenAsync(hash, "Rotated", ct))
            throw new AegisAuthException("invalid_refresh", "Refresh token already used.");

        TokenPair newPair = await IssueCoreAsync(user, ip, userAgent, stored.DeviceId,
            deviceName ?? stored.DeviceName, stored.FamilyId ?? stored.Id, ct);

        // ReplacedByTokenHash records the rotation chain.
        await _repo.SetReplacedByAsync(hash, HashToken(newPair.RefreshToken), ct);

        return newPair;
    }

    public async Task RevokeAsync(string refreshToken, string reason, CancellationToken ct = default)
    {
        string hash = HashToken(refreshToken);
        // Read BEFORE revoking so the live access token's JTI can join the denylist.
        RefreshToken? stored = await _repo.GetRefreshTokenAsync(hash, ct);
        // The JTI is denied only when this call did the revoke, so an already-revoked token causes
        // no denylist write.
        if (await _repo.TryRevokeRefreshTokenAsync(hash, reason, ct))
            await DenyAccessTokensAsync(new[] { stored?.JwtId }, ct);
    }

    public async Task RevokeAllForUserAsync(Guid userId, string reason, CancellationToken ct = default)
    {
        // Snapshot the live JTIs BEFORE the bulk revoke (afterwards they are no longer active),
        // and save the revoke before writing the denylist, so a failed save never denies
        // sessions whose refresh tokens were not actually revoked.
        IReadOnlyList<string> doomed = await ActiveJwtIdsAsync(userId, null, ct);
        await _repo.RevokeAllForUserAsync(userId, reason, ct);
        await _repo.SaveAsync(ct);
        await DenyAccessTokensAsync(doomed, ct);
    }

    /// <summary>JTIs of the user's still-active refresh tokens (optionally scoped to one rotation family).</summary>
    private async Task<IReadOnlyList<string>> ActiveJwtIdsAsync(Guid userId, Guid? familyId, CancellationToken ct)
    {
        if (_revocations is null) return Array.Empty<string>(); // no denylist to feed
        var tokens = await _repo.ListRefreshTokensForUserAsync(userId, ct);
        return tokens.Where(t => t.RevokedAt is null
                && (familyId is null || t.FamilyId == familyId))
            .Select(t => t.JwtId)
            .ToList();
    }

    /// <summary>Start denying the given (revoked) access-token JTIs immediately. No-op without a denylist wired.</summary>
    private Task DenyAccessTokensAsync(IEnumerable<string> jwtIds, CancellationToken ct)
        => _revocations?.RevokeAsync(jwtIds, ct) ?? Task.CompletedTask;

    /// <summary>Mints an access JWT + a child refresh token, joined to the supplied (or a new) rotation family.</summary>
    private async Task<TokenPair> IssueCoreAsync(AegisUser user, string? ip, string? userAgent,
        string? deviceId, string? deviceName, Guid? familyId, CancellationToken ct)
    {
        PermissionSet effective = await _permissions.GetEffectiveAsync(user.Id, ct);

        // Each issuance gets a fresh session id (`sid`) and token id (`jti`); the jti is also
        // stored on the refresh token so the access token can be denylisted later.
        string sessionId = Guid.NewGuid().ToString("N");
        DateTimeOffset now = _clock.UtcNow;
        var jti = Guid.NewGuid().ToString("N");

        var claims = new List<Claim>
        {
            new(JwtRegisteredClaimNames.Sub, user.Id.ToString()),
            new(JwtRegisteredClaimNames.UniqueName, user.UserName),
            new(JwtRegisteredClaimNames.Email, user.Email),
            new("sst", user.SecurityStamp),
            new("sid", sessionId),
            new("jti", jti)
        };
        if (user.TenantId is { } tid) claims.Add(new Claim("tid", tid.ToString()));
        // Expired role assignments are skipped so they can't keep stamping their role into
        // newly issued access tokens.
        foreach (UserRole ur in user.UserRoles)
        {
            if (ur.Role is null) continue;
            // The check uses now, so a role whose expiry equals the issue time is already
            // excluded.
            if (ur.ExpiresAt is { } exp && exp <= now) continue;
            claims.Add(new Claim("role", ur.Role.Name));
        }
        if (_opts.Jwt.PermissionEncoding == PermissionEncoding.Bitmap)
        {
            claims.Add(new Claim("perm", Convert.ToBase64String(effective.ToBytes())));
        }
        else
        {
            // Canonical order (ordinal sort) so the hash is stable regardless of iteration order.
            string canonical = string.Join(",", effective.ToList().OrderBy(s => s, StringComparer.Ordinal));
            // The Hash mode carries only a digest, so permissions must be looked up again; any
            // change to the permission set changes the hash.
            string hash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
            claims.Add(new Claim("perm_hash", hash));
        }

        (SigningCredentials creds, string kid) = _keys.GetActiveSigning();
        var token = new JwtSecurityToken(
            issuer: _opts.Jwt.Issuer,
            audience: _opts.Jwt.Audience,
            claims: claims,
            notBefore: now.UtcDateTime,
            expires: now.UtcDateTime.AddMinutes(_opts.Jwt.AccessTokenMinutes),
            signingCredentials: creds);
        // Writing kid into the header lets validators pick the matching key during key rotation.
        token.Header["kid"] = kid;

        var accessToken = new JwtSecurityTokenHandler().WriteToken(token);
        DateTimeOffset refreshExpiresAt = now + TimeSpan.FromDays(_opts.Jwt.RefreshTokenDays);
        string refreshToken = await IssueRefreshTokenAsync(user.Id, jti, ip, userAgent, deviceId, deviceName,
            refreshExpiresAt, familyId, ct);

        return new TokenPair(accessToken, refreshToken, TimeSpan.FromMinutes(_opts.Jwt.AccessTokenMinutes), refreshExpiresAt);
    }

    /// <summary>
    /// Generates an opaque high-entropy refresh token, persists ONLY its SHA-256 hash together with the
    /// issuing device id, and returns the raw token the client should keep. The device id is carried
    /// across rotation and lets a later sign-in on the same device replace this session.
    /// </summary>
    private async Task<string> IssueRefreshTokenAsync(Guid userId, string jwtId, string? ip, string? userAgent,
        string? deviceId, string? deviceName, DateTimeOffset expiresAt, Guid? familyId, CancellationToken ct)
    {
        // 64 random bytes become an 88-character base64 string.
        string raw = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
        var stored = new RefreshToken
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            TokenHash = HashToken(raw),
            JwtId = jwtId,
            ExpiresAt = expiresAt,
            CreatedByIp = Clamp(ip, 64),
            UserAgent = Clamp(userAgent, 512),
            DeviceId = deviceId,
            DeviceName = Clamp(deviceName, 128),
            FamilyId = familyId ?? Guid.NewGuid()
        };
        await _repo.AddRefreshTokenAsync(stored, ct);
        // Saved right away so the caller never receives a token that was not stored.
        await _repo.SaveAsync(ct);
        return raw;
    }

    /// <summary>Returns the value truncated to at most <paramref name="max"/> characters (null passes through).</summary>
    private static string? Clamp(string? value, int max) => value is null ? null : value.Length <= max ? value : value[..max];

    /// <summary>SHA-256 hash of a raw token, base64-encoded (the form persisted and looked up).</summary>
    public static string HashToken(string token) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}
