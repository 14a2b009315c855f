/*
 * Signs a user in by name or email and password, running status, lockout, password,
 * email-confirmation and two-factor checks in that order. Each outcome writes a LoginAttempt
 * before it throws or returns. Failed passwords raise a failure count within a cache-held window
 * and can set a lockout end. A user with two-factor configured gets a challenge token instead of
 * access tokens. MfaTokenCodec builds that token as base64 of the user id, the expiry and an HMAC
 * keyed by the SecurityStamp, and Verify recomputes the HMAC against the stamp it is given.
 */
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Constants;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Exceptions;
using Aegis.Security.Core.Options;
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Options;

namespace Aegis.Security.Application.Auth;

/// <summary>
/// Dependencies are per instance, but the phantom hash field is static, so it is computed once and
/// shared by all instances.
/// </summary>
public sealed class LoginHandler : IRequestHandler<LoginCommand, LoginResultDto>
{
    // Precomputed hash used when no user matches — ensures the verify still
    // runs and dominates response time, eliminating the username-enumeration
    // side channel that comes from short-circuiting on user-not-found.
    private static string? _phantomHash;

    private readonly IAegisRepo _repo;
    private readonly IPasswordHasher _hasher;
    private readonly ITokenService _tokens;
    private readonly IAegisClock _clock;
    private readonly IAegisUserContext _userContext;
    private readonly IPermissionEvaluator _eval;
    private readonly IAegisCache _cache;
    private readonly AegisOptions _opts;

    public LoginHandler(
        IAegisRepo repo, IPasswordHasher hasher, ITokenService tokens,
        IAegisClock clock, IAegisUserContext userContext, IPermissionEvaluator eval,
        IAegisCache cache, IOptions<AegisOptions> opts)
    {
        _repo = repo; _hasher = hasher; _tokens = tokens; _clock = clock;
        _userContext = userContext; _eval = eval; _cache = cache; _opts = opts.Value;
    }

    public async Task<LoginResultDto> Handle(LoginCommand cmd, CancellationToken ct)
    {
        var ctx = _userContext.Current;
        // The same upper-invariant string is tried as a user name first and, only when that
        // returns null, as an email, so either can be typed into UserName.
        var normalized = cmd.UserName.ToUpperInvariant();
        var user = await _repo.GetUserByNormalizedNameAsync(normalized, ct)
                   ?? await _repo.GetUserByNormalizedEmailAsync(normalized, ct);

        // Built before any branch so every outcome records the attempted name, IP and user agent;
        // UserId stays null for unknown users.
        var attempt = new LoginAttempt
        {
            Id = Guid.NewGuid(),
            UserId = user?.Id,
            UserNameAttempted = cmd.UserName,
            Ip = ctx.Ip,
            UserAgent = ctx.UserAgent,
        };

        if (user is null)
        {
            // Run a phantom hash verify so response time doesn't reveal whether
            // the username exists.
            _phantomHash ??= await _hasher.HashAsync(Guid.NewGuid().ToString("N"), ct);
            // The verify result is discarded; only the time it takes matters.
            await _hasher.VerifyAsync(cmd.Password, _phantomHash, ct);

            await _repo.AddAttemptAsync(attempt.Fail("Unknown user"), ct);
            await _repo.SaveAsync(ct);
            throw new AegisAuthException("invalid_credentials", "Invalid credentials");
        }

        if (user.Status != Core.Enums.UserStatus.Active)
        {
            // The password is checked even for inactive accounts, so a wrong password gets the
            // same invalid_credentials error as an unknown user, and only a correct one reveals
            // the status.
            var statusPasswordOk = await _hasher.VerifyAsync(cmd.Password, user.PasswordHash, ct);
            await _repo.AddAttemptAsync(attempt.Fail($"User status: {user.Status}"), ct);
            await _repo.SaveAsync(ct);
            if (!statusPasswordOk)
                throw new AegisAuthException("invalid_credentials", "Invalid credentials");
            throw new AegisAuthException("account_inactive", $"Account is {user.Status}.");
        }

        // Lockout applies only while LockoutEnd lies in the future; an expired end is left in
        // place until a login completes without MFA.
        if (user.LockoutEnabled && user.LockoutEnd is { } until && until > _clock.UtcNow)
        {
            await _repo.AddAttemptAsync(attempt.Fail("Locked out"), ct);
            await _repo.SaveAsync(ct);
            throw new AegisAuthException("locked_out", "Account is locked. Try again later.");
        }

        var ok = await _hasher.VerifyAsync(cmd.Password, user.PasswordHash, ct);

        if (!ok)
        {
            // Reset the failure count if the cache flag for the failure window
            // has expired.
            var windowKey = CacheKeys.LockoutWindowForUser(user.Id);
            // A missing cache flag means the failure window has lapsed, so a stale count restarts
            // at zero before this failure is added: with WindowMinutes 15, two failures an hour
            // apart each leave the count at 1.
            if (user.AccessFailedCount > 0 && !await _cache.GetAsync<bool>(windowKey, ct))
                user.AccessFailedCount = 0;
            // Each failure rewrites the flag and so restarts the window; WindowMinutes below 1 is
            // clamped to one minute.
            await _cache.SetAsync(windowKey, true,
                TimeSpan.FromMinutes(Math.Max(1, _opts.Lockout.WindowMinutes)), ct);

            user.AccessFailedCount++;
            if (user.AccessFailedCount >= _opts.Lockout.MaxFailures)
            {
                // With backoff the duration grows by one LockoutMinutes step per failure past the
                // limit: MaxFailures 5 and LockoutMinutes 10 give 10 minutes at the 5th failure
                // and 20 at the 6th.
                var minutes = _opts.Lockout.UseExponentialBackoff
                    ? _opts.Lockout.LockoutMinutes * Math.Max(1, user.AccessFailedCount - _opts.Lockout.MaxFailures + 1)
                    : _opts.Lockout.LockoutMinutes;
                user.LockoutEnd = _clock.UtcNow.AddMinutes(minutes);
            }
            await _repo.UpdateUserAsync(user, ct);
            await _repo.AddAttemptAsync(attempt.Fail("Bad password"), ct);
            await _repo.SaveAsync(ct);
            throw new AegisAuthException("invalid_credentials", "Invalid credentials");
        }

        // Checked only after the password matches, so this distinct error reaches only callers who
        // know the password.
        if (_opts.Authentication.RequireConfirmedEmail && !user.EmailConfirmed)
        {
            await _repo.AddAttemptAsync(attempt.Fail("Email not confirmed"), ct);
            await _repo.SaveAsync(ct);
            throw new AegisAuthException("email_not_confirmed", "Email address has not been confirmed.");
        }

        // The attempt is logged as a success, but the failure count, lockout end and LastLoginAt
        // stay untouched; they are reset only on the path below.
        if (user.TwoFactorEnabled && !string.IsNullOrEmpty(user.TwoFactorSecret))
        {
            await _repo.AddAttemptAsync(attempt.Success(), ct);
            await _repo.SaveAsync(ct);

            // The MFA challenge token is bound to the user's SecurityStamp.
            // If the stamp changes between password and MFA-code submission,
            // the token is invalidated.
            var mfaToken = MfaTokenCodec.Encode(user.Id, user.SecurityStamp, _clock.UtcNow.AddMinutes(5));
            // No access or refresh tokens are issued here; the response carries only the challenge
            // token, which expires five minutes after issue.
            return new LoginResultDto(MfaRequired: true,
                Tokens: null,
                MfaChallenge: new MfaChallengeResponse(mfaToken));
        }

        // Clearing the count and lockout end here means the next bad password starts a fresh
        // count.
        user.AccessFailedCount = 0;
        user.LockoutEnd = null;
        user.LastLoginAt = _clock.UtcNow;
        await _repo.UpdateUserAsync(user, ct);
        await _repo.AddAttemptAsync(attempt.Success(), ct);
        await _repo.SaveAsync(ct);

        // The login is saved before tokens are issued, so if IssueAsync fails the success attempt
        // and reset counters are already stored.
        var pair = await _tokens.IssueAsync(user, cmd.DeviceId, ctx.Ip, ctx.UserAgent, ctx.DeviceName, ct);

        var permStrings = await _eval.GetEffectiveStringsAsync(user.Id, ct);
        // Roles with a null Role or an empty name are dropped rather than returned as blanks.
        var roleNames = user.UserRoles.Select(r => r.Role?.Name ?? string.Empty).Where(s => s.Length > 0).ToList();

        // The int cast truncates ExpiresIn to whole seconds.
        return new LoginResultDto(false,
            new TokenResponse(pair.AccessToken, pair.RefreshToken,
                (int)pair.ExpiresIn.TotalSeconds, pair.RefreshExpiresAt,
                user.ToDto(roleNames, permStrings)),
            null);
    }
}

/// <summary>Helpers for the MFA challenge token bound to SecurityStamp.</summary>
internal static class MfaTokenCodec
{
    /// <summary>
    /// Produces base64 of UTF-8 text in the form userId|unixSeconds|hexMac; because the stamp keys
    /// the MAC, changing SecurityStamp makes earlier tokens fail Verify.
    /// </summary>
    public static string Encode(Guid userId, string stamp, System.DateTimeOffset expires)
    {
        var payload = $"{userId:N}|{expires.ToUnixTimeSeconds()}";
        var mac = ComputeMac(payload, stamp);
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(payload + "|" + mac));
    }

    /// <summary>Decode without verifying the MAC.</summary>
    public static (Guid UserId, System.DateTimeOffset Expires)? DecodeUnverified(string token)
    {
        // Bad base64, a part count other than three, an unparsable GUID or number, or an
        // out-of-range Unix time all yield null instead of throwing.
        try
        {
            var raw = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(token));
            var parts = raw.Split('|');
            if (parts.Length != 3) return null;
            if (!Guid.TryParseExact(parts[0], "N", out var userId)) return null;
            if (!long.TryParse(parts[1], out var unix)) return null;
            return (userId, System.DateTimeOffset.FromUnixTimeSeconds(unix));
        }
        catch { return null; }
    }

    /// <summary>
    /// Splitting at the last separator keeps the payload's inner separator; a missing separator or
    /// one at index 0 fails. Only the MAC is compared, in fixed time over the hex strings; expiry
    /// is not checked against any clock here.
    /// </summary>
    public static bool Verify(string token, string currentStamp)
    {
        try
        {
            var raw = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(token));
            var lastSep = raw.LastIndexOf('|');
            if (lastSep <= 0) return false;
            var payload = raw[..lastSep];
            var provided = raw[(lastSep + 1)..];
            var expected = ComputeMac(payload, currentStamp);
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(provided),
                System.Text.Encoding.UTF8.GetBytes(expected));
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns uppercase hex of HMAC-SHA256 over the payload keyed by the UTF-8 stamp; Encode and
    /// Verify share it so their MAC strings match.
    /// </summary>
    private static string ComputeMac(string payload, string stamp)
    {
        var key = System.Text.Encoding.UTF8.GetBytes(stamp);
        var data = System.Text.Encoding.UTF8.GetBytes(payload);
        return Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(key, data));
    }
}
