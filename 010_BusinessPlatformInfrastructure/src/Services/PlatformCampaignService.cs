using System.Text.Json;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Messaging;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformCampaignService : IPlatformCampaignService
{
    private sealed record Person(string Key, Guid? UserId, Guid? LeadId, string? Name, string? Email, string? Phone,
        string? Language, DateTimeOffset SignedUpAtUtc, bool Unsubscribed, Guid? BusinessId, string? BusinessName,
        string? PlanName, DateTimeOffset? EndsAtUtc, bool HasDevice, int? DaysInactive, bool PhoneVerified = false);

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<PagedResult<CampaignRecipientRowDto>> ListRecipientsAsync(Guid id, string? outcome, PageRequest page, CancellationToken ct)
    {
        var q = _db.PlatformCampaignRecipients.AsNoTracking().Where(r => r.CampaignId == id);
        // Null or "all" applies no filter, and neither does a value that doesn't parse as a
        // ChannelOutcome. The match is case-insensitive, and a row matches if any one of its
        // channels has that outcome.
        if (outcome is null or "all") { }
        else if (Enum.TryParse<ChannelOutcome>(outcome, true, out var o)) q = q.Where(r => r.EmailStatus == o || r.SmsStatus == o || r.WhatsAppStatus == o);
        q = SearchRecipients(q, page.Search);
        var total = await q.CountAsync(ct);
        // Id breaks ties between equal names so that page boundaries stay stable.
        var rows = await q.OrderBy(r => r.Name).ThenBy(r => r.Id).Skip(page.Skip).Take(page.NormalizedSize).ToListAsync(ct);
        return new(rows.Select(r => new CampaignRecipientRowDto(r.Id, r.PersonKey, r.Name, r.ToEmail, r.ToPhone, r.Language,
            r.EmailStatus.ToString(), r.SmsStatus.ToString(), r.WhatsAppStatus.ToString())).ToList(), total, page.NormalizedPage, page.NormalizedSize);
    }

    public async Task<Result<CampaignSummaryDto>> CancelAsync(Guid id, CancellationToken ct)
    {
        var u = await CampaignAdmin.FindAsync(_db, id, ct);
        if (u is null) return Result<CampaignSummaryDto>.Failure(Error.NotFound("Campaign not found."));
        var payouts = await PostLaunchContextService.PayoutsAsync(_db, u.Id, ct);
        // Cancellation is refused while any payouts exist for the campaign. The error message
        // names the merchant and those payouts.
        if (payouts.Count != 0) return Result<CampaignSummaryDto>.Failure(Error.Invalid(PostLaunchContextService.Sentence(u.Merchant.DisplayName, payouts)));
        var d = CampaignAdmin.Diff(u);
        u.Status = CampaignStatus.Cancelled;
        // Each channel is updated separately because a recipient's email, SMS and WhatsApp
        // statuses move independently. Only Pending values become Skipped; finished outcomes stay
        // as they are. ExecuteUpdate writes straight to the database without going through the
        // change tracker.
        await _db.PlatformCampaignRecipients.Where(r => r.CampaignId == u.Id && r.EmailStatus == ChannelOutcome.Pending).ExecuteUpdateAsync(s => s.SetProperty(r => r.EmailStatus, ChannelOutcome.Skipped), ct);
        await _db.PlatformCampaignRecipients.Where(r => r.CampaignId == u.Id && r.SmsStatus == ChannelOutcome.Pending).ExecuteUpdateAsync(s => s.SetProperty(r => r.SmsStatus, ChannelOutcome.Skipped), ct);
        await _db.PlatformCampaignRecipients.Where(r => r.CampaignId == u.Id && r.WhatsAppStatus == ChannelOutcome.Pending).ExecuteUpdateAsync(s => s.SetProperty(r => r.WhatsAppStatus, ChannelOutcome.Skipped), ct);
        // The recount must run after the three bulk updates so the Skipped rows are included in
        // the totals.
        await CampaignAdmin.RecountOutcomesAsync(_db, u.Id, ct);
        // The Cancelled status is saved before the audit entry is written, and the audit is saved
        // on its own.
        await _db.SaveChangesAsync(ct);
        await CampaignAdmin.AuditAsync(_db, u.Id, u.Merchant.DisplayName, d, ct);
        await _db.SaveChangesAsync(ct);
        return new Result<CampaignSummaryDto>(CampaignAdmin.MapSummary(u));
    }

    public async Task<string> RegisterClickAsync(Guid recipientId, CancellationToken ct)
    {
        var r = await _db.PlatformCampaignRecipients.FindAsync([recipientId], ct);
        if (r is null) return "/"; // unknown link — send to the home page but never error
        var c = await _db.MerchantCampaigns.FindAsync([r.MerchantCampaignId], ct);
        if (c is null) return "/";
        // A click is counted only once per merchant campaign: the first one sets ClickedAtUtc and
        // increments Clicks. Later clicks only redirect.
        if (!c.ClickedAtUtc.HasValue)
        {
            c.ClickedAtUtc = DateTimeOffset.UtcNow;
            c.Clicks += 1;
            // The metric is written only when the campaign has a device.
            if (c.DeviceId.HasValue)
                await _metrics.WriteAsync(_db, c.MerchantId, c.DeviceId.Value, MetricCounterKeys.CampaignClick);
            await _db.SaveChangesAsync(ct);
        }
        // A blank target URL falls back to the home page.
        return string.IsNullOrWhiteSpace(c.TargetUrl) ? "/" : c.TargetUrl!;
    }

    private static IQueryable<PlatformCampaignRecipient> SearchRecipients(IQueryable<PlatformCampaignRecipient> q, string? search)
    {
        // Each search term adds its own Where, so all terms must match, each in the name, email or
        // phone. Backslash is the LIKE escape character.
        foreach (var pat in SearchTerms.Patterns(search))
            q = q.Where(r => (r.Name != null && EF.Functions.ILike(r.Name, pat, "\\"))
                || (r.ToEmail != null && EF.Functions.ILike(r.ToEmail, pat, "\\"))
                || (r.ToPhone != null && EF.Functions.ILike(r.ToPhone, pat, "\\")));
        return q;
    }

    internal async Task<Result<CreateCampaignInput>> OfferAsync(CreateCampaignInput input, DateTimeOffset sendAt, CancellationToken ct)
    {
        if (!Enum.IsDefined(input.Action)) return Result<CreateCampaignInput>.Failure(Error.Invalid("Choose what to offer — a credit, data, or a free day."));

        // Invalid amounts are rejected here, at creation.
        OfferSpec? offer = null;
        if (input.HasOffer)
        {
            // A null amount passes these patterns, so only amounts that are set are checked.
            if (input.OfferCreditBdt is <= 0) return Result<CreateCampaignInput>.Failure(Error.Invalid("The milestone bonus could not be applied — check the amount."));
            if (input.OfferDataMb is <= 0) return Result<CreateCampaignInput>.Failure(Error.Invalid("The milestone bonus could not be applied — check the amount."));
            if (input.OfferFreeMonths is < 0 or > OfferSpec.MaxFreeMonths) return Result<CreateCampaignInput>.Failure(Error.Invalid("Free months must be between 1 and 3."));
            offer = new OfferSpec(input.OfferFreeMonths, input.OfferDataMb, input.OfferCreditBdt);
            // An offer with no free months, data or credit is rejected even when HasOffer is set.
            if (offer.IsEmpty) return Result<CreateCampaignInput>.Failure(Error.Invalid("The milestone bonus could not be applied — check the amount."));
        }

        var channels = (input.EmailChannel ? CampaignChannels.Email : 0) | (input.SmsChannel ? CampaignChannels.Sms : 0) | (input.WhatsAppChannel ? CampaignChannels.WhatsApp : 0);

        // Email sends return here, so the text-message checks below never apply to them.
        if (input.Action is MerchantSendAction.Email)
        {
            var subject = input.Subject?.Trim();
            if (string.IsNullOrEmpty(subject) || subject.Length > 200) return Result<CreateCampaignInput>.Failure(Error.Invalid("Give the email a name (up to 200 characters)."));
            var html = input.HtmlBody?.Trim();
            if (string.IsNullOrEmpty(html) || html.Length > 200_000) return Result<CreateCampaignInput>.Failure(Error.Invalid("Write something to send."));
            return new(new CreateCampaignInput {
                Action = input.Action, BundleCode = input.BundleCode, FreeDevice = input.FreeDevice,
                OfferCreditBdt = input.OfferCreditBdt, OfferDataMb = input.OfferDataMb, OfferFreeMonths = input.OfferFreeMonths,
                Subject = subject, HtmlBody = html, PlainBody = input.PlainBody,
                BodyBn = input.BodyBn, BodyEn = input.BodyEn,
                EmailChannel = input.EmailChannel, SmsChannel = input.SmsChannel, WhatsAppChannel = input.WhatsAppChannel,
                Promo = input.Promo, Status = CampaignStatus.Scheduled, SendAt = sendAt, Segment = input.Segment,
            });
        }

        var bn = input.BodyBn?.Trim();
        if (input.SmsChannel && string.IsNullOrEmpty(bn)) return Result<CreateCampaignInput>.Failure(Error.Invalid("Choose the text people send by text message."));
        var offering = input.Action is MerchantSendAction.Recharge or MerchantSendAction.Device or MerchantSendAction.FreeMonths;
        // Any text body, even an empty one after trimming, needs an offering action and the link
        // placeholder. Without a text body, this check is skipped.
        if (bn is not null && (!offering || !WhatsAppGreeting.HasPlaceholder(bn)))
            return Result<CreateCampaignInput>.Failure(Error.Invalid("Write a short message (320 characters). It must end in {link} — that is where the offer link goes."));

        // Email-only fields are cleared so a text campaign never carries a subject or HTML body.
        return new(new CreateCampaignInput {
            Action = input.Action, BundleCode = input.BundleCode, FreeDevice = input.FreeDevice,
            OfferCreditBdt = input.OfferCreditBdt, OfferDataMb = input.OfferDataMb, OfferFreeMonths = input.OfferFreeMonths,
            Subject = null, HtmlBody = null, PlainBody = null,
            BodyBn = bn, BodyEn = input.BodyEn,
            EmailChannel = input.EmailChannel, SmsChannel = input.SmsChannel, WhatsAppChannel = input.WhatsAppChannel,
            Promo = input.Promo, Status = CampaignStatus.Scheduled, SendAt = sendAt, Segment = input.Segment,
        });
    }

    public async Task<PagedResult<CampaignWhatsAppRowDto>> ListWhatsAppAsync(Guid id, bool onlyUnsent, PageRequest page, CancellationToken ct)
    {
        var c = await _db.OutreachCampaigns.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        // An unknown campaign gives an empty page instead of an error.
        if (c is null) return new([], 0, page.NormalizedPage, page.NormalizedSize);
        // Only recipients with a phone and a Pending or Sent WhatsApp status appear; skipped or
        // failed rows never do.
        var q = _db.PlatformCampaignRecipients.AsNoTracking()
            .Where(r => r.CampaignId == id && r.ToPhone != null && (r.WhatsAppStatus == ChannelOutcome.Pending || r.WhatsAppStatus == ChannelOutcome.Sent));
        if (onlyUnsent) q = q.Where(r => r.WhatsAppStatus == ChannelOutcome.Pending);
        q = SearchRecipients(q, page.Search);
        var total = await q.CountAsync(ct);
        // Rows are grouped by the numeric order of the WhatsApp status enum, then by name and Id
        // for stable paging.
        var rows = await q.OrderBy(r => r.WhatsAppStatus).ThenBy(r => r.Name).ThenBy(r => r.Id).Skip(page.Skip).Take(page.NormalizedSize).ToListAsync(ct);
        return new(rows.Select(r =>
        {
            // A null deserialization result is replaced with empty variables so that building the
            // body can go on.
            var v = JsonSerializer.Deserialize<CampaignText.Vars>(r.VarsJson, Json) ?? new CampaignText.Vars(null, null, null, null);
            // Only "bn" picks the Bengali body and greeting; every other language uses the English
            // one.
            var body = WhatsAppGreeting.Apply(SmsText(r.Language == "bn" ? c.BodyBn : c.BodyEn, r.Name, v, r.Language, r.Id, r.IsMarketing), r.Name, r.Language == "bn");
            return new CampaignWhatsAppRowDto(r.Id, r.Name, r.ToPhone!, r.Language, body, WaLink(r.ToPhone!, body), r.WhatsAppStatus == ChannelOutcome.Sent, r.WhatsAppStatus == ChannelOutcome.Sent ? r.SentAtUtc : null);
        }).ToList(), total, page.NormalizedPage, page.NormalizedSize);
    }

    public async Task<Result> MarkWhatsAppSentAsync(Guid campaignId, Guid recipientId, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // Rows already Sent also match, so marking twice succeeds instead of reporting not found.
        // Zero rows means the recipient is not on this campaign or its WhatsApp status is neither
        // Pending nor Sent.
        var n = await _db.PlatformCampaignRecipients
            .Where(r => r.Id == recipientId && r.CampaignId == campaignId && (r.WhatsAppStatus == ChannelOutcome.Pending || r.WhatsAppStatus == ChannelOutcome.Sent))
            .ExecuteUpdateAsync(u => u.SetProperty(r => r.WhatsAppStatus, ChannelOutcome.Sent).SetProperty(r => r.SentAtUtc, r => r.SentAtUtc ?? now), ct);
        return n == 0 ? Result.Failure(Error.NotFound("This person is not on the campaign's WhatsApp list.")) : Result.Success();
    }

    internal static string WaLink(string phone, string message)
    {
        // 01XXXXXXXXX (BD local) → 8801...; anything already carrying a country code passes through.
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        // For example, "017-1234 5678" becomes "01712345678" and then "8801712345678". Digits that
        // don't start with 0 are used unchanged.
        if (digits.StartsWith('0')) digits = "88" + digits;
        return "https://wa.me/" + digits + "?text=" + Uri.EscapeDataString(message);
    }

    public async Task<bool> UnsubscribeAsync(Guid recipientId, CancellationToken ct)
    {
        var r = await _db.PlatformCampaignRecipients.FindAsync([recipientId], ct);
        if (r is null) return false;
        // Repeat unsubscribes return true without further work.
        if (r.Unsubscribed) return true;
        r.Unsubscribed = true;

        // A user ID takes precedence; the lead is consulted only when there is no user.
        if (r.UserId.HasValue)
        {
            var u = await _db.Users.FindAsync([r.UserId.Value], ct);
            // The notification is sent only when the user's flag actually changes from false to
            // true.
            if (u is not null && !u.MarketingUnsubscribed) { u.MarketingUnsubscribed = true; _db.Notifications.Add(new Notification(UserNotify.Title("campaignUnsubscribed"), UserNotify.Body("campaignUnsubscribed"), NotificationCategory.Platform, "marketing_unsubscribed", "User", u.Id, NotificationLink.Route("credentials"))); await _db.SaveChangesAsync(ct); }
        }
        else if (r.LeadId.HasValue)
        {
            var l = await _db.Leads.FindAsync([r.LeadId.Value], ct);
            if (l is not null) { l.MarketingUnsubscribed = true; await _db.SaveChangesAsync(ct); }
        }
        return true;
    }
}
