using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// Account activation over SMS, entirely on the platform's quota — the
/// licensed account's own balance is never touched and no authenticated caller
/// exists. Generate/verify live here; what a feature DOES with an activated
/// account lives beside each feature — the same split as
/// <see cref="IPasswordResetTokenIssuer"/>.
/// </summary>
public interface IAccountOtpService
{
    /// <summary>
    /// Issue and send a fresh OTP.
    /// </summary>
    Task<Result<OtpRequestResultDto>> RequestAsync(OtpRequestInput input, CancellationToken ct);

    /// <summary>
    /// Check a code.
    /// </summary>
    Task<Result<OtpVerifyResultDto>> VerifyAsync(OtpVerifyInput input, CancellationToken ct);
}
