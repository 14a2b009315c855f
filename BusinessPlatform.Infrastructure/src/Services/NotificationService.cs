/*
 * Sends messages to parties by SMS, WhatsApp or e-mail, keeps the templates those messages are
 * built from, and writes a NotificationLog row for each send, operator hand-off and party e-mail.
 * The sending paths share the same steps: pick the recipient address for the channel
 * (ResolveAddress, NormalizeMsisdn), build a token dictionary from caller values, the party and
 * the shop (BuildTokens, ShopAsync), and substitute the {{tokens}} (Render). They then call a
 * transport, set the log's status from the outcome and save once. The shop identity is read at
 * most once per service instance and cached in _shop, so all messages from one instance carry the
 * same shop name and phone. Template create, update and seeding, per-party history and paged log
 * queries work directly on AppDbContext.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Email;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Channel-agnostic notification sender. It resolves a party's contact for the chosen channel,
/// renders a template's <c>{{tokens}}</c>, hands the message to the matching transport
/// (<see cref="INotificationSender"/>), and records every attempt in the notification log.
/// Bulk sends go through the sender in one batch so SMS/Email can reuse a connection.
/// </summary>
public sealed partial class NotificationService : INotificationService
{
    /// <summary>
    /// Every query and every log write in this class goes through this context, so one
    /// SaveChangesAsync persists whatever the method added or changed.
    /// </summary>
    private readonly AppDbContext _db;
    /// <summary>
    /// Transport for SendAsync and the bulk paths; its SendBatchAsync results are read by index
    /// against the messages passed in.
    /// </summary>
    private readonly INotificationSender _sender;
    /// <summary>
    /// Used only by EmailPartyAsync, which needs an attachment and an HTML body that the channel
    /// sender call does not take.
    /// </summary>
    private readonly IEmailSender _email;
    /// <summary>
    /// Turns the author ids stored on log rows into display names for the per-party history.
    /// </summary>
    private readonly IUserDirectory _directory;

    /// <summary>
    /// Country code that NormalizeMsisdn puts in front of a national number and also treats as
    /// "already international" when a number starts with it.
    /// </summary>
    private const string DefaultDialingCode = "880";

    public NotificationService(AppDbContext db, INotificationSender sender, IEmailSender email, IUserDirectory directory)
    {
        _db = db;
        _sender = sender;
        _email = email;
        _directory = directory;
    }

    /// <summary>
    /// Returns every template, active or not, ordered by name; it is a read-only query, so nothing
    /// is tracked.
    /// </summary>
    public async Task<IReadOnlyList<TemplateDto>> ListTemplatesAsync(CancellationToken ct) =>
        await _db.NotificationTemplates.AsNoTracking()
            .OrderBy(t => t.Name)
            .Select(t => new TemplateDto(t.Id, t.Name, t.Channel, t.Kind, t.Subject, t.Body, t.IsActive))
            .ToListAsync(ct);

    /// <summary>
    /// Name and body must not be blank; the name is trimmed but the body is stored exactly as
    /// given. No check is made for an existing template with the same name.
    /// </summary>
    public async Task<Result<TemplateDto>> CreateTemplateAsync(UpsertTemplate input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name)) return Error.Validation("Template name is required.");
        if (string.IsNullOrWhiteSpace(input.Body)) return Error.Validation("Template body is required.");

        var t = new NotificationTemplate
        {
            Name = input.Name.Trim(),
            Channel = input.Channel,
            Kind = input.Kind,
            Subject = input.Subject,
            Body = input.Body,
            IsActive = input.IsActive,
        };
        // The Id read back into the DTO below is the one the entity carries after
        // SaveChangesAsync.
        _db.NotificationTemplates.Add(t);
        await _db.SaveChangesAsync(ct);
        return Result.Success(new TemplateDto(t.Id, t.Name, t.Channel, t.Kind, t.Subject, t.Body, t.IsActive));
    }

    /// <summary>
    /// The template is looked up before the input is validated, so an unknown id returns NotFound
    /// even when the name or body is also blank.
    /// </summary>
    public async Task<Result<TemplateDto>> UpdateTemplateAsync(Guid id, UpsertTemplate input, CancellationToken ct)
    {
        var t = await _db.NotificationTemplates.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (t is null) return Error.NotFound("Template not found.");
        if (string.IsNullOrWhiteSpace(input.Name)) return Error.Validation("Template name is required.");
        if (string.IsNullOrWhiteSpace(input.Body)) return Error.Validation("Template body is required.");

        // Every field is overwritten from the input, including IsActive and a null Subject; a
        // partial update is not supported.
        t.Name = input.Name.Trim();
        t.Channel = input.Channel;
        t.Kind = input.Kind;
        t.Subject = input.Subject;
        t.Body = input.Body;
        t.IsActive = input.IsActive;
        await _db.SaveChangesAsync(ct);
        return Result.Success(new TemplateDto(t.Id, t.Name, t.Channel, t.Kind, t.Subject, t.Body, t.IsActive));
    }

    /// <summary>Stock messages, seeded when a template of the same name is missing.</summary>
    private static readonly (string Name, NotificationChannel Channel, NotificationKind Kind, string Body, string? Subject)[] DefaultTemplates =
    {
        // ── English, SMS ────────────────────────────────────────────────
        ("Payment due reminder", NotificationChannel.Sms, NotificationKind.Transactional,
            "{{shop}}: Dear {{name}}, your due is Tk {{balance}}. Please pay soon. Thank you.", null),
        ("Payment overdue notice", NotificationChannel.Sms, NotificationKind.Transactional,
            "{{shop}}: Dear {{name}}, Tk {{amount}} is overdue since {{date}}. Please clear it soon.", null),
        ("Payment received", NotificationChannel.Sms, NotificationKind.Transactional,
            "{{shop}}: Received Tk {{amount}} from you on {{date}}. Balance due Tk {{balance}}. Thank you.", null),
        ("Delivery ready", NotificationChannel.Sms, NotificationKind.Transactional,
            "{{shop}}: Dear {{name}}, your order is ready. Collect it or expect delivery on {{date}}.", null),
        ("Thank you for your purchase", NotificationChannel.Sms, NotificationKind.Transactional,
            "Thank you for shopping with {{shop}}, {{name}}. We look forward to serving you again.", null),
        // ── English, promotional ────────────────────────────────────────
        ("Special offer", NotificationChannel.Sms, NotificationKind.Marketing,
            "{{shop}} offer: {{offer}}. Valid till {{date}}. Visit us or call to order.", null),
        ("Festival greeting", NotificationChannel.Sms, NotificationKind.Marketing,
            "Festival greetings from {{shop}}, {{name}}. Wishing you and your family joy and prosperity.", null),
        // ── Bengali, SMS ────────────────────────────────────────────────
        ("বাকির রিমাইন্ডার", NotificationChannel.Sms, NotificationKind.Transactional,
            "{{shop}}: {{name}}, আপনার বাকি ৳{{balance}}। সুবিধামতো পরিশোধ করুন। ধন্যবাদ।", null),
        ("বকেয়া পরিশোধের অনুরোধ", NotificationChannel.Sms, NotificationKind.Transactional,
            "{{shop}}: {{name}}, {{date}} থেকে ৳{{amount}} বকেয়া আছে। দ্রুত পরিশোধ করুন।", null),
        ("টাকা পেয়েছি", NotificationChannel.Sms, NotificationKind.Transactional,
            "{{shop}}: {{date}} তারিখে আপনার ৳{{amount}} পেয়েছি। বাকি ৳{{balance}}। ধন্যবাদ।", null),
        ("অর্ডার প্রস্তুত", NotificationChannel.Sms, NotificationKind.Transactional,
            "{{shop}}: {{name}}, আপনার অর্ডার তৈরি। {{date}} তারিখে নিয়ে যান বা ডেলিভারি পাবেন।", null),
        ("কেনাকাটার জন্য ধন্যবাদ", NotificationChannel.Sms, NotificationKind.Transactional,
            "{{shop}} থেকে কেনাকাটার জন্য ধন্যবাদ, {{name}}। আবার আসবেন।", null),
        // ── Bengali, promotional ────────────────────────────────────────
        ("বিশেষ অফার", NotificationChannel.Sms, NotificationKind.Marketing,
            "{{shop}} অফার: {{offer}}। {{date}} পর্যন্ত। দোকানে আসুন বা ফোনে অর্ডার দিন।", null),
        ("উৎসবের শুভেচ্ছা", NotificationChannel.Sms, NotificationKind.Marketing,
            "{{shop}}-এর পক্ষ থেকে {{name}}, আপনাকে ও আপনার পরিবারকে উৎসবের শুভেচ্ছা।", null),
        // ── WhatsApp ────────────────────────────────────────────────────
        ("WhatsApp: due reminder", NotificationChannel.WhatsApp, NotificationKind.Transactional,
            "Dear {{name}},\nYour balance with {{shop}} is Tk {{balance}}. Please pay when convenient. The statement is attached.\nThank you.\n— {{shop}}, {{shopPhone}}", null),
        ("WhatsApp: বাকির রিমাইন্ডার", NotificationChannel.WhatsApp, NotificationKind.Transactional,
            "প্রিয় {{name}},\n{{shop}}-এ আপনার বাকি ৳{{balance}}। সুবিধামতো পরিশোধ করুন। হিসাবের বিবরণী সংযুক্ত করা হলো।\nধন্যবাদ।\n— {{shop}}, {{shopPhone}}", null),
        // ── E-mail ──────────────────────────────────────────────────────
        ("Email: account statement", NotificationChannel.Email, NotificationKind.Transactional,
            "Dear {{name}},\n\nPlease find attached your account statement with {{shop}}. Your current balance is Tk {{balance}}.\n\nIf anything looks wrong, reply to this e-mail or call us on {{shopPhone}}.\n\nThank you,\n{{shop}}", "{{shop}}: your account statement"),
        ("ইমেইল: হিসাবের বিবরণী", NotificationChannel.Email, NotificationKind.Transactional,
            "প্রিয় {{name}},\n\n{{shop}}-এর সাথে আপনার হিসাবের বিবরণী সংযুক্ত করা হলো। বর্তমান বাকি ৳{{balance}}।\n\nকোনো ভুল চোখে পড়লে এই ইমেইলের উত্তর দিন অথবা {{shopPhone}} নম্বরে ফোন করুন।\n\nধন্যবাদ,\n{{shop}}", "{{shop}}: আপনার হিসাবের বিবরণী"),
    };

    /// <summary>
    /// Adds each entry from DefaultTemplates whose name is not already in use and returns how many
    /// were added. Existing templates are never changed, so a user-edited template under a stock
    /// name survives a reseed.
    /// </summary>
    public async Task<Result<int>> SeedDefaultTemplatesAsync(CancellationToken ct)
    {
        // Names are compared ignoring case, so "payment due reminder" already present blocks the
        // stock "Payment due reminder".
        var have = (await _db.NotificationTemplates.Select(t => t.Name).ToListAsync(ct))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // IsActive is not set here, so seeded templates take whatever default the entity gives it.
        var missing = DefaultTemplates.Where(d => !have.Contains(d.Name)).Select(d => new NotificationTemplate
        {
            Name = d.Name, Channel = d.Channel, Kind = d.Kind, Body = d.Body, Subject = d.Subject,
        }).ToList();

        // Returning early skips a pointless save and makes a repeat run report 0.
        if (missing.Count == 0) return Result.Success(0);
        _db.NotificationTemplates.AddRange(missing);
        await _db.SaveChangesAsync(ct);
        return Result.Success(missing.Count);
    }

    /// <summary>
    /// Sends one message. The body comes from a template when TemplateId is set, otherwise from
    /// input.Body. The address comes from input.ToAddress or from the party. The result is logged
    /// as Sent or Failed and returned.
    /// </summary>
    public async Task<Result<NotificationLogDto>> SendAsync(SendNotification input, CancellationToken ct)
    {
        // ── Resolve the body: a template renders {{tokens}}; a custom body is sent as-is ──
        var kind = NotificationKind.Transactional;
        // A caller subject is kept even when a template is used; the template subject only fills
        // in when the caller gave none.
        string? subject = input.Subject;
        var body = input.Body;

        // With a template, the template body replaces input.Body entirely and the template's Kind
        // replaces the Transactional default.
        if (input.TemplateId is { } tid)
        {
            var tpl = await _db.NotificationTemplates.AsNoTracking().FirstOrDefaultAsync(t => t.Id == tid, ct);
            // An unknown template is a validation error here rather than NotFound, matching how
            // the bulk paths report it.
            if (tpl is null) return Error.Validation("Template not found.");

            kind = tpl.Kind;
            subject ??= tpl.Subject;
            body = tpl.Body;
        }

        // Reached with a blank body either when no template and no body were given, or when the
        // chosen template's body is blank.
        if (string.IsNullOrWhiteSpace(body))
            return Error.Validation("Nothing to send: provide a template or a body.");

        // ── Resolve the party and its contact address for the chosen channel ──
        Party? party = null;
        // The party is optional; without one, ResolveAddress returns null and the caller must
        // supply ToAddress, and the party tokens (name, phone, balance) are not filled in.
        if (input.PartyId is { } pid)
        {
            party = await _db.Parties.AsNoTracking().FirstOrDefaultAsync(p => p.Id == pid, ct);
            if (party is null) return Error.Validation("Party not found.");
        }

        // A caller-supplied address (e.g. a reminder to this party's mobile) wins over the party's
        // primary one. Mobiles are normalized to E.164-without-'+' so every phone is sent the same way.
        var to = input.ToAddress ?? ResolveAddress(input.Channel, party);
        // ResolveAddress has already normalized party numbers, and normalizing again leaves them
        // unchanged; this line matters for a caller-supplied ToAddress.
        if (input.Channel is NotificationChannel.Sms or NotificationChannel.WhatsApp) to = NormalizeMsisdn(to);
        if (string.IsNullOrWhiteSpace(to))
            return Error.Validation("No recipient address for the selected channel.");

        // The shop identity (users name the shop "company") backs the shop/shopPhone tokens, so a
        // template or a schedule can say where the message came from without hard-coding the brand.
        var shop = await ShopAsync(ct);
        // Caller tokens win over party and shop tokens because BuildTokens copies them first and
        // adds built-ins with TryAdd.
        var tokens = BuildTokens(input.Tokens, party, shop);
        var rendered = Render(body, tokens);
        // The subject is rendered with the same tokens, so "{{shop}}: your account statement" gets
        // the shop name too.
        var renderedSubject = subject is null ? null : Render(subject, tokens);

        // ── Log first (Pending), then send, then settle the log against the result ──
        var log = new NotificationLog
        {
            Channel = input.Channel,
            Kind = kind,
            PartyId = party?.Id,
            TemplateId = input.TemplateId,
            ToAddress = to,
            Subject = renderedSubject,
            Body = rendered,
            Status = NotificationStatus.Pending,
        };
        // The log is only added to the context here; it reaches the database in the single
        // SaveChangesAsync after the send, with its final status already set.
        _db.NotificationLogs.Add(log);

        // An e-mail sent through this path flows through the same mail account as a campaign blast — tag
        // the entries so a notification and its SMTP session are separate, attributable concerns per send.
        using var emailTag = EmailLogScope.Begin(EmailLogSource.Business, "notification", _db.CurrentBusinessId);
        // If this call throws rather than returning a failed result, the save below is not reached
        // and no log row is written.
        var result = await _sender.SendAsync(input.Channel, to, renderedSubject, rendered, ct);
        if (result.Success)
        {
            log.Status = NotificationStatus.Sent;
            log.ProviderMessageId = result.ProviderMessageId;
            log.SentAtUtc = DateTimeOffset.UtcNow;
            // Credits are recorded only for a successful send; a failed log keeps the entity
            // default.
            log.Credits = result.Credits;
        }
        else
        {
            log.Status = NotificationStatus.Failed;
            log.ErrorMessage = result.Error;
        }
        // The log is saved in both outcomes, so a failed attempt still shows up in the history
        // with its error message.
        await _db.SaveChangesAsync(ct);
        // A failure is returned as a validation error carrying the transport's message, or a
        // generic one when the transport gave none, even though the Failed log row has been saved.
        return result.Success
            ? Result.Success(ToDto(log))
            : Error.Validation(result.Error ?? "The message could not be sent.");
    }

    /// <summary>
    /// Bulk send from a stored template; the template's Kind and Subject are used, and no extra
    /// tokens are passed, so only party and shop tokens are rendered.
    /// </summary>
    public async Task<Result<BulkSendResult>> SendBulkAsync(NotificationChannel channel, Guid templateId,
        IReadOnlyList<Guid> partyIds, Guid? campaignId, CancellationToken ct)
    {
        var tpl = await _db.NotificationTemplates.AsNoTracking().FirstOrDefaultAsync(t => t.Id == templateId, ct);
        // Checked before any party is loaded, so a bad template id costs one query.
        if (tpl is null) return Error.Validation("Template not found.");
        if (string.IsNullOrWhiteSpace(tpl.Body)) return Error.Validation("The template has no message body.");

        return await SendBulkCoreAsync(channel, templateId, tpl.Kind, tpl.Body, tpl.Subject,
            partyIds, campaignId, extraTokens: null, ct);
    }

    /// <summary>
    /// Bulk send of a free-text body with no template and no subject. extraTokens are shared by all
    /// recipients and override the built-in tokens of the same name.
    /// </summary>
    public async Task<Result<BulkSendResult>> SendBulkBodyAsync(NotificationChannel channel, NotificationKind kind,
        string body, IReadOnlyList<Guid> partyIds, IReadOnlyDictionary<string, string>? extraTokens, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(body)) return Error.Validation("Nothing to send: the message is empty.");

        return await SendBulkCoreAsync(channel, templateId: null, kind, body, templateSubject: null,
            partyIds, campaignId: null, extraTokens, ct);
    }

    /// <summary>
    /// One bulk send. The message body is rendered per party; the transport opens a single
    /// session for the whole batch; and every recipient is logged in one save afterwards instead of
    /// a round-trip each. A party with no address for the channel is skipped.
    /// </summary>
    private async Task<Result<BulkSendResult>> SendBulkCoreAsync(NotificationChannel channel, Guid? templateId,
        NotificationKind kind, string templateBody, string? templateSubject, IReadOnlyList<Guid> partyIds,
        Guid? campaignId, IReadOnlyDictionary<string, string>? extraTokens, CancellationToken ct)
    {
        // An empty id list returns all-zero counts without touching the database or the transport.
        if (partyIds.Count == 0)
            return Result.Success(new BulkSendResult(0, 0, 0, 0, new Dictionary<Guid, Guid>(), Array.Empty<Guid>(), null));

        // Ids with no matching party drop out here and are counted neither as skipped nor as
        // failed; an id repeated in partyIds still yields the party only once.
        var parties = await _db.Parties.AsNoTracking()
            .Where(p => partyIds.Contains(p.Id))
            .ToListAsync(ct);

        // The shop identity is fetched once and reused for every message, so a send to thousands of
        // parties does not multiply the lookups.
        var shop = await ShopAsync(ct);

        // outbound and recipients are filled in lockstep, so index i in one matches index i in the
        // other and in the batch results.
        var outbound = new List<OutboundMessage>(parties.Count);
        var recipients = new List<(Party Party, string To, string Body, string? Subject)>(parties.Count);
        var skipped = 0;

        foreach (var party in parties)
        {
            var to = ResolveAddress(channel, party);
            // A party with no address for the channel is counted as skipped and gets no log row.
            if (string.IsNullOrWhiteSpace(to)) { skipped++; continue; }

            // Tokens are rebuilt per party so that {{name}} and {{balance}} reflect each
            // recipient, while the shop values stay the same.
            var tokens = BuildTokens(extraTokens, party, shop);
            var body = Render(templateBody, tokens);
            var subject = templateSubject is null ? null : Render(templateSubject, tokens);

            outbound.Add(new OutboundMessage(to, subject, body));
            recipients.Add((party, to, body, subject));
        }

        // If every party was skipped, the transport is not called and only the skipped count is
        // reported.
        if (outbound.Count == 0)
            return Result.Success(new BulkSendResult(0, 0, skipped, 0, new Dictionary<Guid, Guid>(), Array.Empty<Guid>(), null));

        // Disposed at the end of the method, so the tag covers both the batch send and the log
        // save.
        using var emailTag = EmailLogScope.Begin(EmailLogSource.Business, "notification", _db.CurrentBusinessId);
        // One call for the whole batch; the result list is expected to have one entry per outbound
        // message, in the same order.
        var results = await _sender.SendBatchAsync(channel, outbound, ct);

        // Taken once, so every successful row in this batch gets the same SentAtUtc.
        var now = DateTimeOffset.UtcNow;
        var logs = new List<NotificationLog>(recipients.Count);
        var logIdByParty = new Dictionary<Guid, Guid>(recipients.Count);
        var failedParties = new List<Guid>();
        var sent = 0;
        var credits = 0;

        for (var i = 0; i < recipients.Count; i++)
        {
            var (party, to, body, subject) = recipients[i];
            // Relies on the index alignment set up above; a mismatch would attach a result to the
            // wrong party.
            var res = results[i];

            var log = new NotificationLog
            {
                Channel = channel,
                Kind = kind,
                PartyId = party.Id,
                TemplateId = templateId,
                CampaignId = campaignId,
                ToAddress = to,
                Subject = subject,
                Body = body,
                Status = res.Success ? NotificationStatus.Sent : NotificationStatus.Failed,
                ProviderMessageId = res.ProviderMessageId,
                ErrorMessage = res.Error,
                SentAtUtc = res.Success ? now : null,
                Credits = res.Success ? res.Credits : 0,
            };
            logs.Add(log);
            // Keyed by party, so a caller can link each party to its log row (for example for a
            // campaign). log.Id is read before the save.
            logIdByParty[party.Id] = log.Id;

            if (res.Success)
            {
                sent++;
                // Only successful sends add to the credit total; for example, results with credits
                // 1, 2 and a failure give credits 3 and sent 2.
                credits += res.Credits;
            }
            else
            {
                failedParties.Add(party.Id);
            }
        }

        // All rows go in with one save instead of one round-trip per recipient.
        _db.NotificationLogs.AddRange(logs);
        await _db.SaveChangesAsync(ct);

        // Takes the error of the first failed result in batch order, as a sample message for the
        // caller.
        var lastError = results.FirstOrDefault(r => !r.Success).Error;
        // Failed is derived as recipients minus sent: 10 addressed parties with 7 successes report
        // 3 failed, plus the separate skipped count.
        return Result.Success(new BulkSendResult(sent, recipients.Count - sent, skipped, credits,
            logIdByParty, failedParties, lastError));
    }

    // ── Person-wise message history ──────────────────────────────────────

    public async Task<Result<PagedResult<PartyMessageDto>>> PartyMessagesAsync(Guid partyId,
        PageRequest page, CancellationToken ct)
    {
        // Checked first so an unknown party returns NotFound instead of an empty page.
        if (!await _db.Parties.AnyAsync(p => p.Id == partyId, ct))
            return Error.NotFound("Party not found.");

        var q = _db.NotificationLogs.AsNoTracking().Where(l => l.PartyId == partyId);
        var total = await q.CountAsync(ct);
        // The Id tie-break gives rows with the same CreatedAtUtc a fixed order, so they do not
        // shift between pages.
        var rows = await q
            .OrderByDescending(l => l.CreatedAtUtc).ThenByDescending(l => l.Id)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .ToListAsync(ct);

        // Only non-empty author ids are looked up; a row with Guid.Empty gets no name, and the
        // last DTO argument is true exactly for those rows.
        var authors = rows.Select(r => r.CreatedByUserId).Where(id => id != Guid.Empty).Distinct().ToList();
        // Skips the directory call entirely when no row on the page has an author.
        var names = authors.Count == 0
            ? (IReadOnlyDictionary<Guid, string>)new Dictionary<Guid, string>()
            : await _directory.GetDisplayNamesAsync(authors, ct);

        return Result.Success(new PagedResult<PartyMessageDto>(
            rows.Select(l => new PartyMessageDto(
                l.Id, l.Channel, l.Kind, l.ToAddress, l.Subject, l.Body, l.Status, l.ErrorMessage,
                l.AttachmentName, l.Credits, l.CreatedAtUtc,
                names.GetValueOrDefault(l.CreatedByUserId), l.CreatedByUserId == Guid.Empty)).ToList(),
            total, page.NormalizedPage, page.NormalizedSize));
    }

    /// <summary>
    /// Records a WhatsApp message that the operator sent outside the system; nothing is sent from
    /// here, only a log row is written.
    /// </summary>
    public async Task<Result<NotificationLogDto>> RecordHandoffAsync(Guid partyId, RecordHandoff input, CancellationToken ct)
    {
        // Any other channel is rejected, since only WhatsApp has a hand-off status.
        if (input.Channel != NotificationChannel.WhatsApp)
            return Error.Validation("Only WhatsApp messages are handed off.");
        if (string.IsNullOrWhiteSpace(input.Body)) return Error.Validation("The message is empty.");

        var party = await _db.Parties.AsNoTracking().FirstOrDefaultAsync(p => p.Id == partyId, ct);
        if (party is null) return Error.NotFound("Party not found.");

        // The address always comes from the party's WhatsApp number or phone; there is no caller
        // override on this path.
        var to = ResolveAddress(NotificationChannel.WhatsApp, party);
        if (string.IsNullOrWhiteSpace(to)) return Error.Validation("This party has no phone number.");

        var log = new NotificationLog
        {
            Channel = NotificationChannel.WhatsApp,
            Kind = NotificationKind.Transactional,
            PartyId = party.Id,
            ToAddress = to,
            Body = Cut(input.Body.Trim(), 4000),
            // HandedOff is the "the operator sent this themselves" status — it is never retried.
            Status = NotificationStatus.HandedOff,
            SentAtUtc = DateTimeOffset.UtcNow,
            AttachmentName = Cut(input.AttachmentName?.Trim(), 200),
        };
        // Saved straight away with status HandedOff and SentAtUtc set, since there is no send
        // whose outcome to wait for.
        _db.NotificationLogs.Add(log);
        await _db.SaveChangesAsync(ct);
        return Result.Success(ToDto(log));
    }

    /// <summary>
    /// E-mails a party directly through the mail sender, with an optional PDF attachment. It
    /// renders party and shop tokens into the body and subject and logs the attempt.
    /// </summary>
    public async Task<Result<NotificationLogDto>> EmailPartyAsync(Guid partyId, EmailParty input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Body)) return Error.Validation("The message is empty.");
        // 4 * 1024 * 1024 is 4,194,304 bytes; a larger file is rejected before the PDF check or
        // any database access.
        if (input.Attachment is { Length: > 4 * 1024 * 1024 })
            return Error.Validation("The PDF is too large to e-mail (4 MB at most).");
        // A PDF starts with the bytes "%PDF", so any attachment shorter than 5 bytes or with
        // another start is refused.
        if (input.Attachment is { } isPdf && (isPdf.Length < 5 || isPdf[0] != '%' || isPdf[1] != 'P' || isPdf[2] != 'D' || isPdf[3] != 'F'))
            return Error.Validation("The attachment is not a PDF.");

        var party = await _db.Parties.AsNoTracking().FirstOrDefaultAsync(p => p.Id == partyId, ct);
        if (party is null) return Error.NotFound("Party not found.");

        // A caller address overrides the party's e-mail; either one is trimmed and must at least
        // contain '@'.
        var to = (input.ToAddress ?? party.Email)?.Trim();
        if (string.IsNullOrWhiteSpace(to) || !to.Contains('@'))
            return Error.Validation("No e-mail address for this party.");

        // The party and shop tokens, without caller-supplied extras.
        var shop = await ShopAsync(ct);
        // Passing null for the supplied tokens means the caller cannot override name, balance or
        // shop here.
        var tokens = BuildTokens(null, party, shop);
        var body = Render(input.Body.Trim(), tokens);
        // A missing subject is rendered as an empty string and then handed to SubjectFor together
        // with the body.
        var subject = Render(input.Subject ?? "", tokens);
        subject = FallbackNotificationSender.SubjectFor(subject, body);

        // A file name is only produced when there is an attachment, and SafeFileName always
        // returns one, so the fileName! below is non-null whenever it is used.
        var fileName = input.Attachment is null ? null : SafeFileName(input.AttachmentName);
        // The log keeps copies cut to column-sized lengths (256, 300, 4000), while the e-mail
        // itself is sent with the full address, subject and body.
        var log = new NotificationLog
        {
            Channel = NotificationChannel.Email,
            Kind = NotificationKind.Transactional,
            PartyId = party.Id,
            ToAddress = Cut(to, 256),
            Subject = Cut(subject, 300),
            Body = Cut(body, 4000),
            Status = NotificationStatus.Pending,
            AttachmentName = fileName,
        };
        _db.NotificationLogs.Add(log);

        // Tagged as "document" rather than "notification", so mail-log entries from this path can
        // be told apart from the channel sends.
        using var emailTag = EmailLogScope.Begin(EmailLogSource.Business, "document", _db.CurrentBusinessId);
        // The body goes out as both plain text and HTML; the attachment is sent as application/pdf
        // under the cleaned file name.
        var sent = await _email.SendAsync(new EmailMessage
        {
            To = new EmailAddress(to, party.Name),
            Subject = subject,
            HtmlBody = FallbackNotificationSender.Html(body),
            TextBody = body,
            Attachments = input.Attachment is null
                ? null
                : [new EmailAttachment(fileName!, "application/pdf", input.Attachment)],
        }, ct);

        // The mail sender returns only a boolean, so a failure is logged with a fixed message
        // rather than a provider error.
        log.Status = sent ? NotificationStatus.Sent : NotificationStatus.Failed;
        log.SentAtUtc = sent ? DateTimeOffset.UtcNow : null;
        log.ErrorMessage = sent ? null : "The e-mail could not be sent. Check the mail settings and try again.";
        // Saved in both outcomes, like SendAsync, so a failed e-mail still appears in the party's
        // history.
        await _db.SaveChangesAsync(ct);

        return sent
            ? Result.Success(ToDto(log))
            : Error.Validation(log.ErrorMessage!);
    }

    /// <summary>A file name safe to hand to a mail server and to write to disk elsewhere (chat forward).</summary>
    private static string SafeFileName(string? name)
    {
        // Control characters and path separators would break the e-mail and any file later written from the log.
        var s = new string((name ?? "").Where(c => !char.IsControl(c) && c is not ('/' or '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|')).ToArray()).Trim();
        // A name that is null, blank or made only of stripped characters becomes "statement", and
        // then "statement.pdf" below.
        if (s.Length == 0) s = "statement";
        // The check ignores case, so "Stmt.PDF" is kept as is, while "May/June: stmt" becomes
        // "MayJune stmt" and then "MayJune stmt.pdf".
        if (!s.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) s += ".pdf";
        // The result is limited to 200 characters, the same limit used for AttachmentName in
        // RecordHandoffAsync.
        return Cut(s, 200)!;
    }

    /// <summary>
    /// Keeps the first max characters: Cut("abcdef", 4) gives "abcd", and null or a short string is
    /// returned unchanged.
    /// </summary>
    private static string? Cut(string? s, int max) => s is null || s.Length <= max ? s : s[..max];

    /// <summary>
    /// Two count queries over all log rows: the total, and those with status Failed.
    /// </summary>
    public async Task<NotificationLogSummaryDto> LogSummaryAsync(CancellationToken ct)
    {
        var q = _db.NotificationLogs.AsNoTracking();
        var total = await q.CountAsync(ct);
        // Only Failed rows count here; Pending and HandedOff rows are in the total but not in this
        // count.
        var failed = await q.CountAsync(l => l.Status == NotificationStatus.Failed, ct);
        return new NotificationLogSummaryDto(total, failed);
    }

    /// <summary>
    /// Newest rows first, with paging from PageRequest's Skip and NormalizedSize; the total is
    /// counted before paging.
    /// </summary>
    public async Task<PagedResult<NotificationLogDto>> ListLogsAsync(PageRequest page, CancellationToken ct)
    {
        var q = _db.NotificationLogs.AsNoTracking();
        var total = await q.CountAsync(ct);
        var rows = await q.OrderByDescending(l => l.CreatedAtUtc)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .Select(l => ToDto(l))
            .ToListAsync(ct);
        return new PagedResult<NotificationLogDto>(rows, total, page.NormalizedPage, page.NormalizedSize);
    }

    // ── Contact resolution ───────────────────────────────────────────────

    /// <summary>
    /// Picks the contact to deliver to for a channel: SMS uses the party's phone, WhatsApp prefers the
    /// dedicated WhatsApp number (falling back to the phone), Email uses the e-mail.
    /// </summary>
    internal static string? ResolveAddress(NotificationChannel channel, Party? party) => channel switch
    {
        NotificationChannel.Sms => NormalizeMsisdn(party?.Phone),
        NotificationChannel.WhatsApp => NormalizeMsisdn(party?.WhatsApp ?? party?.Phone),
        NotificationChannel.Email => party?.Email,
        _ => null,
    };

    /// <summary>
    /// Normalizes a stored phone number to the gateway's dialing format: country code plus national
    /// number, digits only, no plus or leading zeros. The country code comes from
    /// <paramref name="countryCode"/>.
    /// "+880 1711-222333" → "8801711222333"; "01711222333" → "8801711222333"; an unrecognized shape is
    /// left for the gateway to judge.
    /// </summary>
    internal static string NormalizeMsisdn(string? raw, string countryCode = DefaultDialingCode)
    {
        // Null or blank input comes back unchanged; callers then treat it as "no address" through
        // their IsNullOrWhiteSpace checks.
        if (string.IsNullOrWhiteSpace(raw)) return raw!;

        // Keeps only digits, so "+880 1711-222333" becomes "8801711222333" before the prefix rules
        // are applied.
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        // Text with no digits at all is returned as given, for the gateway to reject.
        if (digits.Length == 0) return raw;

        // An international "00" prefix is dropped first, so "008801711222333" is then matched by
        // the country-code rule.
        if (digits.StartsWith("00", StringComparison.Ordinal)) digits = digits[2..];
        // A number that already starts with the country code is taken as complete; applying the
        // function a second time changes nothing.
        if (digits.StartsWith(countryCode, StringComparison.Ordinal)) return digits;
        // A leading trunk zero is swapped for the country code: "01711222333" becomes countryCode
        // + "1711222333".
        if (digits.StartsWith('0')) return countryCode + digits[1..];
        // Any other digit string just gets the country code in front, for example "1711222333"
        // becomes countryCode + "1711222333".
        return countryCode + digits;
    }

    // ── Template rendering ───────────────────────────────────────────────

    /// <summary>
    /// Fallback when a template names sender tokens but the caller did not supply them: the shop
    /// identity, read from the Business the user records as their company. Memoised for the
    /// service's short lifetime so a bulk send reads it once.
    /// </summary>
    private readonly record struct ShopBrand(string Name, string Phone);

    /// <summary>
    /// Null until ShopAsync first runs; after that this instance reuses the same values, so a later
    /// change to the business record is not seen by it.
    /// </summary>
    private ShopBrand? _shop;

    private async Task<ShopBrand> ShopAsync(CancellationToken ct)
    {
        if (_shop is { } hit) return hit;

        // Reads only the current business, taken from the context's CurrentBusinessId.
        var business = await _db.Businesses.AsNoTracking()
            .Where(b => b.Id == _db.CurrentBusinessId)
            .Select(b => new { b.Name, b.LegalName, b.Phone })
            .FirstOrDefaultAsync(ct);

        // Name is preferred, LegalName is the fallback, and an empty string is used when both are
        // null or no business row exists; both values are trimmed.
        var shop = new ShopBrand((business?.Name ?? business?.LegalName ?? "").Trim(), (business?.Phone ?? "").Trim());
        _shop = shop;
        return shop;
    }

    /// <summary>
    /// Builds a case-insensitive dictionary. Caller values are copied first, and party and shop
    /// values are added only for keys not already present, so a caller can override any built-in
    /// token.
    /// </summary>
    private static Dictionary<string, string> BuildTokens(
        IReadOnlyDictionary<string, string>? supplied, Party? party, ShopBrand shop)
    {
        var tokens = supplied is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(supplied, StringComparer.OrdinalIgnoreCase);

        // Party tokens are filled in unless the caller already supplied them.
        if (party is not null)
        {
            // TryAdd leaves a caller-supplied "name" in place; the party's own name is used only
            // when none was given.
            tokens.TryAdd("name", party.Name);
            // A party without a phone renders {{phone}} as an empty string rather than leaving the
            // token in the text.
            tokens.TryAdd("phone", party.Phone ?? "");
            // The "0.##" format drops trailing zeros: a balance of 1250.50 renders as "1250.5" and
            // 1250.00 as "1250".
            tokens.TryAdd("balance", party.Balance.ToString("0.##"));
        }

        // Shop tokens come from the business record unless the caller supplied them — so a template,
        // a schedule, or a marketing campaign can name the shop and its phone without the caller
        // threading them in each time.
        tokens.TryAdd("shop", shop.Name);
        // "store" and "business" are aliases of "shop", so templates using any of the three get
        // the same name.
        tokens.TryAdd("store", shop.Name);
        tokens.TryAdd("business", shop.Name);
        // Empty when the business has no phone, so {{shopPhone}} disappears rather than staying in
        // the text.
        tokens.TryAdd("shopPhone", shop.Phone);
        return tokens;
    }

    /// <summary>A message rendered for one party against one shop. Exposed so a caller can preview the rendered text.</summary>
    /// <param name="extraTokens">Per-render values ({{statementUrl}}); win over every built-in, including a party
    /// attribute that happens to share the name.</param>
    internal static string RenderFor(string template, Party? party, string shopName, string shopPhone,
        IReadOnlyDictionary<string, string>? extraTokens)
        => Render(template, BuildTokens(extraTokens, party, new ShopBrand(shopName, shopPhone)));

    /// <summary>
    /// Each {{token}} whose key is in the dictionary is replaced with its value, matching keys
    /// without regard to case, so "{{ Name }}" uses "name". An unknown token such as {{offer}},
    /// when no value is supplied, stays in the text verbatim.
    /// </summary>
    private static string Render(string template, IReadOnlyDictionary<string, string> tokens) =>
        TokenPattern().Replace(template, m =>
            tokens.TryGetValue(m.Groups[1].Value.Trim(), out var value) ? value : m.Value);

    /// <summary>
    /// A token name is one or more word characters or dots, with optional spaces inside the braces,
    /// so "{{ shop }}" and "{{a.b}}" match but "{{shop-name}}" does not.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\{\{\s*([\w.]+)\s*\}\}")]
    private static partial System.Text.RegularExpressions.Regex TokenPattern();

    /// <summary>
    /// Maps a log row to the DTO returned by the send, hand-off, e-mail and list methods; it
    /// carries no error message, attachment name or credits.
    /// </summary>
    private static NotificationLogDto ToDto(NotificationLog l) => new(
        l.Id, l.Channel, l.Kind, l.PartyId, l.ToAddress, l.Subject, l.Body, l.Status, l.ProviderMessageId, l.SentAtUtc);
}
