using BusinessPlatform.Application;
using BusinessPlatform.Application.Onboarding;
using BusinessPlatform.Application.Subscriptions;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Registration = BusinessPlatform.Application.Onboarding.RegisterOrganizationCommand.Registration;

namespace BusinessPlatform.Api.Controllers;

// Client endpoints: init, email verify, SMS code+confirm.
[ApiController]
[Route("api/onboarding"), Authorize, RequireModule(BusinessModules.Map.Onboarding)]
public sealed class OnboardingController(ISender sender) : ControllerBase
{
    /// <summary>Called once, just after the owner's account is created.</summary>
    [HttpPost("init")]
    public async Task<ActionResult<OnboardingInitResult>> Init(OnboardingInitRequest request, CancellationToken ct)
    {
        // ReferralCode is accepted on the request but not passed into the registration, so it has
        // no effect here.
        var result = await sender.Send(new RegisterOrganizationCommand(new Registration(
            request.Email, request.FullName, request.Phone, request.Locale, request.MarketingOptIn)), ct);
        return Ok(result);
    }

    /// <summary>Confirms the owner's email address (one-time token mailed at registration).</summary>
    [HttpPost("verify-email"), AllowAnonymous, EnableRateLimiting(RateLimitPolicies.Auth)]
    public async Task<ActionResult> VerifyEmail(VerifyEmailRequest request, CancellationToken ct)
    {
        // Runs with no signed-in user, since the owner may open the mailed link before logging in;
        // the Auth rate limit throttles token guessing.
        await sender.Send(new VerifyEmailCommand(request.Token), ct);
        return NoContent();
    }

    /// <summary>Step 1 - (re)issue and send a one-time code over the chosen channel.</summary>
    [HttpPost("verification/code")]
    public async Task<ActionResult> SendCode(VerificationCodeRequest request, CancellationToken ct)
    {
        // Each call may replace the previous code for that channel, so only the latest code sent
        // should be expected to confirm.
        await sender.Send(new SendVerificationCodeCommand(request.Channel), ct);
        return NoContent();
    }

    /// <summary>Step 2 - submit the code from the chosen channel.</summary>
    [HttpPost("verification/confirm")]
    public async Task<ActionResult> ConfirmCode(VerificationConfirmRequest request, CancellationToken ct)
    {
        // Must follow a send on the same channel; the code is checked against that channel only.
        await sender.Send(new ConfirmVerificationCommand(request.Channel, request.Code), ct);
        return NoContent();
    }

    /// <summary>
    /// Anonymous, under the Auth rate limit, so it answers for any email or phone; either parameter may
    /// be null to check just the other.
    /// </summary>
    [HttpGet("availability"), AllowAnonymous, EnableRateLimiting(RateLimitPolicies.Auth)]
    public async Task<ActionResult<AvailabilityDto>> Availability(
        [FromQuery] string? email, [FromQuery] string? phone, CancellationToken ct) =>
        Ok(await sender.Send(new CheckIdentityAvailabilityQuery(email, phone), ct));

    /// <summary>
    /// Only Root or FrontendAdmin callers may set a login name, on top of the class-wide
    /// authorization.
    /// </summary>
    [HttpPost("login-name")]
    [Authorize(Roles = Roles.Root + "," + Roles.FrontendAdmin), EnableRateLimiting(RateLimitPolicies.Auth)]
    public async Task<ActionResult<LoginNameDto>> LoginName(LoginNameRequest request, CancellationToken ct) =>
        Ok(await sender.Send(new EnsureLoginNameCommand(request.Login), ct));

    /// <summary>
    /// Reports progress for the signed-in caller; the query takes no identifier from the request.
    /// </summary>
    [HttpGet("state")]
    public async Task<ActionResult<OnboardingStateDto>> State(CancellationToken ct) =>
        Ok(await sender.Send(new GetOnboardingStateQuery(), ct));
}
