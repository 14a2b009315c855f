/*
 * Serves the anonymous forgot-password flow as two POST endpoints: one asks the OTP service to
 * send a code over a channel to a destination, and the other submits a code for checking. Each
 * endpoint copies the request body into a service input and turns the service result into a
 * response through ApiResults.ToOk.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Forgot-password OTP endpoints.
/// Şifremi Unuttum için teslimat ve doğrulama uçları.
/// </summary>
[ApiController]
[AllowAnonymous]
[Route("api/account/forgot")]
// Anonymous, rate-limited under the public lookup policy.
[EnableRateLimiting("public-lookup")]
public sealed class AccountOtpController : ControllerBase
{
    private readonly IAccountOtpService _otp;

    public AccountOtpController(IAccountOtpService otp) => _otp = otp;

    [HttpPost("code")]
    public async Task<IActionResult> RequestCode([FromBody] ForgotCodeRequest input, CancellationToken ct)
    {
        // The purpose is fixed to PasswordReset here instead of being read from the body, so this
        // route cannot issue codes for any other purpose.
        var result = await _otp.RequestAsync(new OtpRequestInput(
            OtpPurpose.PasswordReset,
            input.Channel,
            input.Destination,
            null), ct);
        return ApiResults.ToOk(result);
    }

    [HttpPost("verify")]
    public async Task<IActionResult> Verify([FromBody] ForgotCodeVerifyRequest input, CancellationToken ct)
    {
        var result = await _otp.VerifyAsync(new OtpVerifyInput(
            OtpPurpose.PasswordReset,
            input.Channel,
            input.Destination,
            input.Code,
            null), ct);
        return ApiResults.ToOk(result);
    }
}

public sealed record ForgotCodeRequest(OtpChannel Channel, string Destination);

/// <summary>
/// The verify body repeats the channel and destination from the code request and adds the code the
/// user entered.
/// </summary>
public sealed record ForgotCodeVerifyRequest(
    OtpChannel Channel,
    string Destination,
    string Code);
