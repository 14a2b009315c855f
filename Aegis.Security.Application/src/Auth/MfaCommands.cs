using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Events;
using Aegis.Security.Core.Exceptions;
using Aegis.Security.Core.Options;
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Options;

namespace Aegis.Security.Application.Auth;

// --- Setup ------------------------------------------------------------

public sealed record SetupMfaCommand : IRequest<MfaSetupDto>;

public sealed record MfaSetupDto(string Secret, string OtpAuthUri, IReadOnlyList<string> RecoveryCodes);

public sealed class SetupMfaHandler : IRequestHandler<SetupMfaCommand, MfaSetupDto>
{
    private readonly IAegisRepo _repo;
    private readonly IOtpService _otp;
    private readonly IAegisUserContext _user;
    private readonly AegisOptions _opts;

    public SetupMfaHandler(IAegisRepo repo, IOtpService otp, IAegisUserContext user,
        IOptions<AegisOptions> opts) { _repo = repo; _otp = otp; _user = user; _opts = opts.Value; }

    /// <summary>
    /// Each call overwrites any pending secret and recovery codes. While MFA is enabled, setup is
    /// refused, so the live authenticator and recovery codes cannot be replaced without a code.
    /// </summary>
    public async Task<MfaSetupDto> Handle(SetupMfaCommand req, CancellationToken ct)
    {
        var userId = _user.UserId ?? throw new AegisAuthException("unauthenticated", "Not signed in.");
        var user = await _repo.GetUserAsync(userId, ct) ?? throw new AegisNotFoundException("User", userId);
        if (user.TwoFactorEnabled)
            throw new AegisAuthException("mfa_already_enabled", "MFA is already enabled.");

        var secret = _otp.GenerateSecret();
        var uri = _otp.GenerateProvisioningUri(_opts.Jwt.Issuer, user.UserName, secret);
        var codes = _otp.GenerateRecoveryCodes(10);

        // Store secret + recovery hashes; do NOT enable MFA until user proves they can produce a code.
        user.TwoFactorSecret = secret;
        // Only SHA-256 hex hashes are stored, joined with '|'. The plain codes are returned once
        // in the DTO and cannot be recovered later.
        user.TwoFactorRecoveryCodesHash = string.Join('|', codes.Select(RecoveryCodes.Hash));
        await _repo.UpdateUserAsync(user, ct);
        await _repo.SaveAsync(ct);

        return new MfaSetupDto(secret, uri, codes);
    }
}

// --- Enable -----------------------------------------------------------

public sealed record EnableMfaCommand(string Code) : IRequest<Unit>;

public sealed class EnableMfaCommandValidator : AbstractValidator<EnableMfaCommand>
{
    public EnableMfaCommandValidator()
    {
        // Exactly six characters are required; the content is checked by the OTP service.
        RuleFor(x => x.Code).NotEmpty().Length(6);
    }
}

public sealed class EnableMfaHandler : IRequestHandler<EnableMfaCommand, Unit>
{
    private readonly IAegisRepo _repo;
    private readonly IOtpService _otp;
    private readonly IAegisUserContext _user;
    private readonly IDomainEventDispatcher _events;

    public EnableMfaHandler(IAegisRepo repo, IOtpService otp, IAegisUserContext user, IDomainEventDispatcher events)
    { _repo = repo; _otp = otp; _user = user; _events = events; }

    public async Task<Unit> Handle(EnableMfaCommand cmd, CancellationToken ct)
    {
        var userId = _user.UserId ?? throw new AegisAuthException("unauthenticated", "Not signed in.");
        var user = await _repo.GetUserAsync(userId, ct) ?? throw new AegisNotFoundException("User", userId);
        if (string.IsNullOrEmpty(user.TwoFactorSecret))
            throw new AegisAuthException("mfa_not_set_up", "Run /mfa/setup first.");
        // The last argument is passed to the OTP validator as 1, so validation tolerance depends
        // on how that service reads this value.
        if (!_otp.ValidateCode(user.TwoFactorSecret, cmd.Code, 1))
            throw new AegisAuthException("invalid_code", "Invalid MFA code.");
        user.TwoFactorEnabled = true;
        // Rotate the SecurityStamp so any pending MfaToken issued before MFA
        // was turned on becomes invalid the instant the user enables 2FA.
        user.SecurityStamp = Guid.NewGuid().ToString("N");
        await _repo.UpdateUserAsync(user, ct);
        await _repo.SaveAsync(ct);

        // Notify listeners that this user's security state changed.
        await _events.DispatchAsync(new SecurityStampChangedEvent(user.Id, user.SecurityStamp), ct);
        return Unit.Value;
    }
}

/// <summary>
/// Hashing for MFA recovery codes.
/// </summary>
internal static class RecoveryCodes
{
    /// <summary>
    /// Unsalted SHA-256 of the UTF-8 code, returned as upper-case hex. Verification must hash the
    /// input exactly the same way.
    /// </summary>
    public static string Hash(string code)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(code);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    }
}
