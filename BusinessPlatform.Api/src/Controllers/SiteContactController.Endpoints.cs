using System.Text.Json;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace BusinessPlatform.Api.Controllers;

/// <summary>The platform's public Contact Us details, including social links, kept in Settings.
/// Reading is public; editing requires a signed-in caller. Stored as one JSON blob under the
/// <c>site.contact</c> key.</summary>
[ApiController]
public sealed class SiteContactController(IPlatformSettingsService settings) : ControllerBase
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The same options serve both
    /// save and read, so a stored document reads back with the names it was written with.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Public. Returns the Contact Us details. Falls back to the defaults (rather than
    /// 404) when nothing has been saved yet or the stored value can't be parsed.</summary>
    [HttpGet("api/public/site-contact")]
    [AllowAnonymous]
    [EnableRateLimiting("public-read")]
    public async Task<IActionResult> Get(CancellationToken ct)
        => Ok(await ReadAsync(ct));

    /// <summary>The same read as <see cref="Get"/>, for any authenticated caller.</summary>
    [HttpGet("api/admin/platform/site-contact")]
    [Authorize]
    public async Task<IActionResult> AdminGet(CancellationToken ct)
        => Ok(await ReadAsync(ct));

    /// <summary>Save the Contact Us details. The full document is replaced on every save; a
    /// document that fails validation is rejected and nothing is stored.</summary>
    [HttpPut("api/admin/platform/site-contact")]
    [Authorize]
    public async Task<IActionResult> Save([FromBody] SiteContactDto input, CancellationToken ct)
    {
        // Validation runs on the normalized copy, and that copy is also what gets serialized, so
        // only normalized documents reach storage.
        var normalized = input.Normalized();
        var validation = normalized.Validate();

        Result<SiteContactDto> result = validation is null
            ? Result.Success(normalized)
            : Error.Validation(validation);

        // Settings are written only on success, so a rejected document leaves the previous value
        // untouched.
        if (result.IsSuccess)
            await settings.SetAsync("site.contact", JsonSerializer.Serialize(normalized, Json), ct);

        return result.ToOk();
    }

    private async Task<SiteContactDto> ReadAsync(CancellationToken ct)
    {
        var raw = await settings.GetAsync("site.contact", ct);
        // Null, empty or whitespace-only means nothing has been saved yet.
        if (string.IsNullOrWhiteSpace(raw)) return SiteContactDto.Default;

        try
        {
            var parsed = JsonSerializer.Deserialize<SiteContactDto>(raw, Json);
            // A stored JSON null deserializes to null and falls back to the defaults. Socials
            // always pass through SocialLinkDto.Complete before returning.
            return parsed is null ? SiteContactDto.Default : parsed with { Socials = SocialLinkDto.Complete(parsed.Socials) };
        }
        catch (JsonException)
        {
            // Malformed stored text yields the defaults instead of failing the public read.
            return SiteContactDto.Default;
        }
    }
}
