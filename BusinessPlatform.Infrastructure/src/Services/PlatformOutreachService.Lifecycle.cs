/*
 * Queues one lifecycle marketing message per due account in a single round and returns how many
 * were queued. Signals are loaded, and each account gets a channel and a candidate step. The
 * candidates are then checked against the account's send history: quiet periods, repeat rules, SMS
 * caps and the daily marketing cap. Messages that pass are rendered in the account's language, and
 * the whole round is saved together under one new batch id.
 */
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Accounts;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Email;
using BusinessPlatform.Sms;

namespace BusinessPlatform.Infrastructure.Services;

// The storefront's own lifecycle marketing round. Every account whose lifecycle step is due gets
// one note, by email or, on a verified number, by SMS. The round sits behind the automation
// switches, the per-step repeat rules, the SMS caps and the daily marketing cap. All sends of one
// round are queued together under a single batch id.
public sealed partial class PlatformOutreachService : IPlatformOutreachService
{
    public async Task<int> RunLifecycleAsync(DateTimeOffset now, CancellationToken ct)
    {
        var switches = await OutreachSwitches.LoadAsync(_db, ct);
        // A channel is live only when its service is configured and its lifecycle switch is on;
        // with neither live, nothing is loaded and the round returns 0.
        var emailOn = _email.IsConfigured && switches.LifecycleEmail;
        var smsOn = _sms.IsConfigured && switches.LifecycleSms;
        if (!emailOn && !smsOn) return 0;

        var signals = await LoadSignalsAsync(ct);
        // The hour is taken in the platform clock's offset, not in the offset of `now`, before it
        // is passed to the step rules.
        var bdHour = now.ToOffset(PlatformClock.Offset).Hour;

        // An SMS only goes to a verified number; an account reachable on neither channel is dropped.
        var verified = await MarketingPhones.VerifiedAsync(_db, signals.Select(s => s.OwnerUserId).ToList(), ct);
        // Email wins whenever it is live and the address is real; SMS is the fallback. Only the
        // 600 most recently active candidates are kept.
        var sends = signals
            .Select(s => (Signal: s,
                Channel: emailOn && RealEmail(s.Email)
                    ? OutreachChannel.Email
                    : smsOn && verified.Contains(s.OwnerUserId) ? OutreachChannel.Sms : (OutreachChannel?)null,
                Step: LifecycleStep(s, now, bdHour, true)))
            .Where(x => x.Channel is not null && x.Step is not null)
            .OrderByDescending(x => x.Signal.LastActivityAt)
            .Take(600)
            .ToList();
        if (sends.Count == 0) return 0;

        // Every rule below runs on in-memory lookups built from these ids, so the database is
        // queried a fixed number of times per round.
        var ids = sends.Select(s => s.Signal.OwnerUserId).ToList();

        // Everything already sent to these accounts, whatever segment it was sent under.
        var recent = await _db.OutreachMessages.AsNoTracking()
            .Where(m => ids.Contains(m.RecipientUserId) && m.Status != OutreachStatus.Failed)
            .GroupBy(m => new { m.RecipientUserId, m.TemplateKey, m.Segment, m.Channel })
            .Select(g => new { g.Key.RecipientUserId, g.Key.TemplateKey, g.Key.Segment, g.Key.Channel, Count = g.Count(), Last = g.Max(m => m.CreatedAtUtc) })
            .ToListAsync(ct);

        // Holds the latest send per account and template. Failed rows were excluded above, so a
        // failed send never blocks a retry.
        var templateSent = recent
            .GroupBy(r => (r.RecipientUserId, r.TemplateKey))
            .ToDictionary(g => g.Key, g => g.Max(r => r.Last));

        // A ladder step is keyed by its segment and tier, so the same tier is never sent twice.
        var segmentSent = recent
            .Where(r => r.Segment is not null)
            .GroupBy(r => (r.RecipientUserId, r.Segment!))
            .ToDictionary(g => g.Key, g => g.Max(r => r.Last));

        // Holds the latest send of any kind per account, which the quiet-period check uses.
        var lastSent = recent
            .GroupBy(r => r.RecipientUserId)
            .ToDictionary(g => g.Key, g => g.Max(r => r.Last));

        var recentSms = recent.Where(r => r.Channel == OutreachChannel.Sms).ToList();
        // These counts feed the SMS caps below: five per 30 days for ladder steps and three per 7
        // days otherwise.
        var smsThisWeek = recentSms
            .Where(r => r.Last >= PlatformClock.Now.AddDays(-7))
            .GroupBy(r => r.RecipientUserId)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.Count));
        var smsThisMonth = recentSms
            .Where(r => r.Last >= PlatformClock.Now.AddDays(-30))
            .GroupBy(r => r.RecipientUserId)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.Count));

        // A missing profile yields the default locale from GetValueOrDefault, which LanguageOf
        // then maps.
        var languages = await _db.AccountProfiles.AsNoTracking()
            .Where(p => ids.Contains(p.UserId))
            .Select(p => new { p.UserId, p.PreferredLocale })
            .ToDictionaryAsync(p => p.UserId, p => p.PreferredLocale, ct);

        var cap = await MarketingCap.LoadAsync(_db, ct);
        // Holds this round's starting per-account counts against the daily cap; the loop
        // increments them as messages are queued.
        var cappedToday = await MarketingCap.TodayAsync(_db, ids, now, ct);

        var due = new List<OutreachMessage>();
        foreach (var (signal, ch, candidate) in sends)
        {
            var step = candidate;

            // Once the welcome help has gone out, the account moves on to its next step.
            if (step!.Value.Item2 == "OutreachWelcomeHelp" && templateSent.ContainsKey((signal.OwnerUserId, "OutreachWelcomeHelp")))
            {
                // The step is asked for again with the last argument false; an account with no
                // other step is skipped.
                step = LifecycleStep(signal, now, bdHour, false);
                if (step is null) continue;
            }

            var (segment, template, minDays, tier) = step.Value;
            var isWelcome = segment == SegmentFirstDay;
            var tiered = tier is not null;
            // For example, segment "Grow" at tier "3" becomes "Grow-3" and is stored with
            // LifecycleSegmentPrefix in front.
            var segmentKey = tiered ? $"{segment}-{tier}" : segment;

            // The welcome path waits twelve hours rather than the full quiet period.
            if (!tiered && lastSent.TryGetValue(signal.OwnerUserId, out var lastAt)
                && now - lastAt < (isWelcome ? TimeSpan.FromHours(12) : LifecycleQuietPeriod)) continue;

            // Ladder steps are due only if that segment and tier were never sent, and welcome only
            // if its segment was never sent. Other steps are due if the template was never sent or
            // minDays have passed: with minDays 14, a send 15 days ago is due again, while a null
            // minDays means one send only.
            var due_ = tiered
                ? !segmentSent.ContainsKey((signal.OwnerUserId, $"{LifecycleSegmentPrefix}{segmentKey}"))
                : isWelcome
                    ? !segmentSent.ContainsKey((signal.OwnerUserId, $"{LifecycleSegmentPrefix}{segment}"))
                    : !templateSent.TryGetValue((signal.OwnerUserId, template), out var sentAt)
                      || (minDays is not null && now - sentAt >= TimeSpan.FromDays(minDays.Value));
            if (!due_) continue;

            // For example, an account with three non-failed SMS rows this week skips a non-ladder
            // SMS step.
            if (ch == OutreachChannel.Sms
                && (tiered
                    ? smsThisMonth.GetValueOrDefault(signal.OwnerUserId) >= 5
                    : smsThisWeek.GetValueOrDefault(signal.OwnerUserId) >= 3)) continue;

            var lang = LanguageOf(languages.GetValueOrDefault(signal.OwnerUserId));

            string? attention = null;
            if (tiered)
            {
                // Ladder text is built from the tier, the account's sales total and its products.
                attention = OutreachTexts.EncodeLadder(tier, signal.SalesTotal, signal.Products);
            }

            // A first-sale nudge with their own numbers: yesterday's sales, in their words,
            // and one move to keep it going.
            if (isWelcome)
            {
                // A blank business name falls back to a generic phrase in the chosen language; a
                // real one is trimmed.
                var name = string.IsNullOrWhiteSpace(signal.BusinessName)
                    ? (lang == "bn" ? "আপনার দোকানে" : "your shop")
                    : signal.BusinessName.Trim();
                // Uses invariant thousands grouping with no decimals, so 12500 becomes "12,500".
                var amountText = signal.SoldYesterday.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture);
                attention = lang == "bn"
                    ? $"গতকাল {name}-এ ৳{amountText} বিক্রি লেখা হয়েছে। আজকের প্রথম বিলটিও করে ফেলুন, হিসাব নিজেই মিলবে।"
                    : $"{name} recorded Tk {amountText} in sales yesterday. Make today's first bill too, and the books keep themselves.";
            }

            var tpl = OutreachCatalog.FindTemplate(template);
            var render = Render(tpl, signal.Name, signal.BusinessName, attention, null, lang);
            // The email field is left empty when the address is not real, and the batch id starts
            // empty until the round is stamped.
            var msg = NewMessage(
                new OutreachRecipientDto(
                    signal.OwnerUserId,
                    RealEmail(signal.Email) ? signal.Email : string.Empty,
                    signal.Name,
                    signal.Phone,
                    signal.BusinessId,
                    signal.BusinessName,
                    ReasonFor(signal)),
                template, $"{LifecycleSegmentPrefix}{segmentKey}",
                render.Subject, attention, Guid.Empty, lang);
            if (ch == OutreachChannel.Sms)
            {
                msg.Channel = OutreachChannel.Sms;
                // An SMS message switches channel and gets its number normalised by
                // Msisdn.Normalize with "880" as the prefix argument.
                msg.ToPhone = Msisdn.Normalize(signal.Phone, "880")!;
            }

            // The cap is checked per account, and the local count is raised so later checks in
            // this round see this message. At most 300 messages are queued per round.
            if (MarketingCap.Reached(cap, cappedToday.GetValueOrDefault(signal.OwnerUserId))) continue;
            cappedToday[signal.OwnerUserId] = cappedToday.GetValueOrDefault(signal.OwnerUserId) + 1;
            due.Add(msg);
            if (due.Count >= 300) break;
        }
        if (due.Count == 0) return 0;

        // All messages share one version 7 Guid as their batch id and are saved in a single
        // SaveChanges call, whose row count is the return value.
        var batchId = Guid.CreateVersion7();
        foreach (var message in due) message.BatchId = batchId;
        _db.OutreachMessages.AddRange(due);
        await _db.SaveChangesAsync(ct);
        return due.Count;
    }
}
