/*
 * Finishes a two-step login. The MFA token from the first step is decoded and checked for expiry,
 * then verified against the user's current security stamp, and only then is the code checked. A
 * valid authenticator code or an unused recovery code lets the handler reset the failure count and
 * record the login time. It saves the user and issues tokens with roles and permissions.
 */
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Exceptions;
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using MediatR;

namespace Aegis.Security.Application.Auth;

public sealed class VerifyMfaHandler : IRequestHandler<VerifyMfaCommand, LoginResultDto>
{
    private readonly IAegisRepo _repo;
    private readonly IOtpService _otp;
    private readonly IAegisUserContext _userCtx;
    private readonly IPermissionEvaluator _eval;
    private readonly ITokenService _tokens;
    private readonly IAegisClock _clock;

    public VerifyMfaHandler(IAegisRepo repo,
        IOtpService otp,
        IAegisUserContext userCtx,
        IPermissionEvaluator eval,
        ITokenService tokens,
        IAegisClock clock)
    {
        _repo = repo;
        _otp = otp;
        _userCtx = userCtx;
        _eval = eval;
        _tokens = tokens;
        _clock = clock;
    }

    public async Task<LoginResultDto> Handle(VerifyMfaCommand cmd, CancellationToken ct)
    {
        // The token is decoded before it is verified because the user id it carries is needed to
        // load the stamp that Verify checks it against.
        var decoded = MfaTokenCodec.DecodeUnverified(cmd.MfaToken)
            ?? throw new AegisAuthException("invalid_mfa_token", "Invalid MFA token.");

        if (decoded.Expires < _clock.UtcNow)
            throw new AegisAuthException("mfa_token_expired", "MFA token expired.");

        var user = await _repo.GetUserAsync(decoded.UserId, ct)
            ?? throw new AegisAuthException("user_not_found", "User not found");

        // Any stamp change since the token was issued, such as a password reset, makes this check
        // fail.
        if (!MfaTokenCodec.Verify(cmd.MfaToken, user.SecurityStamp))
            throw new AegisAuthException("stale_token", "Security state changed.");

        if (user.Status != Core.Enums.UserStatus.Active)
            throw new AegisAuthException("account_inactive", $"Account is {user.Status}.");

        // A user with no authenticator secret skips the OTP check and can pass only with a
        // recovery code.
        var codeOk = !string.IsNullOrEmpty(user.TwoFactorSecret) && _otp.ValidateCode(user.TwoFactorSecret, cmd.Code, 1);
        if (!codeOk && !string.IsNullOrEmpty(user.TwoFactorRecoveryCodesHash))
        {
            var provided = RecoveryCodes.Hash(cmd.Code);
            // Recovery codes are kept as one '|'-separated string. A used code is removed and the
            // rest rejoined, so "a|b|c" with b used becomes "a|c" and each code works only once.
            var codes = user.TwoFactorRecoveryCodesHash.Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
            // The stored entry may match either the hashed code or the raw code. The raw form is
            // tried only when the hashed one is not found.
            if (codes.Remove(provided) || codes.Remove(cmd.Code))
            {
                user.TwoFactorRecoveryCodesHash = string.Join('|', codes);
                codeOk = true;
            }
        }

        if (!codeOk)
            throw new AegisAuthException("invalid_code", "Invalid MFA code.");

        // These changes, including any consumed recovery code, are saved before tokens are issued.
        user.LastLoginAt = _clock.UtcNow;
        user.AccessFailedCount = 0;
        await _repo.UpdateUserAsync(user, ct);
        await _repo.SaveAsync(ct);

        var ctx = _userCtx.Current;
        var pair = await _tokens.IssueAsync(user, cmd.DeviceId, ctx.Ip, ctx.UserAgent, ctx.DeviceName, ct);
        var perms = await _eval.GetEffectiveStringsAsync(user.Id, ct);
        var roles = user.UserRoles.Select(r => r.Role?.Name ?? string.Empty).Where(s => s.Length > 0).ToList();

        return new LoginResultDto(false, new TokenResponse(
            pair.AccessToken, pair.RefreshToken, (int)pair.ExpiresIn.TotalSeconds, pair.RefreshExpiresAt,
            user.ToDto(roles, perms)), null);
    }
}
