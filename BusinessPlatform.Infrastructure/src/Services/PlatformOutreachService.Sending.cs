using System.Net;
using System.Text;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Email;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Sends platform outreach to customer accounts by email, SMS or WhatsApp,
/// either to one account or to a whole segment, and decides which automatic
/// lifecycle step an account is due for.
/// </summary>
public sealed partial class PlatformOutreachService : IPlatformOutreachService
{
    public async Task<Result<OutreachSendResultDto>> SendAsync(
        SendOutreachInput input, Guid actorUserId, CancellationToken ct)
    {
        var template = OutreachCatalog.FindTemplate(input.TemplateKey);
        if (template is null)
            return Error.Validation("Pick an email template.");
        if (template.NeedsMessage && string.IsNullOrWhiteSpace(input.Message))
            return Error.Validation("Write the message you want to send.");
        if (template.NeedsSubject
            && input.Channel == OutreachChannel.Email
            && string.IsNullOrWhiteSpace(input.Subject))
            return Error.Validation("Write a subject line.");
        if (input.Channel == OutreachChannel.Email && !_email.IsConfigured)
            return Error.Validation("Email is not configured on this server, so nothing would be delivered.");
        if (input.Channel == OutreachChannel.Sms && !_sms.IsConfigured)
            return Error.Validation("SMS is not configured on this server, so nothing would be delivered.");
        if (input.Channel == OutreachChannel.WhatsApp && input.UserId is null)
            return Error.Validation("WhatsApp goes to one customer at a time — pick a customer, or use SMS for a group.");

        var language = LanguageOf(input.Language);
        var note     = Trim(input.Message, 2000);
        // An email takes only the subject typed in, and may stay null. SMS and WhatsApp fall back
        // to the first 80 characters of the message when no subject was given.
        var subject  = Trim(input.Subject, 200) ?? (input.Channel == OutreachChannel.Email ? null : Trim(input.Message, 80));

        // ── One named account ─────────────────────────────────────
        if (input.UserId is { } onlyUser)
        {
            var account = await ResolveAccountAsync(onlyUser, ct);
            if (account is null)
                return Error.NotFound("Account not found.");

            var recipient = new OutreachRecipientDto(
                account.OwnerUserId, account.Email ?? string.Empty, account.Name,
                account.Phone, account.BusinessId, account.BusinessName,
                ReasonFor(account));

            // WhatsApp goes to one person at a time and is exempt from the daily marketing cap.
            // Email and SMS to a single account are held to it.
            if (input.Channel != OutreachChannel.WhatsApp)
            {
                var cap = await MarketingCap.LoadAsync(_db, ct);
                var today = await MarketingCap.TodayAsync(_db, new[] { account.OwnerUserId }, DateTimeOffset.UtcNow, ct);
                // A person with no sends today is not in the dictionary and counts as zero. The
                // message indexes today directly, which only works because Reached returned true,
                // and that needs an entry.
                if (MarketingCap.Reached(cap, today.GetValueOrDefault(account.OwnerUserId)))
                    return Error.Validation(
                        $"আজ এঁকে আগেই {today[account.OwnerUserId]}টা মার্কেটিং মেসেজ গেছে (দিনে সর্বোচ্চ {cap}টা)। কাল পাঠান, বা Automatic messages-এ সীমা বদলান। " +
                        $"This person already got {today[account.OwnerUserId]} marketing message(s) today (limit {cap} a day). " +
                        $"Send it tomorrow, or change the limit in Automatic messages.");
            }

            // Verification only matters for SMS. Any other channel leaves this false and skips the
            // lookup.
            var unverified = input.Channel == OutreachChannel.Sms
                && !(await MarketingPhones.VerifiedAsync(_db, new[] { account.OwnerUserId }, ct)).Contains(account.OwnerUserId);
            if (unverified)
                return Error.Validation(
                    "এই মোবাইল নম্বরটি সাইন-আপের সময় ভেরিফাই করা হয়নি, তাই মার্কেটিং SMS যাবে না। " +
                    "This mobile number was not verified at sign-up, so a marketing SMS cannot be sent to it.");

            // SMS and WhatsApp leave here. Everything below this line is the email path only.
            if (input.Channel != OutreachChannel.Email)
                return await SendTextAsync(template, recipient, input.Channel, language, note, actorUserId, ct);

            if (!LooksLikeEmail(account.Email))
                return Error.Validation("This account has no email address to write to.");

            var rendered = Render(template, account.Name, account.BusinessName, note, subject, language);
            var row = NewMessage(recipient, template.Key, null, rendered.Subject, note, actorUserId, language);

            // Tags the send with its source so the email log can tell outreach apart.
            using (EmailLogScope.Begin(EmailLogSource.Marketing, "outreach"))
            {
            var ok = await _sender.SendAsync(new EmailMessage
            {
                To = new EmailAddress(row.ToEmail, row.ToName),
                Subject = rendered.Subject,
                HtmlBody = rendered.HtmlBody,
            }, ct);
            // The attempt is recorded whether or not it succeeded. A refused message is still
            // saved as Failed with its reason and reported back, rather than returned as an error.

            row.Attempts = 1;
            row.Status = ok ? OutreachStatus.Sent : OutreachStatus.Failed;
            row.SentAtUtc = ok ? DateTimeOffset.UtcNow : null;
            row.Error = ok ? null : "The mail server refused the message. Check the SMTP settings and try again.";

            _db.OutreachMessages.Add(row);
            await _db.SaveChangesAsync(ct);

            return Result.Success(new OutreachSendResultDto(
                Sent: ok ? 1 : 0, Queued: 0, Skipped: 0, Failed: ok ? 0 : 1,
                BatchId: null, Error: ok ? null : row.Error));
            }
        }

        // ── A group ───────────────────────────────────────────────
        if (string.IsNullOrWhiteSpace(input.Segment) || OutreachCatalog.FindSegment(input.Segment) is null)
            return Error.Validation("Pick who this should go to.");

        // A missing limit means 300, and anything outside 1..300 is pulled back in, so 0 becomes 1
        // and 5000 becomes 300.
        var limit = Math.Clamp(input.Limit ?? 300, 1, 300);

        var (recipients, skipped) = await CandidatesAsync(
            input.Segment, limit, ct, template.Key, input.IgnoreRepeatGuard);

        // Anyone already at today's marketing limit is skipped.
        var marketingCap = await MarketingCap.LoadAsync(_db, ct);
        // A cap of zero or less means no limit, so nobody is filtered out and the lookup is not
        // made.
        if (marketingCap > 0 && recipients.Count > 0)
        {
            var today = await MarketingCap.TodayAsync(_db, recipients.Select(r => r.UserId).ToList(), DateTimeOffset.UtcNow, ct);
            var allowed = recipients.Where(r => !MarketingCap.Reached(marketingCap, today.GetValueOrDefault(r.UserId))).ToList();
            // The skipped count carries over from CandidatesAsync. Each filter adds only the
            // people it removed itself, e.g. 40 candidates with 5 at the cap gives 5 more skipped.
            skipped += recipients.Count - allowed.Count;
            recipients = allowed;
        }

        // A marketing SMS only goes to a number that sign-up verified;
        // the rest are skipped here rather than sent blind.
        if (input.Channel == OutreachChannel.Sms)
        {
            var verified = await MarketingPhones.VerifiedAsync(_db, recipients.Select(r => r.UserId).ToList(), ct);
            // A number has to normalise and be verified. That makes the null-forgiving Normalize
            // call when the rows are built valid for every SMS recipient.
            var allowed = recipients
                .Where(r => Msisdn.Normalize(r.Phone) is not null && verified.Contains(r.UserId))
                .ToList();

            skipped += recipients.Count - allowed.Count;
            recipients = allowed;

            // If the template has no SMS text, say so once, now, instead of
            // letting the fan-out fail every message with the same explanation.
            if (recipients.Count > 0
                && TextFor(template.Key, language, null, null, note, input.Channel) is null)
                return Error.Validation("This template has no SMS version — pick another one, or write your own message.");
        }

        // With nobody left, no batch is created and nothing is saved. Only the skipped count comes
        // back.
        if (recipients.Count == 0)
            return Result.Success(new OutreachSendResultDto(0, 0, skipped, 0, null, null));

        // All rows in one send share this id, so they can be found and reported on together.
        var batchId = Guid.CreateVersion7();
        var rows = recipients
            .Select(to =>
            {
                var r = Render(template, to.Name, to.BusinessName, note, subject, language);
                var m = NewMessage(to, template.Key, input.Segment, r.Subject, note, actorUserId, language);
                m.BatchId = batchId;
                if (input.Channel == OutreachChannel.Sms)
                {
                    // Only SMS rows set their channel and phone here. Every other row keeps
                    // NewMessage's defaults.
                    m.Channel = OutreachChannel.Sms;
                    m.ToPhone = Msisdn.Normalize(to.Phone)!;
                }
                return m;
            })
            .ToList();
        _db.OutreachMessages.AddRange(rows);
        // Rows are saved as Queued and not sent here. Attempted stays 0 because delivery happens
        // later.
        await _db.SaveChangesAsync(ct);

        // The owner gets an answer now; the fan-out does not make them wait on it.
        return Result.Success(new OutreachSendResultDto(
            Sent: 0, Queued: rows.Count, Skipped: skipped, Failed: 0,
            BatchId: batchId, Error: null));
    }

    private OutreachMessage NewMessage(
        OutreachRecipientDto to, string? templateKey, string? segment,
        string? subject, string? note, Guid actorUserId, string language) => new()
    {
        Language        = language,
        RecipientUserId = to.UserId,
        ToEmail         = to.Email.Trim(),
        ToName          = Trim(to.Name, 200),
        BusinessId      = to.BusinessId,
        BusinessName    = Trim(to.BusinessName, 200),
        TemplateKey     = templateKey,
        Segment         = segment,
        Subject         = Trim(subject, 256) ?? string.Empty,
        Note            = note,
        Status          = OutreachStatus.Queued,
        SentByUserId    = actorUserId,
    };

    public Task<int> RunLifecycleAsync(CancellationToken ct) => RunLifecycleAsync(DateTimeOffset.UtcNow, ct);

    // ── The automatic ladder ─────────────────────────────────────
    //
    // What the owner can leave running. Everything else on this page is theirs
    // to aim; these switches decide whether the platform talks to a customer
    // at all while they do something else.

    public async Task<(OutreachAutomationSwitches Switches, OutreachAutomationUsage Usage)> GetAutomationAsync(
        CancellationToken ct)
    {
        var switches = await OutreachSwitches.LoadAsync(_db, ct);
        var usage    = await OutreachSwitches.UsageAsync(_db, days: 7, ct);
        return (switches, usage);
    }

    public async Task<OutreachAutomationSwitches> SaveAutomationAsync(
        OutreachAutomationInput input, CancellationToken ct)
    {
        await OutreachSwitches.SaveAsync(_db, input, ct);
        return await OutreachSwitches.LoadAsync(_db, ct);
    }

    /// <summary>
    /// Decides which rung of the ladder an account is standing on.
    /// <para>
    /// Returns the <b>segment</b> (what the send rule looks up), the
    /// <b>template</b> (what is actually sent), an optional day count and,
    /// for a trial step, its rung marker.
    /// </para>
    /// </summary>
    private static (string Segment, string Template, int? TrialDay, string? Rung)? LifecycleStep(
        AccountSignal s, DateTimeOffset now, int bdHour = 10, bool welcomeByEmail = false)
    {
        // Everything here is measured from now, which is passed in, so the ladder's timing rules
        // can be checked against any chosen moment.
        var age    = now - s.SignedUpAtUtc;
        var inFlow = age <= TimeSpan.FromDays(OnboardingWindowDays);
        var paying = s.SubStatus is SubscriptionStatus.Active;

        // A trial nudge outranks the quieter ones.
        var t = TrialRung(s, now);
        if (t is not null) return t;

        // First-day sales nudge: they made their first sale yesterday.
        // Only sent in the morning window.
        if (inFlow && s.FirstSaleOn is { } firstSale
            && firstSale == DateOnly.FromDateTime(now.ToOffset(PlatformClock.Offset).Date).AddDays(-1)
            && s.SoldYesterday > 0
            && bdHour is >= 8 and < 12)
            return (SegmentFirstDay, "OutreachCustom", null, null);

        // The welcome email, between six hours and a week after sign-up,
        // for an account that has set up a business.
        if (welcomeByEmail
            && s.Businesses > 0 && age >= TimeSpan.FromHours(6) && age <= TimeSpan.FromDays(7))
            return (SegmentWelcome, "OutreachWelcomeHelp", null, null);

        // The three onboarding nudges follow setup order, and only the first gap that applies is
        // sent. For example, 50 hours in with a business, products and no sales gives no_sales.
        if (inFlow && !paying)
        {
            if (s.Businesses == 0 && age >= TimeSpan.FromHours(3))
                return ("no_business", "OutreachGettingStarted", null, null);
            if (s.Businesses > 0 && s.Products == 0 && age >= TimeSpan.FromHours(SmsToHour))
                return ("no_products", "OutreachAddProducts", null, null);
            if (s.Businesses > 0 && s.Products > 0 && s.SalesDocs == 0 && age >= TimeSpan.FromHours(44))
                return ("no_sales", "OutreachFirstSale", null, null);
        }

        // A paid account that is not using the product, at least a week
        // into its period.
        if (InSegment(s, "paid_no_use", now)
            && s.PeriodStartUtc is { } since && now - since >= TimeSpan.FromDays(7))
            return ("paid_no_use", "OutreachPaidNotUsing", 30, null);

        // Idle accounts get the nudge only while inside the first 30 days or while paying.
        if (InSegment(s, "idle_30d", now) && (inFlow || paying))
            return ("idle_30d", "OutreachWeMissYou", 30, null);

        return null;
    }

    /// <summary>
    /// The ladder's trial steps: a rung marker for how close the trial end
    /// is, or how long ago it lapsed.
    /// </summary>
    private static (string Segment, string Template, int? TrialDay, string? Rung)? TrialRung(
        AccountSignal s, DateTimeOffset now)
    {
        if (InSegment(s, "trial_ending", now) && s.TrialEndUtc is { } left)
        {
            // Rungs are checked nearest first. 30 hours left gives d2, 4 days gives d5, and more
            // than 5 days gives nothing yet.
            var t = left - now;
            var rung =
                t <= TimeSpan.FromHours(24) ? "d0" :
                t <= TimeSpan.FromDays(2)   ? "d2" :
                t <= TimeSpan.FromDays(5)   ? "d5" : null;
            // An account in the trial_ending segment with no rung due stops here. It does not go
            // on to the trial_ended check.
            if (rung is not null) return ("trial_ending", "OutreachTrialEnding", null, rung);
            return null;
        }

        if (InSegment(s, "trial_ended", now) && s.TrialEndUtc is { } lapsed)
        {
            var since = now - lapsed;
            // A lapse under 3 days gives no rung. From 3 up to 7 days it is e3, and from 7 days on
            // it is e7.
            var rung =
                since >= TimeSpan.FromDays(7) ? "e7" :
                since >= TimeSpan.FromDays(3) ? "e3" : null;
            if (rung is not null) return ("trial_ended", "OutreachTrialEnded", null, rung);
            return null;
        }

        return null;
    }

    // ── Building messages ────────────────────────────────────────

    internal RenderedEmail Render(
        OutreachTemplateDto template, string? name, string? businessName,
        string? note, string? subject, string language)
    {
        var bn = language == "bn";

        // Template keys must match EmailTemplate member names exactly, case included. A catalog
        // entry with no matching member throws here instead of sending.
        if (!Enum.TryParse<EmailTemplate>(template.Key, ignoreCase: false, out var @email))
            throw new InvalidOperationException($"Outreach template '{template.Key}' has no matching EmailTemplate member.");

        // Stored ladder notes carry a machine-readable marker that must never
        // reach a customer; it is turned into wording for their language here.
        if (note is not null && note.StartsWith("~t:", StringComparison.Ordinal))
            note = OutreachTexts.LadderEmailNote(note, language, businessName);

        var first = FirstName(name, bn);
        // Lookups here ignore case. Every value that goes into HTML is encoded here except the
        // plain business name and the subject, which are left as given.
        var vars = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["name"] = WebUtility.HtmlEncode(first),
            // A real name follows the greeting after a comma; the fallback gets none.
            ["name_suffix"] = first is NoName or NoNameBn ? string.Empty : $", {WebUtility.HtmlEncode(first)}",
            ["business_name_html"] = string.IsNullOrWhiteSpace(businessName)
                ? (bn ? "আপনার দোকান" : "your shop")
                : $"<strong>{WebUtility.HtmlEncode(businessName)}</strong>",
            ["business_name_plain"] = string.IsNullOrWhiteSpace(businessName)
                ? (bn ? "আপনার দোকান" : "your shop")
                : businessName,
            ["note_html"] = NoteBlock(note, template.NeedsMessage),
            ["subject"] = string.IsNullOrWhiteSpace(subject) ? null : subject,
        };

        return _renderer.Render(email, vars, language);
    }

    /// <summary>
    /// The owner's words, laid out so line breaks survive. For the automatic
    /// nudges (which carry their own text) the block is a sidebar; for a
    /// whole-message template it *is* the message.
    /// </summary>
    private static string NoteBlock(string? note, bool isWholeMessage)
    {
        if (string.IsNullOrWhiteSpace(note)) return string.Empty;

        var sb = new StringBuilder();
        // Windows line endings become plain newlines, and blank lines are dropped, so two lines
        // with an empty one between them give two paragraphs.
        foreach (var line in note.Replace("\r\n", "\n")
                                 .Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            sb.Append($"<p style=\"margin:0 0 10px;font-size:15px;line-height:23px;color:#5E6B62;\">" +
                      $"{WebUtility.HtmlEncode(line.Trim())}</p>");
        }

        // Whole-message templates already bring their own typography; the
        // sidebar is only for dropping words into someone else's template.
        if (isWholeMessage) return sb.ToString();

        return
            $"<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"margin:18px 0;border-left:3px solid #0E5A43;background:#F3F6F4;border-radius:0 10px 10px 0;\">\r\n" +
            $"  <tr><td style=\"padding:14px 16px;\">{sb}</td></tr>\r\n" +
            $"</table>";
    }

    private static string FirstName(string? name, bool bn = false)
    {
        var n = name?.Trim();
        if (string.IsNullOrEmpty(n)) return bn ? NoNameBn : NoName;

        // Registrations arrive as an email address sometimes — never include
        // one in the greeting.
        if (n.Contains('@')) n = n[..n.IndexOf('@')];

        var first = n.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        // A name that is all spaces before the @, such as "@shop", falls back to the English
        // placeholder even when the language is bn.
        return string.IsNullOrEmpty(first) ? NoName : first;
    }
}
