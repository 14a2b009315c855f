/*
 * Picks platform account owners for outreach campaigns and previews the message they would get.
 * Every public method reads one cached list of per-account signals. Segment rules filter that
 * list: GetSegmentsAsync counts how many accounts fall in each catalog segment, and
 * GetRecipientsAsync shortlists the newest sign-ups in one segment. CandidatesAsync can also drop
 * owners who already got the same template in the last week. PreviewAsync checks the template
 * inputs and picks a sample or named recipient. It then renders the email and, for other channels,
 * the text body.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Accounts;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Email;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformOutreachService : IPlatformOutreachService
{
    private readonly AppDbContext _db;
    private readonly ICacheService _cache;
    private readonly IUserDirectory _directory;
    private readonly IEmailSender _sender;
    private readonly IEmailTemplateRenderer _renderer;
    /// <summary>
    /// The options value is read once here, so later changes to the bound options don't reach this
    /// instance.
    /// </summary>
    private readonly EmailOptions _email;
    private readonly ISmsSender _sms;

    public PlatformOutreachService(AppDbContext db, ICacheService cache, IUserDirectory directory,
        IEmailSender sender, IEmailTemplateRenderer renderer, IOptions<EmailOptions> email, ISmsSender sms)
    {
        _sms = sms;
        _db = db;
        _cache = cache;
        _directory = directory;
        _sender = sender;
        _renderer = renderer;
        _email = email.Value;
    }

    private const string SignalsCacheKey = "platform:outreach:signals";

    /// <summary>
    /// All callers share this single cache entry, so segment counts and shortlists can be stale for
    /// up to SignalsTtl after account data changes.
    /// </summary>
    private Task<List<AccountSignal>> SignalsAsync(CancellationToken ct) =>
        _cache.GetOrSetAsync(SignalsCacheKey, SignalsTtl, LoadSignalsAsync, ct);
    private const int IdleDays = 30;
    private const int TrialEndingWithinDays = 7;
    private const int TrialEndedWithinDays = 14;
    private const int OnboardingWindowDays = 30;
    private const string LifecycleSegmentPrefix = "auto:";
    private const int MaxAutoSms = 3;
    private const int MaxLadderSms = 5;
    private const string TrialSegmentPrefix = "auto:trial_";
    private const int SmsFromHour = 9;
    private const int SmsToHour = 20;
    private const string SegmentFirstDay = "first-day";
    private const string SegmentWelcome = "welcome";
    private const string NoName = "there", NoNameBn = "গ্রাহক";

    /// <summary>
    /// Arm order matters: "all_owners" is tested before the off-cloud guard, so off-cloud owners
    /// still count there. Unknown keys fall to false. For example, a trialing account whose trial
    /// ends in 3 days is "trial_ending". One whose trial ended 10 days ago is "trial_ended". One
    /// that ended 20 days ago is in neither.
    /// </summary>
    private static bool InSegment(AccountSignal s, string segment, DateTimeOffset now) => segment switch
    {
        "all_owners" => s.Businesses > 0,
        // Off-cloud accounts only ever match the all-owners segment.
        _ when s.OffCloud => false,
        "no_business" => s.Businesses == 0,
        "no_products" => s.Businesses > 0 && s.Products == 0,
        "no_sales" => s.Businesses > 0 && s.Products > 0 && s.SalesDocs == 0,
        "idle_30d" => s.SalesDocs > 0 && s.SalesDocs30d == 0,
        "paid_no_use" => s.SubStatus == SubscriptionStatus.Active && s.SalesDocs30d <= 2,
        "trial_ending" => s.SubStatus == SubscriptionStatus.Trialing
            && s.TrialEndUtc > now && s.TrialEndUtc <= now.AddDays(TrialEndingWithinDays),
        "trial_ended" => (s.SubStatus == SubscriptionStatus.Trialing || (s.SubStatus == SubscriptionStatus.Cancelled && s.PeriodStartUtc == null))
            && s.TrialEndUtc <= now && s.TrialEndUtc > now.AddDays(-TrialEndedWithinDays),
        _ => false
    };

    public async Task<IReadOnlyList<OutreachSegmentDto>> GetSegmentsAsync(CancellationToken ct)
    {
        // Only reachable accounts are counted, so each count matches what GetRecipientsAsync could
        // return for that segment.
        var signals = await SignalsAsync(ct); var now = DateTimeOffset.UtcNow;
        return OutreachCatalog.Segments
            .Select(s => s with { Count = signals.Count(a => Reachable(a) && InSegment(a, s.Key, now)) })
            .ToList();
    }

    /// <summary>
    /// Clamps the batch size: 0 becomes 1 and 1000 becomes 300. No template key is passed, so the
    /// repeat guard is off.
    /// </summary>
    public async Task<IReadOnlyList<OutreachRecipientDto>> GetRecipientsAsync(string segment, int take, CancellationToken ct)
        => (await CandidatesAsync(segment, Math.Clamp(take, 1, 300), ct)).Shortlist;

    /// <summary>
    /// Newest sign-ups come first. With the guard on, take 50 reads up to 100 accounts. If 30 of
    /// them were written recently, 70 remain and are trimmed to 50. If more than half were written,
    /// fewer than take come back. RecentlyWrittenCount only counts accounts in that wider slice.
    /// </summary>
    private async Task<(List<OutreachRecipientDto> Shortlist, int RecentlyWrittenCount)> CandidatesAsync(string segment, int take, CancellationToken ct,
        string? templateKey = null, bool ignoreRepeatGuard = false)
    {
        var signals = await SignalsAsync(ct); var now = DateTimeOffset.UtcNow;
        // Fetch a wider slice so dropping the recently-written still leaves a full batch.
        var shortlist = signals.Where(s => Reachable(s) && InSegment(s, segment, now))
            .OrderByDescending(s => s.SignedUpAtUtc).Take(ignoreRepeatGuard || templateKey == null ? take : take * 2).ToList();
        int recentlyWrittenCount = 0;
        if (!ignoreRepeatGuard && templateKey != null && shortlist.Count > 0)
        {
            // Skip people who were sent this same template in the last 7 days
            // (failed sends don't count).
            var since = now.AddDays(-7);
            var ids = shortlist.Select(s => s.OwnerUserId).ToList();
            // One database query checks the whole slice, and Distinct keeps one row per recipient
            // however many messages they got.
            var recentlyWritten = (await _db.OutreachMessages.AsNoTracking()
                .Where(m => ids.Contains(m.RecipientUserId) && m.TemplateKey == templateKey && m.CreatedAtUtc >= since && m.Status != OutreachStatus.Failed)
                .Select(m => m.RecipientUserId).Distinct().ToListAsync(ct)).ToHashSet();
            recentlyWrittenCount = shortlist.Count(s => recentlyWritten.Contains(s.OwnerUserId));
            shortlist = shortlist.Where(s => !recentlyWritten.Contains(s.OwnerUserId)).Take(take).ToList();
        }
        return (shortlist.Select(s => new OutreachRecipientDto(s.OwnerUserId, s.Email, s.Name, s.Phone, s.BusinessId,
            s.BusinessName, ReasonFor(s))).ToList(), recentlyWrittenCount);
    }

    /// <summary>
    /// Reachability depends on the email alone, for every channel, so a phone-only identity whose
    /// email PhoneIdentity.IsDerivedEmail flags is never listed.
    /// </summary>
    private static bool Reachable(AccountSignal s) => RealEmail(s.Email);
    private static bool RealEmail(string? email) => LooksLikeEmail(email) && !PhoneIdentity.IsDerivedEmail(email);

    /// <summary>
    /// Picks the reason from the account's Stage, not from the segment that was asked for. Any
    /// other stage gets the recent-sales wording.
    /// </summary>
    private static string ReasonFor(AccountSignal s) => s.Stage switch
    {
        "no_business" => "Signed up, no shop created",
        "no_products" => "Shop created, no products",
        "no_sales" => $"{s.Products} products, no sales yet",
        "idle_30d" => $"{s.SalesDocs} sales, none in {IdleDays} days",
        _ => $"{s.SalesDocs30d} sales in the last {IdleDays} days"
    };

    public async Task<Result<OutreachPreviewDto>> PreviewAsync(SendOutreachInput input, CancellationToken ct)
    {
        var template = OutreachCatalog.FindTemplate(input.TemplateKey);
        if (template is null) return Error.Validation("Pick an email template.");
        // Checks run in order and the first failure is returned. A subject is only required when
        // the channel is Email.
        if (template.NeedsMessage && string.IsNullOrWhiteSpace(input.Message)) return Error.Validation("Write the message you want to send.");
        if (template.NeedsSubject && input.Channel == OutreachChannel.Email && string.IsNullOrWhiteSpace(input.Subject)) return Error.Validation("Write a subject line.");

        AccountSignal? account = null;
        // An explicit user id wins over a segment. If neither is given, the preview renders with
        // no recipient.
        if (input.UserId is { } userId) account = await ResolveAccountAsync(userId, ct);
        else if (input.Segment is { } segment)
        {
            // Samples the newest reachable member of the segment, without the repeat guard. The
            // placeholder counts below are filled only to build a signal, and only its identity
            // fields feed the rendering.
            var recipient = (await CandidatesAsync(segment, 1, ct)).Shortlist.FirstOrDefault();
            if (recipient is not null) account = new AccountSignal(recipient.UserId, recipient.Email, recipient.Name, recipient.Phone, recipient.BusinessId, recipient.BusinessName,
                1, 0, 0, 0, null, null, DateTimeOffset.UtcNow, null, null, 0m, false, 0m);
        }
        var language = LanguageOf(input.Language);
        var rendered = Render(template, account?.Name, account?.BusinessName, input.Message, input.Subject, language);
        // The email channel has no plain-text body, so text stays null.
        var text = input.Channel == OutreachChannel.Email ? null : TextFor(template.Key, language, account?.Name, account?.BusinessName, input.Message, input.Channel);
        // The phone is normalized with the 880 country code, and the result is returned whatever
        // the channel.
        var smsTo = Msisdn.Normalize(account?.Phone, "880");
        return Result.Success(new OutreachPreviewDto(rendered.Subject, rendered.HtmlBody, account?.Email, account?.Name, text, smsTo));
    }
}
