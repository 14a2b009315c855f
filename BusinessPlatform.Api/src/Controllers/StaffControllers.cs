using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Media;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

[ApiController, Authorize, Route("api/marketing")]
public sealed class MarketingController(ICurrentUser user, BusinessPlatform.Application.Marketing.IConversionTracker conversions,
    BusinessPlatform.Application.Marketing.ICheckoutAttemptService checkouts) : ControllerBase
{
    private static readonly System.Collections.Generic.HashSet<string> Mirrorable = new(StringComparer.Ordinal)
    {
        "InitiateCheckout", "AddPaymentInfo",
        "CompleteRegistration", "StartTrial",
        // Product-intelligence events never fire for an anonymous visitor — without a caller id
        // the `{eventName}.{userId}.{date}` key is degenerate.
        "PaywallViewed", "BillingOpened", "ProfitReportViewed",
    };

    /// <summary>Attaches attribution to the caller's own identity: the ad-platform cookies the browser
    /// read, and the first-party touch captured at signup.</summary>
    [HttpPost("identity")]
    [AnyMember("first-party analytics events about the caller's own visit")]
    public async Task<IActionResult> Identity([FromBody] MarketingIdentityRequest input, CancellationToken ct)
    {
        // Geo lookup may produce nothing, and then country, city and region are passed as null.
        var geo = ClientGeo.Of(HttpContext);
        await conversions.RememberIdentityAsync(
            user.UserId, input.Fbp, input.Fbc, UserAgent(), ClientIp(), input.SourceUrl, ct,
            gaClientId: input.GaClientId,
            country: geo?.Country, city: geo?.City, region: geo?.Region);
        var attribution = input.Attribution;
        // Identity cookies are always stored, but the first-party signup touch is stored only when
        // the body carries one.
        if (attribution is not null)
            await conversions.RememberAttributionAsync(user.UserId, attribution, ct);
        return NoContent();
    }

    /// <summary>Mirrors an app event the browser Pixel fired, reusing its event id so the two
    /// deduplicate. Events outside the mirrored set, or without an event id, are ignored.</summary>
    [HttpPost("event")]
    [AnyMember("first-party analytics events about the caller's own visit")]
    public async Task<IActionResult> Event([FromBody] MarketingEventRequest input, CancellationToken ct)
    {
        // Anything that is neither mirrored nor carrying a browser event id still gets 204, so the
        // browser sees the same reply whether or not the event was recorded.
        if (string.IsNullOrWhiteSpace(input.EventId) || !Mirrorable.Contains(input.EventName)) return NoContent();

        // The product-intelligence events can fire many times for the same caller; they are keyed by
        // event name, caller and day instead of the browser's event id, so repeats collapse into one
        // event per day.
        var deduplicable = input.EventName is "PaywallViewed" or "BillingOpened" or "ProfitReportViewed";
        // The day key needs a real caller id, because Guid.Empty would merge every anonymous
        // visitor into a single daily event.
        if (deduplicable && user.UserId == Guid.Empty) return NoContent();   // anonymous landing-page hit
        // Product-intelligence ids take the form "paywallviewed.{userId:N}.{yyyyMMdd}", with the
        // day counted at UTC+6. A view at 20:00 UTC on the 3rd therefore lands on the 4th, and
        // every repeat before the next UTC+6 midnight reuses the same id.
        var eventId = !deduplicable
            ? input.EventId!
            : $"{input.EventName.ToLowerInvariant()}.{user.UserId:N}.{DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(6)):yyyyMMdd}";

        // Fbp, fbc and the GA client id are trimmed here to 200, 400 and 100 characters. The event
        // is then marked pre-validated, so these caps are the only bounds this path applies to
        // them.
        await conversions.TrackAsync(new BusinessPlatform.Application.Marketing.ConversionEvent(
            input.EventName, eventId, DateTimeOffset.UtcNow,
            new BusinessPlatform.Application.Marketing.ConversionSubject(
                user.UserId, null, null,
                Clip(input.Fbp, 200), Clip(input.Fbc, 400), UserAgent(), ClientIp(), input.SourceUrl,
                Clip(input.GaClientId, 100), null, null, null),
            input.Value, input.CurrencyCode, input.Properties, MirroredInBrowser: true), ct);

        // Captured where the order is born: the plan the caller is about to check out.
        if (input.EventName == "InitiateCheckout" && user.UserId != Guid.Empty)
        {
            // "content_name" takes priority, with "plan" as the fallback. Blank values count as
            // absent, so an empty content_name still falls through to plan.
            var plan = Prop(input.Properties, "content_name") ?? Prop(input.Properties, "plan");
            await checkouts.CapturePlanAsync(user.UserId, plan,
                Prop(input.Properties, "billing_cycle"), input.Value, input.CurrencyCode, ct);
        }
        return NoContent();
    }

    private static string? Prop(System.Collections.Generic.Dictionary<string, string>? props, string key) =>
        props is not null && props.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;

    /// <summary>
    /// Values within the cap are trimmed, but longer values are cut at the cap and left untrimmed.
    /// Whitespace-only input always becomes null.
    /// </summary>
    private static string? Clip(string? v, int max) =>
        string.IsNullOrWhiteSpace(v) ? null : (v.Length <= max ? v.Trim() : v[..max]);

    /// <summary>
    /// An empty User-Agent header becomes null instead of an empty string.
    /// </summary>
    private string? UserAgent() => Request.Headers.UserAgent.ToString() is { Length: > 0 } ua ? ua : null;
    private string? ClientIp() => ClientIpOf(HttpContext);

    /// <summary>
    /// This returns the socket peer address. Behind a proxy that is the proxy, unless
    /// forwarded-header middleware has already rewritten RemoteIpAddress.
    /// </summary>
    internal static string? ClientIpOf(Microsoft.AspNetCore.Http.HttpContext http) =>
        http.Connection.RemoteIpAddress?.ToString();
}

[ApiController, Authorize, Route("api/me")]
public sealed class MeController(IMediaService media, ICurrentUser user) : ControllerBase
{
    /// <summary>Uploads the caller's own profile photo and stores it on the user. Not gated by a
    /// right: a person is always allowed to change their own face.</summary>
    [HttpPost("avatar"), RequestSizeLimit(15 * 1024 * 1024), AnyMember("the caller's own profile")]
    public async Task<IActionResult> UploadAvatar([FromForm] AvatarUploadForm form, CancellationToken ct)
    {
        // A missing or zero-length upload is rejected before any stream is opened.
        if (form.File is null || form.File.Length == 0) return ApiResults.Problem(Application.Common.Error.Validation("A file is required."));
        await using var stream = form.File.OpenReadStream();
        var result = await media.UploadUserImageAsync(stream, form.File.FileName, form.File.ContentType, user.UserId, ct);
        return ApiResults.ToOk(result);
    }
}

public sealed class AvatarUploadForm
{
    public IFormFile? File { get; set; }
}

/// <summary>
/// Upload and delete rely on the tenant base controller's gating. Only List is opened to any
/// member.
/// </summary>
[ApiController, Route("api/media")]
public sealed class MediaController(IMediaService media) : TenantControllerBase
{
    /// <summary>Image upload, capped at 15 MB.</summary>
    [HttpPost("images"), RequestSizeLimit(15 * 1024 * 1024)]
    public async Task<IActionResult> UploadImage([FromForm] UploadForm form, CancellationToken ct)
    {
        if (form.File is null || form.File.Length == 0) return ApiResults.Problem(Application.Common.Error.Validation("A file is required."));
        await using var stream = form.File.OpenReadStream();
        var result = await media.UploadImageAsync(stream, form.File.FileName, form.File.ContentType, form.Folder, form.OwnerType, form.OwnerId, ct);
        return ApiResults.ToOk(result);
    }

    /// <summary>Document/PDF upload, with its own 30 MB cap.</summary>
    [HttpPost("files"), RequestSizeLimit(30 * 1024 * 1024)]
    public async Task<IActionResult> UploadFile([FromForm] UploadForm form, CancellationToken ct)
    {
        if (form.File is null || form.File.Length == 0) return ApiResults.Problem(Application.Common.Error.Validation("A file is required."));
        await using var stream = form.File.OpenReadStream();
        var result = await media.UploadFileAsync(stream, form.File.FileName, form.File.ContentType, form.Folder, form.OwnerType, form.OwnerId, ct);
        return ApiResults.ToOk(result);
    }

    [HttpGet, AnyMember("images every screen shows; uploads are gated separately")]
    public async Task<IActionResult> List([FromQuery] string? ownerType, [FromQuery] int page = 1, [FromQuery] int pageSize = 24, CancellationToken ct = default) =>
        Ok(await media.ListAsync(ownerType, page, pageSize, ct));

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct) => ApiResults.ToOk(await media.GetAsync(id, ct));

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct) => ApiResults.ToNoContent(await media.DeleteAsync(id, ct));
}

public sealed class UploadForm
{
    public IFormFile? File { get; set; }
    public string? Folder { get; set; }
    public string? OwnerType { get; set; }
    public Guid? OwnerId { get; set; }
}

[ApiController, Route("api/notifications")]
public sealed class NotificationsController(INotificationService notifications, ICampaignService campaigns,
    IPlatformSettingsService settings) : TenantControllerBase
{
    /// <summary>
    /// This is the PDF cap for e-mails to a party: 4 × 1024 × 1024 = 4,194,304 bytes.
    /// </summary>
    private const long MaxEmailPartyAttachmentBytes = 4 * 1024 * 1024;

    // Message templates, the notification log and bulk campaigns.
    [HttpGet("templates")] public async Task<IActionResult> ListTemplates(CancellationToken ct) => Ok(await notifications.ListTemplatesAsync(ct));
    [HttpPost("templates")] public async Task<IActionResult> CreateTemplate([FromBody] UpsertTemplate input, CancellationToken ct) => ApiResults.ToOk(await notifications.CreateTemplateAsync(input, ct));
    [HttpPut("templates/{id:guid}")] public async Task<IActionResult> UpdateTemplate(Guid id, [FromBody] UpsertTemplate input, CancellationToken ct) => ApiResults.ToOk(await notifications.UpdateTemplateAsync(id, input, ct));
    [HttpPost("templates/defaults")] public async Task<IActionResult> SeedDefaultTemplates(CancellationToken ct) => ApiResults.ToOk(await notifications.SeedDefaultTemplatesAsync(ct));
    [HttpPost("send")] public async Task<IActionResult> Send([FromBody] SendNotification input, CancellationToken ct) => ApiResults.ToOk(await notifications.SendAsync(input, ct));
    [HttpGet("logs")] public async Task<IActionResult> ListLogs([FromQuery] int page = 1, [FromQuery] int pageSize = 25, CancellationToken ct = default) =>
        Ok(await notifications.ListLogsAsync(new Application.Common.PageRequest(page, pageSize), ct));
    /// <summary>The conversation with one client, paginated like every other list, with the page
    /// size clamped to the platform's 50-row ceiling. Also reports how long message bodies are
    /// kept.</summary>
    [HttpGet("parties/{partyId:guid}/messages")]
    public async Task<IActionResult> PartyMessages(Guid partyId, [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20, CancellationToken ct = default)
    {
        // The requested page size is clamped into 1..50, so pageSize=0 becomes 1 and pageSize=500
        // becomes 50.
        var result = await notifications.PartyMessagesAsync(partyId,
            new Application.Common.PageRequest(page, Math.Clamp(pageSize, 1, 50)), ct);
        // A failed lookup returns the error result unchanged, and retention settings are only
        // loaded on success.
        if (!result.IsSuccess) return ApiResults.ToOk(result);
        var retention = await AuditRetentionDto.LoadAsync(settings, ct);
        return Ok(new PartyMessagesPageDto(result.Value!, retention.MessageMonths));
    }

    /// <summary>Records a contact already made outside the system.</summary>
    [HttpPost("parties/{partyId:guid}/handoff")]
    public async Task<IActionResult> RecordHandoff(Guid partyId, [FromBody] RecordHandoff input, CancellationToken ct) =>
        ApiResults.ToOk(await notifications.RecordHandoffAsync(partyId, input, ct));

    /// <summary>E-mails a party a (typically business) communication. A PDF is taken straight off
    /// the multipart request — capped, and read into memory; anything larger than the cap is
    /// rejected before the service is asked to attach it.</summary>
    [HttpPost("parties/{partyId:guid}/email"), RequestSizeLimit(MaxEmailPartyAttachmentBytes + 256 * 1024)]
    public async Task<IActionResult> EmailParty(Guid partyId, [FromForm] EmailPartyForm form, CancellationToken ct)
    {
        byte[]? attachment = null;
        if (form.File is { Length: > 0 } file)
        {
            // An oversized file gets a 400 with a readable message. The request size limit on this
            // action allows 256 KB above the cap for the other form fields and multipart overhead,
            // so a file just over 4 MB reaches this check rather than being cut off by the server.
            if (file.Length > MaxEmailPartyAttachmentBytes)
                return BadRequest(new ErrorEnvelope<string>("The PDF is too large to e-mail (4 MB at most)."));
            // The stream is presized from the declared length, which is safe to cast to int
            // because the check above caps it at 4 MB. The whole PDF is held in memory before it
            // is handed on.
            using var ms = new MemoryStream((int)file.Length);
            await file.CopyToAsync(ms, ct);
            attachment = ms.ToArray();
        }
        // A missing subject or body becomes an empty string. When no file is sent, the attachment
        // stays null even if a file name was supplied.
        return ApiResults.ToOk(await notifications.EmailPartyAsync(partyId,
            new EmailParty(form.To, form.Subject ?? "", form.Body ?? "", form.File?.FileName, attachment), ct));
    }

    [HttpGet("logs/summary")] public async Task<IActionResult> LogsSummary(CancellationToken ct) => Ok(await notifications.LogSummaryAsync(ct));
    [HttpGet("campaigns")] public async Task<IActionResult> ListCampaigns(CancellationToken ct) => Ok(await campaigns.ListAsync(ct));
    [HttpPost("campaigns")] public async Task<IActionResult> CreateCampaign([FromBody] CreateCampaign input, CancellationToken ct) => ApiResults.ToOk(await campaigns.CreateAsync(input, ct));
    [HttpPost("campaigns/{id:guid}/dispatch")] public async Task<IActionResult> DispatchCampaign(Guid id, CancellationToken ct) => ApiResults.ToOk(await campaigns.DispatchAsync(id, ct));
}

public sealed record PartyMessagesPageDto(Application.Common.PagedResult<PartyMessageDto> Messages, int KeepMonths);

public sealed class EmailPartyForm
{
    public string? To { get; set; }
    public string? Subject { get; set; }
    public string? Body { get; set; }
    public IFormFile? File { get; set; }
}
