using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Tenancy;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// The caller's own per-user preferences, saved per USER rather than in
/// one browser's local storage. Every signed-in member manages their OWN
/// settings — no elevated permission is the point, because the setting
/// only ever affects that user's own screens.
/// </summary>
[Route("api/preferences")]
[AllowWithoutSubscription] // a blocked account may still prefer a view mode
public sealed class PreferencesController : TenantControllerBase
{
    /// <summary>
    /// The service takes no user id, so who the caller is comes from the request's signed-in
    /// member, not from the input.
    /// </summary>
    private readonly IUserPreferenceService _prefs;
    public PreferencesController(IUserPreferenceService prefs) { _prefs = prefs; }

    /// <summary>
    /// Both routes use the same member-only rule, so reading and writing need no permission beyond
    /// being signed in.
    /// </summary>
    [HttpGet]
    [AnyMember("the caller's own preferences")]
    public async Task<IActionResult> Get(CancellationToken ct) =>
        Ok(await _prefs.GetAsync(ct));

    [HttpPut]
    [AnyMember("the caller's own preferences")]
    public async Task<IActionResult> Save([FromBody] SaveUserPreferencesDto input, CancellationToken ct) =>
        Ok(await _prefs.SaveAsync(input, ct));
}
