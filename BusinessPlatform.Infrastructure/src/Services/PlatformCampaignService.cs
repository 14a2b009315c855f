using System.Text.Json;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Messaging;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Email;
using BusinessPlatform.Sms;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformCampaignService : IPlatformCampaignService
{
    private readonly AppDbContext _db;
    private readonly CampaignOptions _options;
    private readonly EmailOptions _email;
    private readonly ISmsSender _sms;
    private readonly IPushSender _push;

    public PlatformCampaignService(AppDbContext db, IOptions<CampaignOptions> options, IOptions<EmailOptions> email,
        ISmsSender sms, IPushSender push)
    {
        _db = db;
        _options = options.Value;
        _email = email.Value;
        _sms = sms;
        _push = push;
    }

    private sealed record Person(string Key, Guid? UserId, Guid? LeadId, string? Name, string? Email, string? Phone,
        string? Language, DateTimeOffset SignedUpAtUtc, bool Unsubscribed, Guid? BusinessId, string? BusinessName,
        string? PlanName, DateTimeOffset? EndsAtUtc, bool HasDevice, int? DaysInactive, bool PhoneVerified = false);

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Where an offer campaign's text names the coupon; filled in at creation.</summary>
    private const string OfferToken = "{offerCode}";

    /// <summary>Hours between two marketing sends to the same person.</summary>
    internal int CapHours => _options.FrequencyCapHours;

    public CampaignSettingsDto GetSettings() => new(
        CapHours, _options.MaxRecipients, _options.SmsCostPerSegment,
        _push.Enabled, _email.IsConfigured, _sms.IsConfigured,
        $"{CampaignRules.QuietFromHour:00}:00–{CampaignRules.QuietToHour:00}:00 Asia/Dhaka");

    public IReadOnlyList<CampaignTemplateDto> GetTemplates() => CampaignTemplates.All;

    /// <summary>
    /// Sizes a campaign before it exists: the same people and the same channel choice
    /// <see cref="BuildRecipientsAsync"/> makes, counted instead of stored.
    /// </summary>
    public async Task<AudiencePreviewDto> PreviewAsync(AudiencePreviewInput input, CancellationToken ct)
    {
        var filter = input.Filter ?? new AudienceFilter();
        if (CampaignAudience.Validate(filter) is { } invalid) throw new BusinessRuleException(invalid);
        var now = DateTimeOffset.UtcNow;
        var marketing = CampaignRules.IsMarketing(input.Category);
        var (people, total) = await ListAsync(filter, now, 0, _options.MaxRecipients, ct);
        var held = marketing && !input.IgnoreFrequencyCap
            ? await RecentlyReachedAsync(people.Select(p => p.Key).ToList(), now, ct)
            : [];

        int push = 0, inApp = 0, email = 0, sms = 0, whatsApp = 0, unsubscribed = 0, capped = 0;
        foreach (var p in people)
        {
            if (marketing && p.Unsubscribed) { unsubscribed++; continue; }
            if (held.Contains(p.Key)) capped++;
            var route = RouteOf(p, input.Channels, input.Fallback);
            if (route.Push == ChannelOutcome.Pending) push++;
            if (route.InApp == ChannelOutcome.Pending) inApp++;
            if (route.Email == ChannelOutcome.Pending) email++;
            if (route.Sms == ChannelOutcome.Pending) sms++;
            if (route.WhatsApp == ChannelOutcome.Pending) whatsApp++;
        }

        // The longer of the two bodies sizes the SMS; without a body there is nothing to size.
        int? segments = null;
        decimal? cost = null;
        if (input.Channels.HasFlag(CampaignChannels.Sms) && (input.BodyBn is not null || input.BodyEn is not null))
        {
            segments = Math.Max(SmsSegments.Count(input.BodyBn), SmsSegments.Count(input.BodyEn));
            cost = segments.Value * sms * _options.SmsCostPerSegment;
        }

        return new AudiencePreviewDto(total, total > people.Count, push, inApp, email, sms, capped, unsubscribed,
            segments, cost, CapHours, whatsApp);
    }

    public async Task<PagedResult<AudienceMemberDto>> ListAudienceAsync(AudienceFilter filter, PageRequest page, CancellationToken ct)
    {
        filter ??= new AudienceFilter();
        if (CampaignAudience.Validate(filter) is { } invalid) throw new BusinessRuleException(invalid);
        var (people, total) = await ListAsync(filter, DateTimeOffset.UtcNow, page.Skip, page.NormalizedSize, ct);
        return new(people.Select(p => new AudienceMemberDto(p.Key, p.Name, p.Email, p.Phone, p.BusinessName, p.PlanName,
            p.Language, p.SignedUpAtUtc)).ToList(), total, page.NormalizedPage, page.NormalizedSize);
    }

    /// <summary>
    /// Newest first. The page filter is a status name (any case); anything else lists every
    /// campaign. Search matches the campaign name.
    /// </summary>
    public async Task<PagedResult<CampaignSummaryDto>> ListAsync(PageRequest page, CancellationToken ct)
    {
        var q = _db.OutreachCampaigns.AsNoTracking();
        if (Enum.TryParse<PlatformCampaignStatus>(page.Filter, true, out var status) && Enum.IsDefined(status))
            q = q.Where(c => c.Status == status);
        foreach (var pat in SearchTerms.Patterns(page.Search ?? ""))
            q = q.Where(c => EF.Functions.ILike(c.Name, pat, "\\"));
        var total = await q.CountAsync(ct);
        var rows = await q.OrderByDescending(c => c.CreatedAtUtc).ThenBy(c => c.Id)
            .Skip(page.Skip).Take(page.NormalizedSize).ToListAsync(ct);
        return new(await SummariesAsync(rows, ct), total, page.NormalizedPage, page.NormalizedSize);
    }

    public async Task<Result<CampaignDetailDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var c = await _db.OutreachCampaigns.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (c is null) return Error.NotFound("Campaign not found.");
        var summary = (await SummariesAsync([c], ct))[0];
        // The in-app notices this campaign left that have been opened.
        var key = InAppKey(c.Id);
        var read = await _db.UserNotifications.IgnoreQueryFilters().AsNoTracking()
            .CountAsync(n => n.DedupeKey == key && n.ReadAtUtc != null, ct);
        var filter = JsonSerializer.Deserialize<AudienceFilter>(c.FilterJson, Json) ?? new AudienceFilter();
        return new CampaignDetailDto(summary, filter, c.Fallback, c.TemplateKey, c.TitleBn, c.TitleEn, c.BodyBn, c.BodyEn,
            c.LinkPath, c.OverrideQuietHours, c.IgnoreFrequencyCap, read);
    }

    /// <summary>A campaign written in one language goes out in it to everyone: an empty title or
    /// body takes the other language's text.</summary>
    private static CreateCampaignInput OneLanguageIsEnough(CreateCampaignInput input)
    {
        static string Pick(string? own, string? other) => string.IsNullOrWhiteSpace(own) ? other ?? "" : own;
        return input with
        {
            TitleBn = Pick(input.TitleBn, input.TitleEn),
            TitleEn = Pick(input.TitleEn, input.TitleBn),
            BodyBn = Pick(input.BodyBn, input.BodyEn),
            BodyEn = Pick(input.BodyEn, input.BodyBn),
        };
    }

    /// <summary>What is wrong with a campaign before it is stored, or <c>null</c>.</summary>
    private static string? Invalid(CreateCampaignInput input)
    {
        if (string.IsNullOrWhiteSpace(input.Name) || input.Name.Trim().Length > 200)
            return "Give the campaign a name (up to 200 characters).";
        if (input.Filter is null) return "Choose who the campaign goes to.";
        if (CampaignAudience.Validate(input.Filter) is { } audience) return audience;
        const CampaignChannels all = CampaignChannels.Push | CampaignChannels.InApp | CampaignChannels.Email | CampaignChannels.Sms | CampaignChannels.WhatsApp;
        if (input.Channels == CampaignChannels.None || (input.Channels & ~all) != 0) return "Choose at least one channel.";
        if (string.IsNullOrWhiteSpace(input.BodyBn)) return "Write the message.";
        // Push, in-app and e-mail show a title; SMS and WhatsApp carry the body alone.
        if ((input.Channels & (CampaignChannels.Push | CampaignChannels.InApp | CampaignChannels.Email)) != 0 && string.IsNullOrWhiteSpace(input.TitleBn))
            return "Write a title.";
        if (!CampaignRules.IsSafeLink(input.LinkPath)) return "The link must be a path inside the app, starting with /.";
        if (new[] { input.TitleBn, input.TitleEn, input.BodyBn, input.BodyEn }.Any(CampaignRules.HasUnfilledPlaceholder))
            return "Replace the [bracketed] text before sending.";
        return null;
    }

    /// <summary>The keys among <paramref name="keys"/> that got a marketing send inside the cap window.</summary>
    private async Task<HashSet<string>> RecentlyReachedAsync(List<string> keys, DateTimeOffset now, CancellationToken ct)
    {
        if (keys.Count == 0) return [];
        var since = now.AddHours(-CapHours);
        var found = await _db.PlatformCampaignRecipients.AsNoTracking()
            .Where(r => r.IsMarketing && r.SentAtUtc != null && r.SentAtUtc >= since && keys.Contains(r.RecipientKey))
            .Select(r => r.RecipientKey).Distinct().ToListAsync(ct);
        return found.ToHashSet();
    }

    /// <summary>Each channel of one person: not asked for, pending, or skipped for want of a way
    /// to reach them (the reasons go to the row's detail).</summary>
    private sealed record Route(ChannelOutcome Push, ChannelOutcome InApp, ChannelOutcome Email, ChannelOutcome Sms,
        ChannelOutcome WhatsApp, string? Detail);

    private static Route RouteOf(Person p, CampaignChannels channels, bool fallback)
    {
        var phone = Msisdn.Normalize(p.Phone);
        var reasons = new List<string>();
        ChannelOutcome Pick(CampaignChannels channel, bool reachable, string why)
        {
            if (!channels.HasFlag(channel)) return ChannelOutcome.NotRequested;
            if (reachable) return ChannelOutcome.Pending;
            reasons.Add(why);
            return ChannelOutcome.Skipped;
        }

        var push = Pick(CampaignChannels.Push, p.UserId is not null && p.HasDevice, "no push device");
        // An in-app notice belongs to a shop, so an account without one has nowhere to show it.
        var inApp = Pick(CampaignChannels.InApp, p.UserId is not null && p.BusinessId is not null, "no shop for in-app");
        var email = Pick(CampaignChannels.Email, !string.IsNullOrWhiteSpace(p.Email), "no email");
        var sms = Pick(CampaignChannels.Sms, phone is not null, "no phone");
        var whatsApp = Pick(CampaignChannels.WhatsApp, phone is not null, "no phone for WhatsApp");

        // SMS-only broadcasts: e-mail and push stand in for a person whose phone is missing or
        // doesn't normalise.
        if (fallback && channels == CampaignChannels.Sms && sms == ChannelOutcome.Skipped)
        {
            if (!string.IsNullOrWhiteSpace(p.Email)) email = ChannelOutcome.Pending;
            if (p.UserId is not null && p.HasDevice) push = ChannelOutcome.Pending;
        }

        return new Route(push, inApp, email, sms, whatsApp, reasons.Count == 0 ? null : string.Join("; ", reasons));
    }

    /// <summary>
    /// The recipient rows of a campaign that is starting: its audience as it stands now, capped at
    /// the configured maximum. Marketing leaves out whoever opted out; a service notice does not.
    /// </summary>
    internal async Task<List<PlatformCampaignRecipient>> BuildRecipientsAsync(OutreachCampaign c, DateTimeOffset now, CancellationToken ct)
    {
        var filter = JsonSerializer.Deserialize<AudienceFilter>(c.FilterJson, Json) ?? new AudienceFilter();
        var marketing = CampaignRules.IsMarketing(c.Category);
        var (people, _) = await ListAsync(filter, now, 0, _options.MaxRecipients, ct);

        var rows = new List<PlatformCampaignRecipient>(people.Count);
        foreach (var p in people)
        {
            if (marketing && p.Unsubscribed) continue;
            var route = RouteOf(p, c.Channels, c.Fallback);
            var language = p.Language ?? "bn";
            var vars = new CampaignText.Vars(p.BusinessName, p.PlanName,
                p.EndsAtUtc is { } ends ? CampaignText.FormatDate(ends, language) : null, p.DaysInactive);
            rows.Add(new PlatformCampaignRecipient
            {
                CampaignId = c.Id,
                RecipientKey = p.Key,
                UserId = p.UserId,
                LeadId = p.LeadId,
                Name = p.Name ?? "",
                ToEmail = string.IsNullOrWhiteSpace(p.Email) ? null : p.Email,
                ToPhone = Msisdn.Normalize(p.Phone),
                BusinessId = p.BusinessId,
                IsMarketing = marketing,
                PushStatus = route.Push,
                InAppStatus = route.InApp,
                EmailStatus = route.Email,
                SmsStatus = route.Sms,
                WhatsAppStatus = route.WhatsApp,
                Detail = route.Detail,
                // WhatsApp goes by hand, so only the four sent channels keep a row open.
                IsDone = route.Push != ChannelOutcome.Pending && route.InApp != ChannelOutcome.Pending
                    && route.Email != ChannelOutcome.Pending && route.Sms != ChannelOutcome.Pending,
                Language = language,
                VarsJson = JsonSerializer.Serialize(vars, Json),
            });
        }

        return rows;
    }

    private string AppUrl => _email.AppBaseUrl.TrimEnd('/');

    /// <summary>What {renewLink} becomes: the billing page.</summary>
    internal string RenewLink() => AppUrl + "/billing";

    /// <summary>The tracked link of one recipient; the page behind it calls the public click endpoint.</summary>
    internal string ClickLink(Guid recipientId) => AppUrl + "/outreach/click/" + ShortId.Encode(recipientId);

    /// <summary>The opt-out link of one recipient; the page behind it posts to the public unsubscribe endpoint.</summary>
    internal string UnsubLink(Guid recipientId) => AppUrl + "/outreach/unsubscribe/" + ShortId.Encode(recipientId);

    /// <summary>
    /// A text message (SMS or WhatsApp): the filled body, the recipient's tracked link and, on
    /// marketing, the way to opt out.
    /// </summary>
    internal string SmsText(string template, string? name, CampaignText.Vars vars, string language, Guid recipientId, bool isMarketing)
    {
        var text = CampaignText.Fill(template, name, vars, language, RenewLink()) + "\n" + ClickLink(recipientId);
        if (!isMarketing) return text;
        return text + "\n" + (language == "bn" ? "বন্ধ করতে: " : "Stop: ") + UnsubLink(recipientId);
    }

    /// <summary>The dedupe key of a campaign's in-app notice: one per user per campaign.</summary>
    internal static string InAppKey(Guid campaignId) => "campaign:" + campaignId.ToString("N");

    /// <summary>Bangla unless the stored locale is English.</summary>
    private static string LanguageOf(string? locale) =>
        locale is not null && locale.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en" : "bn";

    /// <summary>Whole days from the last active day to today; <c>null</c> when never seen.</summary>
    private static int? DaysSince(DateOnly lastActive, DateOnly today) =>
        lastActive == default ? null : Math.Max(0, today.DayNumber - lastActive.DayNumber);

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
        var r = await _db.PlatformCampaignRecipients.AsNoTracking().FirstOrDefaultAsync(x => x.Id == recipientId, ct);
        if (r is null) return false;
        var now = DateTimeOffset.UtcNow;

        // A user ID takes precedence; the lead is consulted only when there is no user. The opt-out
        // lives on the profile or the lead, so a repeat unsubscribe finds it set and returns true
        // without further work.
        if (r.UserId.HasValue)
        {
            var u = await _db.AccountProfiles.FirstOrDefaultAsync(p => p.UserId == r.UserId.Value, ct);
            if (u is not null && u.MarketingUnsubscribedAtUtc is null) { u.MarketingUnsubscribedAtUtc = now; await _db.SaveChangesAsync(ct); }
        }
        else if (r.LeadId.HasValue)
        {
            var l = await _db.SignupLeads.FindAsync([r.LeadId.Value], ct);
            if (l is not null && l.MarketingUnsubscribedAtUtc is null) { l.MarketingUnsubscribedAtUtc = now; await _db.SaveChangesAsync(ct); }
        }
        return true;
    }
}
