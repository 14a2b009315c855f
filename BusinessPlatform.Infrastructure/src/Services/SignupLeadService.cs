/*
 * Keeps a record of people who began a sign-up but have not finished it, and lets operators follow
 * up with them. CaptureAsync upserts a lead with raw SQL, keyed by canonical phone or, when there
 * is none, by e-mail. MarkRegisteredAsync closes the matching open leads once an account exists.
 * ListAsync and StatsAsync read the table for an admin view, joining verified subscription
 * payments to flag leads who later paid. ContactAsync reaches one lead and stamps it, while
 * CampaignAsync claims rows through a shared LastContactedAtUtc value before one SMS batch, and
 * UnclaimAsync releases leads that were not reached.
 */
using BusinessPlatform.Application.Accounts;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Marketing;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Email;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using System.Globalization;
using System.Net;
using System.Text;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>The funnel record, its intake, the recovery call to follow, and the operator's hand on it.</summary>
public sealed class SignupLeadService : ISignupLeadService
{
    private readonly AppDbContext _db;
    private readonly ISmsSender _sms;
    private readonly BusinessPlatform.Email.IEmailSender _email;
    private readonly PlatformOutreachService _outreach;
    /// <summary>
    /// Fill reads AppBaseUrl from these options as the root of the recovery link.
    /// </summary>
    private readonly EmailOptions _options;

    public SignupLeadService(AppDbContext db, ISmsSender sms, BusinessPlatform.Email.IEmailSender email,
        PlatformOutreachService outreach, IOptions<EmailOptions> options)
    {
        _db = db;
        _sms = sms;
        _email = email;
        _outreach = outreach;
        _options = options.Value;
    }

    /// <summary>Record someone who started a sign-up. The upsert is a single statement, so two
    /// concurrent attempts from the same device cannot create two rows.</summary>
    public async Task CaptureAsync(CaptureSignupLeadInput input, LeadOrigin origin, CancellationToken ct)
    {
        // Both identities are normalized first, and a lead needs at least one of them or nothing
        // is stored.
        var phone = PhoneIdentity.CanonicalBdMobile(input.Phone);
        var email = NormalizeEmail(input.Email);
        if (phone is null && email is null) return;

        // An account already holding this phone or e-mail means the person has signed up, so no
        // lead is recorded.
        if (await _db.AccountProfiles.AsNoTracking().AnyAsync(
                p => (phone != null && p.Phone == phone) || (email != null && p.Email == email), ct))
            return;

        var now = DateTimeOffset.UtcNow;
        var id = Guid.CreateVersion7();

        // Only the two known values are kept. Any other Kind becomes owner and any other Locale
        // becomes bn, so these columns hold a closed set.
        var kind = input.Kind == "affiliate" ? "affiliate" : "owner";
        var locale = input.Locale == "en" ? "en" : "bn";
        // Each field is trimmed and cut to its column limit. A blank value becomes null, so the
        // COALESCE clauses below keep the stored value instead of wiping it.
        var ip = Clip(origin.IpAddress, 64);
        var country = Clip(origin.Country, 8);
        var city = Clip(origin.City, 100);
        var ua = Clip(origin.UserAgent, 400);
        var source = Clip(input.Source, 120);
        var medium = Clip(input.Medium, 120);
        var campaign = Clip(input.Campaign, 200);
        var referral = Clip(input.ReferralCode, 40);
        var page = Clip(input.LandingPage, 500);
        // CleanName returns null for any value it refuses, so a rejected name is stored as no
        // name.
        var fullName = CleanName(input.FullName);

        // The conflict target must name the partial index the row falls under. A row with a phone
        // is unique by phone, and a row without one is unique by e-mail.
        var upsert = phone != null
            ? "ON CONFLICT (\"Phone\") WHERE \"Phone\" IS NOT NULL "
            : "ON CONFLICT (\"Email\") WHERE \"Phone\" IS NULL AND \"Email\" IS NOT NULL ";

        // A new row gets Status 0, Visits 1 and ContactCount 0, with both seen times set to now
        // ({15} is used twice). On conflict, contact fields take the newest non-null value, while
        // name and attribution keep the first value seen, so the first campaign stays credited.
        // Visits rises only after a 30-minute gap: seen at 10:00 and again at 10:20 it stays 1;
        // seen again at 10:40 it becomes 2.
        await _db.Database.ExecuteSqlRawAsync(
            "INSERT INTO signup_leads\r\n" +
            "  (\"Id\",\"Phone\",\"Email\",\"FullName\",\"Kind\",\"Locale\",\"Status\",\"IpAddress\",\"Country\",\"City\",\"UserAgent\",\r\n" +
            "   \"Source\",\"Medium\",\"Campaign\",\"ReferralCode\",\"LandingPage\",\"Visits\",\"FirstSeenAtUtc\",\"LastSeenAtUtc\",\"ContactCount\")\r\n" +
            "VALUES ({0},{1},{2},{3},{4},{5},0,{6},{7},{8},{9},{10},{11},{12},{13},{14},1,{15},{15},0)" + upsert +
            "DO UPDATE SET\r\n" +
            "  \"Phone\" = COALESCE(EXCLUDED.\"Phone\", signup_leads.\"Phone\"),\r\n" +
            "  \"Email\" = COALESCE(EXCLUDED.\"Email\", signup_leads.\"Email\"),\r\n" +
            "  \"FullName\" = COALESCE(signup_leads.\"FullName\", EXCLUDED.\"FullName\"),\r\n" +
            "  \"IpAddress\" = COALESCE(EXCLUDED.\"IpAddress\", signup_leads.\"IpAddress\"),\r\n" +
            "  \"Country\" = COALESCE(EXCLUDED.\"Country\", signup_leads.\"Country\"),\r\n" +
            "  \"City\" = COALESCE(EXCLUDED.\"City\", signup_leads.\"City\"),\r\n" +
            "  \"UserAgent\" = COALESCE(EXCLUDED.\"UserAgent\", signup_leads.\"UserAgent\"),\r\n" +
            "  \"Source\" = COALESCE(signup_leads.\"Source\", EXCLUDED.\"Source\"),\r\n" +
            "  \"Medium\" = COALESCE(signup_leads.\"Medium\", EXCLUDED.\"Medium\"),\r\n" +
            "  \"Campaign\" = COALESCE(signup_leads.\"Campaign\", EXCLUDED.\"Campaign\"),\r\n" +
            "  \"ReferralCode\" = COALESCE(signup_leads.\"ReferralCode\", EXCLUDED.\"ReferralCode\"),\r\n" +
            "  \"LandingPage\" = COALESCE(signup_leads.\"LandingPage\", EXCLUDED.\"LandingPage\"),\r\n" +
            "  \"Visits\" = signup_leads.\"Visits\"\r\n" +
            "    + CASE WHEN signup_leads.\"LastSeenAtUtc\" < EXCLUDED.\"LastSeenAtUtc\" - interval '30 minutes' THEN 1 ELSE 0 END,\r\n" +
            "  \"LastSeenAtUtc\" = EXCLUDED.\"LastSeenAtUtc\"",
            [id, phone, email, fullName, kind, locale, ip, country, city, ua, source, medium, campaign,
             referral, page, now],
            ct);

        // The two partial indexes cannot share one ON CONFLICT target. A caller who arrived first with
        // only an e-mail and now with a phone as well is the same one: fold the stray.
        if (phone != null && email != null)
        {
            // The row just upserted has a phone, so this filter cannot match it. The e-mail-only
            // row's visits and attribution are not carried across.
            await _db.SignupLeads.Where(l => l.Phone == null && l.Email == email).ExecuteDeleteAsync(ct);
        }
    }

    /// <summary>A sign-up has created this account, so the lead that began it is converted.</summary>
    public async Task MarkRegisteredAsync(Guid userId, string? phone, string? email, CancellationToken ct)
    {
        // A derived e-mail is dropped as in NormalizeEmail, so the match then rests on the phone
        // alone.
        var p = PhoneIdentity.CanonicalBdMobile(phone);
        var e = PhoneIdentity.IsDerivedEmail(email) ? null : NormalizeEmail(email);
        if (p is null && e is null) return;

        var now = DateTimeOffset.UtcNow;
        // Only leads not yet bound to an account change, so a later call cannot move a lead to a
        // second user. A phone row and an e-mail-only row can both match, and both are converted.
        await _db.SignupLeads
            .Where(l => l.RegisteredUserId == null && ((p != null && l.Phone == p) || (e != null && l.Email == e)))
            .ExecuteUpdateAsync(s => s.SetProperty(l => l.RegisteredUserId, userId)
                .SetProperty(l => l.RegisteredAtUtc, now)
                .SetProperty(l => l.Status, SignupLeadStatus.Registered), ct);
    }

    /// <summary>Everyone who started a sign-up, with where they stand. The join to
    /// <c>subscriptions</c> is what lets the page say a lead came back and bought.</summary>
    public async Task<PagedResult<SignupLeadDto>> ListAsync(
        SignupLeadStatus? status, PageRequest page, CancellationToken ct)
    {
        var q = _db.SignupLeads.AsNoTracking();
        // With no status given, every status is listed.
        if (status is { } s)
            q = q.Where(l => l.Status == s);

        if (!string.IsNullOrWhiteSpace(page.Search))
        {
            var term = page.Search.Trim();
            // Backslash is escaped first, then % and _, so the term matches literally between the
            // outer wildcards, with backslash declared as the escape character. Example: a_b
            // becomes %a\_b%, which matches a_b but not axb.
            var like = "%" + term.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_") + "%";
            q = q.Where(l =>
                (l.Phone != null && EF.Functions.ILike(l.Phone, like, @"\")) ||
                (l.Email != null && EF.Functions.ILike(l.Email, like, @"\")) ||
                (l.FullName != null && EF.Functions.ILike(l.FullName, like, @"\")));
        }

        // The count is taken before paging, so it covers every matching lead.
        var total = await q.CountAsync(ct);
        // Id breaks ties in LastSeenAtUtc so rows keep a fixed order across pages. Paid is
        // computed in the same query: it is true when the lead's account owns a subscription with
        // at least one verified payment.
        var rows = await q.OrderByDescending(l => l.LastSeenAtUtc).ThenBy(l => l.Id)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .Select(l => new
            {
                Lead = l,
                Paid = l.RegisteredUserId != null && _db.Subscriptions.Any(sub =>
                    sub.OwnerUserId == l.RegisteredUserId &&
                    sub.Payments.Any(pay => pay.Status == PaymentVerificationStatus.Verified)),
            })
            .ToListAsync(ct);

        var items = rows.Select(r => ToDto(r.Lead, r.Paid)).ToList();
        return new PagedResult<SignupLeadDto>(items, total, page.NormalizedPage, page.NormalizedSize);
    }

    public async Task<SignupLeadStatsDto> StatsAsync(CancellationToken ct)
    {
        // Last7Days counts leads first seen within the past seven days, measured from now.
        var weekAgo = DateTimeOffset.UtcNow.AddDays(-7);

        // Recovered counts leads contacted before they registered, by comparing the last contact
        // time with the registration time.
        var groups = await _db.SignupLeads.AsNoTracking()
            .GroupBy(l => l.Status)
            .Select(g => new
            {
                Status = g.Key, Count = g.Count(),
                Recovered = g.Count(l => l.RegisteredAtUtc != null && l.LastContactedAtUtc != null
                    && l.LastContactedAtUtc < l.RegisteredAtUtc),
                Recent = g.Count(l => l.FirstSeenAtUtc >= weekAgo),
            })
            .ToListAsync(ct);

        // A status with no leads has no group and reads as 0.
        int N(SignupLeadStatus s) => groups.FirstOrDefault(g => g.Status == s)?.Count ?? 0;

        // A second query counts converted leads whose account has a verified payment, using the
        // same test as ListAsync.
        var paid = await _db.SignupLeads.AsNoTracking().Where(l => l.RegisteredUserId != null).CountAsync(l =>
            _db.Subscriptions.Any(sub => sub.OwnerUserId == l.RegisteredUserId &&
                sub.Payments.Any(pay => pay.Status == PaymentVerificationStatus.Verified)), ct);

        // Open is New plus Contacted, so Contacted leads are counted in both Open and Contacted.
        // Total, Recovered and Last7Days add across every group.
        return new SignupLeadStatsDto(
            Total: groups.Sum(g => g.Count),
            Open: N(SignupLeadStatus.New) + N(SignupLeadStatus.Contacted),
            Contacted: N(SignupLeadStatus.Contacted),
            Registered: N(SignupLeadStatus.Registered),
            Recovered: groups.Sum(g => g.Recovered),
            Paid: paid,
            Dismissed: N(SignupLeadStatus.Dismissed),
            Last7Days: groups.Sum(g => g.Recent));
    }

    /// <summary>An operator marks a lead. Moving someone back from a registered state is refused:
    /// it would orphan a real account from its funnel record.</summary>
    public async Task<Result<SignupLeadDto>> UpdateAsync(
        Guid id, UpdateLeadInput input, CancellationToken ct)
    {
        // The entity is loaded with tracking so the changes below are written by SaveChangesAsync.
        var lead = await _db.SignupLeads.FirstOrDefaultAsync(l => l.Id == id, ct);
        if (lead is null) return Error.NotFound("Lead not found.");

        if (input.Status is { } s)
        {
            // Registered can only stay on a lead that already has an account, and a lead with an
            // account can only stay Registered. This keeps Status and RegisteredUserId in step.
            if (s == SignupLeadStatus.Registered && lead.RegisteredUserId is null)
                return Error.Validation("A lead is marked registered when its account is created, not by hand.");
            if (lead.RegisteredUserId != null && s != SignupLeadStatus.Registered)
                return Error.Validation("This person has signed up; the lead is closed.");
            lead.Status = s;
        }

        // A null Note leaves the note unchanged. A blank one becomes null through Clip and so
        // clears it.
        if (input.Note != null) lead.Note = Clip(input.Note, 500);
        await _db.SaveChangesAsync(ct);
        // Paid is reported as false here without querying payments.
        return Result.Success(ToDto(lead, false));
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        // ExecuteDeleteAsync returns the number of rows removed, and zero means no lead had this
        // id.
        var n = await _db.SignupLeads.Where(l => l.Id == id).ExecuteDeleteAsync(ct);
        return n == 0 ? Result.Failure(Error.NotFound("Lead not found.")) : Result.Success();
    }

    /// <summary>Reach one lead by SMS, a WhatsApp link or e-mail, and record the contact.</summary>
    public async Task<Result<LeadContactResultDto>> ContactAsync(
        Guid id, ContactLeadInput input, CancellationToken ct)
    {
        var lead = await _db.SignupLeads.FirstOrDefaultAsync(l => l.Id == id, ct);
        if (lead is null) return Error.NotFound("Lead not found.");
        // Once the lead is bound to an account, no further contact is allowed.
        if (lead.RegisteredUserId != null) return Error.Validation("This person has already signed up.");

        if (Validate(input.Message) is { } problem) return problem;
        // Trimming and lower-casing let SMS and sms select the same case. A null channel reaches
        // the default case.
        var channel = input.Channel?.Trim().ToLowerInvariant();
        // The message is filled before the switch. A null channel uses sms as the link's source,
        // but it is then refused by the default case.
        var text = Fill(input.Message!, lead, channel ?? "sms");

        string? waUrl = null;
        switch (channel)
        {
            case "sms":
            {
                if (!_sms.IsConfigured) return Error.Validation("The SMS gateway is not configured yet.");
                // Normalizing with the 880 prefix turns the stored phone into the number the
                // gateway dials. Null means there is no usable mobile.
                var msisdn = Msisdn.Normalize(lead.Phone, "880");
                if (msisdn is null) return Error.Validation("This lead has no mobile number.");

                // The log scope is held until this case ends, so it covers the send.
                using var tag = SmsLogScope.Begin(SmsLogSource.Platform);
                var sent = await _sms.SendAsync(new SmsMessage(msisdn, text), ct);
                // A refused send comes back as a success result with one failure and the gateway's
                // reason. The lead is not stamped.
                if (!sent.Success)
                    return Result.Success(new LeadContactResultDto(0, 1, 0, null,
                        sent.Error ?? "The SMS gateway refused the message."));
                break;
            }

            case "whatsapp":
            {
                var msisdn = Msisdn.Normalize(lead.Phone, "880");
                if (msisdn is null) return Error.Validation("This lead has no mobile number.");
                text = WhatsAppGreeting.Apply(text, lead.FullName, lead.Locale != "en");
                // Nothing is sent from here. The operator receives a wa.me link with the text
                // URL-encoded, and the lead is still stamped as contacted.
                waUrl = "https://wa.me/" + msisdn + "?text=" + Uri.EscapeDataString(text);
                break;
            }

            case "email":
            {
                if (lead.Email == null) return Error.Validation("This lead gave no e-mail address.");
                // A blank subject falls back to a default chosen by the lead's locale.
                var subject = string.IsNullOrWhiteSpace(input.Subject)
                    ? (lead.Locale == "bn" ? "আপনার বিজনেসি অ্যাকাউন্ট প্রায় তৈরি" : "Your Cytanex account is almost ready")
                    : input.Subject!.Trim();
                // The filled text is placed into the outreach template along with the name,
                // subject and locale.
                var rendered = _outreach.Render(OutreachCatalog.FindTemplate("OutreachCustom"),
                    lead.FullName, null, text, subject, lead.Locale);
                using var tag = EmailLogScope.Begin(EmailLogSource.Marketing, "lead");
                // A false return from the mail sender is reported like an SMS refusal, and the
                // lead is not stamped.
                if (!await _email.SendAsync(
                        new EmailMessage { To = new EmailAddress(lead.Email, lead.FullName), Subject = rendered.Subject, HtmlBody = rendered.HtmlBody }, ct))
                    return Result.Success(new LeadContactResultDto(0, 1, 0, null, "The mail server refused the message."));
                break;
            }

            default:
                // Any other channel is refused before anything is recorded.
                return Error.Validation("Choose SMS, WhatsApp or e-mail.");
        }

        // This is reached only after a successful send or a built link. Channel is non-null here
        // because the default case has already returned.
        Stamp(lead, channel!, text);
        await _db.SaveChangesAsync(ct);
        // Sent is 1 for SMS and e-mail. For WhatsApp it is 0 and the URL is returned, since
        // sending is left to the operator.
        return Result.Success(new LeadContactResultDto(waUrl == null ? 1 : 0, 0, 0, waUrl, null));
    }

    /// <summary>One SMS to every unconverted lead with a mobile number that has not been contacted
    /// in the last three days, up to the requested limit.</summary>
    public async Task<Result<LeadContactResultDto>> CampaignAsync(
        LeadCampaignInput input, CancellationToken ct)
    {
        if (!_sms.IsConfigured)
            return Error.Validation("The SMS gateway is not configured yet.");
        if (Validate(input.Message) is { } problem)
            return problem;

        // A missing limit means 200, and any value is held between 1 and 200: 0 becomes 1, and 500
        // becomes 200.
        var limit = Math.Clamp(input.Limit ?? 200, 1, 200);
        // Leads contacted in the last three days are left alone.
        var quietSince = DateTimeOffset.UtcNow.AddDays(-3);
        // Candidates are unconverted New or Contacted leads with a phone, most recently seen
        // first.
        var ids = await _db.SignupLeads.AsNoTracking()
            .Where(l => l.RegisteredUserId == null && l.Phone != null
                && (l.Status == SignupLeadStatus.New || l.Status == SignupLeadStatus.Contacted)
                && (l.LastContactedAtUtc == null || l.LastContactedAtUtc < quietSince))
            .OrderByDescending(l => l.LastSeenAtUtc)
            .Select(l => l.Id).Take(limit)
            .ToListAsync(ct);
        if (ids.Count == 0) return Result.Success(new LeadContactResultDto(0, 0, 0, null, null));

        // Truncated to the millisecond plus a random number of microseconds: PostgreSQL's timestamptz
        // holds microseconds, so the claim reads back exactly and two runs are unlikely to share it.
        var now = DateTimeOffset.UtcNow;
        // Example: 12:00:00.1234567 is cut to 12:00:00.123 and then gains 0 to 999 microseconds,
        // for instance 12:00:00.123456.
        var claim = new DateTimeOffset(now.Ticks - now.Ticks % TimeSpan.TicksPerMillisecond, TimeSpan.Zero)
            .AddTicks(Random.Shared.Next(0, 1000) * TimeSpan.TicksPerMicrosecond);
        // Claim the rows before sending, so two concurrent runs do not send to the same leads.
        await _db.SignupLeads.Where(l => ids.Contains(l.Id) && l.RegisteredUserId == null
                && (l.LastContactedAtUtc == null || l.LastContactedAtUtc < quietSince))
            .ExecuteUpdateAsync(u => u.SetProperty(l => l.LastContactedAtUtc, claim), ct);

        // Only rows still holding this run's claim are read back. A lead taken by a concurrent run
        // carries a different value and is skipped.
        var leads = await _db.SignupLeads.AsNoTracking()
            .Where(l => ids.Contains(l.Id) && l.LastContactedAtUtc == claim).ToListAsync(ct);
        var messages = new List<(SignupLead Lead, SmsMessage Sms)>(leads.Count);
        var noNumber = new List<Guid>();
        foreach (var lead in leads)
        {
            var msisdn = Msisdn.Normalize(lead.Phone, "880");
            // A phone that does not normalize counts the lead as having no number, and its claim
            // is given back just below.
            if (msisdn is null) { noNumber.Add(lead.Id); continue; }
            messages.Add((lead, new SmsMessage(msisdn, Fill(input.Message, lead, "sms"))));
        }
        await UnclaimAsync(noNumber, claim);
        if (messages.Count == 0)
            return Result.Success(new LeadContactResultDto(0, 0, noNumber.Count, null, null));

        using var tag = SmsLogScope.Begin(SmsLogSource.Platform);
        // If the batch call throws or is cancelled, the claim on every lead in the batch is
        // released before the exception goes on.
        var results = await UnclaimOnFailureAsync(() => _sms.SendBatchAsync(messages.Select(b => b.Sms).ToList(), ct),
            messages.Select(m => m.Lead.Id).ToList(), claim);

        var sentIds = new List<Guid>();
        var failedIds = new List<Guid>();
        // Results are matched to messages by position. A message with no result at its index
        // counts as failed.
        for (var i = 0; i < messages.Count; i++)
            (i < results.Count && results[i].Success ? sentIds : failedIds).Add(messages[i].Lead.Id);

        if (sentIds.Count > 0)
        {
            // Sent leads get the real send time in place of the claim, one more contact, and New
            // becomes Contacted. The stored text is the unfilled template.
            var sentAt = DateTimeOffset.UtcNow;
            var text = Clip(input.Message, 1000);
            await _db.SignupLeads.Where(l => sentIds.Contains(l.Id))
                .ExecuteUpdateAsync(u => u
                    .SetProperty(l => l.ContactCount, l => l.ContactCount + 1)
                    .SetProperty(l => l.LastContactedAtUtc, sentAt)
                    .SetProperty(l => l.LastChannel, "sms")
                    .SetProperty(l => l.LastMessage, text)
                    .SetProperty(l => l.Status, l => l.Status == SignupLeadStatus.New
                        ? SignupLeadStatus.Contacted : l.Status));
        }
        // Failed leads lose their claim so a later run retries them.
        await UnclaimAsync(failedIds, claim);

        // The counts are sent, failed and without a number, and the error text comes from the
        // first failed result.
        return Result.Success(new LeadContactResultDto(sentIds.Count, failedIds.Count, noNumber.Count, null,
            failedIds.Count > 0 ? results.FirstOrDefault(r => !r.Success)!.Error : null));
    }

    /// <summary>Records a contact on the lead; a new lead becomes contacted.</summary>
    private static void Stamp(SignupLead lead, string channel, string text)
    {
        // Only the tracked entity changes here; the caller saves it.
        lead.ContactCount++;
        lead.LastContactedAtUtc = DateTimeOffset.UtcNow;
        lead.LastChannel = channel;
        // The stored message is cut to 1000 characters.
        lead.LastMessage = Clip(text, 1000);
        if (lead.Status == SignupLeadStatus.New) lead.Status = SignupLeadStatus.Contacted;
    }

    /// <summary>Give back the claim taken by <c>CampaignAsync</c> on leads that were not actually
    /// reached, so the next run picks them up again.</summary>
    private async Task UnclaimAsync(List<Guid> ids, DateTimeOffset claim)
    {
        // An empty list needs no round trip to the database.
        if (ids.Count == 0) return;
        // CancellationToken.None lets the release run even when the request's token is already
        // cancelled, as in the catch in UnclaimOnFailureAsync.
        await _db.SignupLeads.Where(l => ids.Contains(l.Id) && l.LastContactedAtUtc == claim)
            .ExecuteUpdateAsync(u => u.SetProperty(l => l.LastContactedAtUtc, (DateTimeOffset?)null),
                CancellationToken.None);
    }

    /// <summary>Runs the send; if it throws or is cancelled, the claim on the given leads is given back.</summary>
    private async Task<T> UnclaimOnFailureAsync<T>(Func<Task<T>> send, List<Guid> ids, DateTimeOffset claim)
    {
        // The bare catch covers every exception, and throw rethrows it unchanged after the
        // release.
        try { return await send(); }
        catch { await UnclaimAsync(ids, claim); throw; }
    }

    /// <summary>
    /// Null means the message is usable. The 640-character limit applies to the template, before
    /// {name} and {link} are filled.
    /// </summary>
    private static Error? Validate(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return Error.Validation("Write the message first.");
        return message.Length <= 640
            ? null
            : Error.Validation("Keep the message under 640 characters.");
    }

    /// <summary>Fills {name} and {link}; the link carries the channel as its source so the sign-up
    /// that follows can be traced back to this message.</summary>
    private string Fill(string message, SignupLead lead, string channel)
    {
        // Trailing slashes are removed from the base before /register is added, so a base ending
        // in a slash does not produce a doubled slash.
        var link = _options.AppBaseUrl.TrimEnd('/') + "/register?utm_source=" + WebUtility.UrlEncode(channel)
            + "&utm_medium=followup&utm_campaign=signup_recovery";
        // The salutation is the first word of the cleaned name. A name CleanName refuses gives an
        // empty salutation.
        var first = CleanName(lead.FullName)?.Split(' ')[0] ?? string.Empty;
        if (first.Length > 24) first = string.Empty; // a whole business name is not a salutation
        // One pass of Replace closes the gap an empty {name} leaves. Example: Hello {name} welcome
        // becomes Hello welcome.
        return message.Replace("{name}", first)
            .Replace("{link}", link)
            .Replace("  ", " ")
            .Trim();
    }

    /// <summary>A person's name, kept or refused — never reworded.</summary>
    internal static string? CleanName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var sb = new StringBuilder(raw.Length);
        var space = false;
        var text = raw.Trim();
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // Runs of whitespace collapse to one space, and only when a character follows. Line
            // breaks skip this branch, fail the allowed test, and so refuse the name.
            if (char.IsWhiteSpace(c) && c != '\n' && c != '\r')
            {
                space = sb.Length > 0;
                continue;
            }
            var category = char.GetUnicodeCategory(c);
            // Letters, apostrophe, hyphen, dot and combining marks are allowed, so letters written
            // with combining marks survive. Anything else, such as a digit or @, refuses the whole
            // value.
            var allowed = char.IsLetter(c) || c == '\'' || c == '-' || c == '.'
                || category == UnicodeCategory.NonSpacingMark
                || category == UnicodeCategory.SpacingCombiningMark;
            if (!allowed) return null;
            if (space) { sb.Append(' '); space = false; }
            sb.Append(c);
        }
        var name = sb.ToString();
        // The length is checked after collapsing spaces. Example: J. R passes because a space
        // follows the dot, while ab.cd is refused by the loop below.
        if (name.Length is 0 or > 60) return null;
        // A dot between two letters means two words glued together; such a value is refused.
        for (var i = 1; i < name.Length - 1; i++)
            if (name[i] == '.' && char.IsLetter(name[i - 1]) && char.IsLetter(name[i + 1])) return null;
        return name;
    }

    private static string? NormalizeEmail(string? raw)
    {
        // Trimming and lower-casing make the same address typed differently land on one lead.
        var e = raw?.Trim().ToLowerInvariant();
        // A derived address is not a person's and must not merge two of them into one lead.
        if (string.IsNullOrEmpty(e) || e.Length > 256 || PhoneIdentity.IsDerivedEmail(e)) return null;
        var at = e.IndexOf('@');
        if (at <= 0 || e.LastIndexOf('.') <= at + 1 || e.Contains(' ') || e.EndsWith('.')) return null;
        return e;
    }

    private static string? Clip(string? value, int max)
    {
        var v = value?.Trim();
        // Example: "  abc  " with max 2 gives ab. A blank or null value gives null.
        return string.IsNullOrEmpty(v) ? null : (v.Length > max ? v[..max] : v);
    }

    /// <summary>
    /// ToDto leaves out UserAgent, LandingPage and LastMessage, and Paid comes from the caller.
    /// </summary>
    private static SignupLeadDto ToDto(SignupLead l, bool paid) =>
        new(l.Id, l.Phone, l.Email, l.FullName, l.Kind, l.Locale, l.Status,
            l.IpAddress, l.Country, l.City, l.Source, l.Medium, l.Campaign, l.ReferralCode,
            l.Visits, l.FirstSeenAtUtc, l.LastSeenAtUtc,
            l.RegisteredUserId, l.RegisteredAtUtc, paid,
            l.ContactCount, l.LastContactedAtUtc, l.LastChannel, l.Note);
}
