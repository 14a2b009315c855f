/*
 * Exposes the authentication endpoints, each of which hands its bound body, or a newly built
 * command, to MediatR and wraps the reply. Actions whose command yields a value answer 200 with
 * it, and the rest answer 204 once the send completes. Register, login, refresh, MFA verify and
 * password forgot and reset accept anonymous callers, while every other action needs an
 * authenticated user.
 */
using Aegis.Security.Application.Auth;
using Aegis.Security.Application.Dtos;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Aegis.Security.AspNetCore.Controllers;

[ApiController]
[Route("auth")]
public sealed class AuthController : ControllerBase
{
    private readonly IMediator _mediator;
    public AuthController(IMediator mediator) => _mediator = mediator;

    /// <summary>
    /// The command is bound straight from the JSON body and the handler's result is returned as-is,
    /// with no mapping here.
    /// </summary>
    [HttpPost("register")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(UserDto), 200)]
    public async Task<IActionResult> Register([FromBody] RegisterUserCommand cmd, CancellationToken ct)
        => Ok(await _mediator.Send(cmd, ct));

    [HttpPost("login")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(LoginResultDto), 200)]
    public async Task<IActionResult> Login([FromBody] LoginCommand cmd, CancellationToken ct)
        => Ok(await _mediator.Send(cmd, ct));

    [HttpPost("refresh")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(TokenResponse), 200)]
    public async Task<IActionResult> Refresh([FromBody] RefreshTokenCommand cmd, CancellationToken ct)
        => Ok(await _mediator.Send(cmd, ct));

    [HttpPost("logout")]
    [Authorize]
    public async Task<IActionResult> Logout([FromBody] LogoutCommand cmd, CancellationToken ct)
    {
        await _mediator.Send(cmd, ct);
        return NoContent();
    }

    /// <summary>
    /// Takes nothing from the request; the command is built with no input, the same way Me builds
    /// its query below.
    /// </summary>
    [HttpPost("mfa/setup")]
    [Authorize]
    [ProducesResponseType(typeof(MfaSetupDto), 200)]
    public async Task<IActionResult> MfaSetup(CancellationToken ct)
        => Ok(await _mediator.Send(new SetupMfaCommand(), ct));

    [HttpPost("mfa/enable")]
    [Authorize]
    public async Task<IActionResult> MfaEnable([FromBody] EnableMfaCommand cmd, CancellationToken ct)
    {
        await _mediator.Send(cmd, ct);
        return NoContent();
    }

    /// <summary>
    /// Returns the same LoginResultDto shape as login and accepts anonymous callers, unlike the
    /// setup and enable actions above.
    /// </summary>
    [HttpPost("mfa/verify")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(LoginResultDto), 200)]
    public async Task<IActionResult> MfaVerify([FromBody] VerifyMfaCommand cmd, CancellationToken ct)
        => Ok(await _mediator.Send(cmd, ct));

    [HttpPost("password/change")]
    [Authorize]
    public async Task<IActionResult> ChangePassword([FromBody] ChangePasswordCommand cmd, CancellationToken ct)
    {
        await _mediator.Send(cmd, ct);
        return NoContent();
    }

    /// <summary>
    /// Unlike reset below, this answers 200 with whatever the handler returns rather than 204.
    /// </summary>
    [HttpPost("password/forgot")]
    [AllowAnonymous]
    public async Task<IActionResult> Forgot([FromBody] ForgotPasswordCommand cmd, CancellationToken ct)
        => Ok(await _mediator.Send(cmd, ct));

    [HttpPost("password/reset")]
    [AllowAnonymous]
    public async Task<IActionResult> Reset([FromBody] ResetPasswordCommand cmd, CancellationToken ct)
    {
        await _mediator.Send(cmd, ct);
        return NoContent();
    }

    /// <summary>
    /// GET and PUT share the "me" route: GET sends a parameterless query and PUT sends the bound
    /// UpdateProfileCommand, and both return a UserDto.
    /// </summary>
    [HttpGet("me")]
    [Authorize]
    [ProducesResponseType(typeof(UserDto), 200)]
    public async Task<IActionResult> Me(CancellationToken ct)
        => Ok(await _mediator.Send(new GetCurrentUserQuery(), ct));

    [HttpPut("me")]
    [Authorize]
    [ProducesResponseType(typeof(UserDto), 200)]
    public async Task<IActionResult> UpdateProfile([FromBody] UpdateProfileCommand cmd, CancellationToken ct)
        => Ok(await _mediator.Send(cmd, ct));
}
