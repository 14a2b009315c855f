using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Application.Tenancy;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// The business's own settings (localized business data): default currency/VAT, invoice prefix, contact details.
/// </summary>
[ApiController]
[Route("api/settings")]
public sealed class SettingsController : TenantControllerBase
{
    /// <summary>
    /// One service reads and saves the business settings, the invoice print settings and the
    /// tailored navigation.
    /// </summary>
    private readonly ISettingsService _settings;

    public SettingsController(ISettingsService settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Each GET carries AnyMember so every member of the business can read it. The PUTs leave it
    /// off and stay gated, so adding it to a write would open that write to every member.
    /// </summary>
    [HttpGet]
    [AnyMember("business settings every screen reads; writes are gated")]
    public async Task<IActionResult> Get(CancellationToken ct)
        => Ok(await _settings.GetAsync(ct));

    /// <summary>
    /// No AnyMember here, so this write stays under the controller's gate.
    /// </summary>
    [HttpPut]
    public async Task<IActionResult> Update([FromBody] BusinessSettingsDto input, CancellationToken ct)
        => ApiResults.ToOk(await _settings.UpdateAsync(input, ct));

    /// <summary>
    /// The invoice print settings.
    /// </summary>
    [HttpGet("print")]
    [AnyMember("business settings every screen reads; writes are gated")]
    public async Task<IActionResult> GetPrint(CancellationToken ct)
        => Ok(await _settings.GetPrintSettingsAsync(ct));

    /// <summary>
    /// Same rule as Update: the print write is gated, and only its read is open to every member.
    /// </summary>
    [HttpPut("print")]
    public async Task<IActionResult> UpdatePrint([FromBody] InvoicePrintSettingsDto input, CancellationToken ct)
        => ApiResults.ToOk(await _settings.UpdatePrintSettingsAsync(input, ct));

    // ---- server-driven navigation ----

    /// <summary>
    /// The tailored navigation. Every member of the business may read it.
    /// </summary>
    [HttpGet("navigation")]
    [AnyMember("business settings every screen reads; writes are gated")]
    public async Task<IActionResult> GetNavigation(CancellationToken ct)
        => Ok(await _settings.GetNavigationAsync(ct));

    /// <summary>
    /// Save the tailored navigation, returning the saved result.
    /// </summary>
    [HttpPut("navigation")]
    public async Task<IActionResult> UpdateNavigation([FromBody] NavigationSettingsDto input, CancellationToken ct)
        => ApiResults.ToOk(await _settings.UpdateNavigationAsync(input, ct));
}
