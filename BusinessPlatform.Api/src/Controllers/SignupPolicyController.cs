using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

// The signup identifier policy, stored as a platform setting and surfaced to the admin
// switch and to the public boundary that signup screens read before anyone has a
// session. 'phone' is the default.

public sealed record SignupPolicyDto(string Primary)
{
    /// <summary>
    /// Renaming this key leaves any stored row unread, and every read then falls back to phone
    /// through From.
    /// </summary>
    public const string SettingKey = "auth.signup.primary";
    public const string Phone = "phone";
    public const string Email = "email";
    public static readonly SignupPolicyDto Default = new(Phone);

    // A missing or unrecognised row is phone — the shipped default must not depend on
    // a settings row existing.
    public static SignupPolicyDto From(string? raw)
        => new(raw?.Trim().ToLowerInvariant() == Email ? Email : Phone);
}

/// <summary>
/// The signup identifier policy. GET is anonymous + rate-limited (read before sign-in);
/// the admin pair needs an authenticated session.
/// </summary>
[ApiController]
public sealed class SignupPolicyController : ControllerBase
{
    private readonly IPlatformSettingsService _settings;

    public SignupPolicyController(IPlatformSettingsService settings)
    {
        _settings = settings;
    }

    // Anonymous access is marked on the method itself, not implied by the route.
    [HttpGet("api/public/signup-policy")]
    [AllowAnonymous]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("public-read")]
    public async Task<IActionResult> Get(CancellationToken ct)
        => Ok(SignupPolicyDto.From(await _settings.GetAsync(SignupPolicyDto.SettingKey, ct)));

    /// <summary>
    /// This read goes through From like the public one, so the admin switch shows the same
    /// normalised value.
    /// </summary>
    [HttpGet("api/admin/platform/signup-policy"), Authorize]
    public async Task<IActionResult> AdminGet(CancellationToken ct)
        => Ok(SignupPolicyDto.From(await _settings.GetAsync(SignupPolicyDto.SettingKey, ct)));

    [HttpPut("api/admin/platform/signup-policy"), Authorize]
    public async Task<IActionResult> Save([FromBody] SignupPolicyDto input, CancellationToken ct)
    {
        // Normalise first, so " Email " becomes "email". A null Primary leaves p null and fails
        // the check below.
        var p = input.Primary?.Trim().ToLowerInvariant();
        // Save rejects anything else instead of falling back like From does, so a mistyped value
        // is never stored as phone.
        if (p is not (SignupPolicyDto.Phone or SignupPolicyDto.Email))
            return ApiResults.Problem(Error.Validation("Choose \"phone\" or \"email\"."));
        await _settings.SetAsync(SignupPolicyDto.SettingKey, p, ct);
        // Returns the stored, normalised value, not the raw input.
        return Ok(new SignupPolicyDto(p));
    }
}
