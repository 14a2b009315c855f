/*
 * Keeps one instant-SMS rule per business and, on each run, texts parties about recent sales
 * invoices, bookings, incoming payments and ready appointments. SaveAsync stamps when each event
 * was switched on. RunAsync picks documents newer than both that stamp and a one-day floor, then
 * claims a message row with its own save before sending through the notification service. It then
 * records the outcome and credits on that row. Message text is the rule's own body or a language
 * default with placeholders filled in, and GetAsync and SaveAsync both answer with the rule plus
 * seven-day totals.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The instant transaction SMS. One rule per business; each switched-on event (sale, booking,
/// received payment, order ready) texts the document's party once: a row in
/// instant_sms_messages per (event, document) is claimed before the send, and its unique index
/// keeps a re-run from sending twice. Only documents from the last day and after the event was
/// switched on are taken. The platform switch and the plan are checked by the caller of RunAsync.
/// </summary>
public sealed class InstantSmsService(AppDbContext db, INotificationService notifications) : IInstantSmsService
{
    /// <summary>A run never texts more than this many documents.</summary>
    private const int RunCap = 200;
    /// <summary>
    /// Documents are read from the later of this floor and the event's stamp. For example, a switch
    /// turned on three hours ago yields only the last three hours, while one turned on a week ago
    /// yields the last 24 hours.
    /// </summary>
    private static readonly TimeSpan LookBack = TimeSpan.FromDays(1);
    /// <summary>A switch turned back on within this time keeps its earlier stamp.</summary>
    private static readonly TimeSpan ReEnableCooldown = TimeSpan.FromHours(24);

    // Placeholders: {BIZ} {PARTY} {AMOUNT} {REF} {METHOD} {BALANCE}.
    public const string SaleBn = "{BIZ}: {PARTY}, আপনার কেনাকাটা ({REF}) ৳{AMOUNT}। মোট বাকি ৳{BALANCE}। ধন্যবাদ।";
    /// <summary>
    /// Each event has a Bengali and an English default, chosen in Default by the rule's Language.
    /// </summary>
    public const string SaleEn = "{BIZ}: Dear {PARTY}, your purchase {REF} of Tk {AMOUNT} is recorded. Balance due Tk {BALANCE}. Thank you.";
    public const string BookingBn = "{BIZ}: {PARTY}, আপনার বুকিং ({REF}) নিশ্চিত হয়েছে। ধন্যবাদ।";
    public const string BookingEn = "{BIZ}: Dear {PARTY}, your booking {REF} is confirmed. Thank you.";
    public const string PaymentBn = "{BIZ}: {PARTY}, আপনার ৳{AMOUNT} পরিশোধ ({METHOD}) গৃহীত হয়েছে। মোট বাকি ৳{BALANCE}।";
    public const string PaymentEn = "{BIZ}: Dear {PARTY}, we received your payment of Tk {AMOUNT} ({METHOD}). Balance due Tk {BALANCE}.";
    public const string OrderReadyBn = "{BIZ}: {PARTY}, আপনার অর্ডার ({REF}) প্রস্তুত। অনুগ্রহ করে সংগ্রহ করুন।";
    public const string OrderReadyEn = "{BIZ}: Dear {PARTY}, your order {REF} is ready for collection.";

    /// <summary>
    /// With no stored row, the defaults of a fresh, unsaved InstantSmsRule are returned. Every
    /// method here uses the first row by Id as the rule.
    /// </summary>
    public async Task<InstantSmsRuleDto> GetAsync(CancellationToken ct)
    {
        var rule = await db.InstantSmsRules.AsNoTracking().OrderBy(r => r.Id).FirstOrDefaultAsync(ct) ?? new InstantSmsRule();
        return await ToDtoAsync(rule, ct);
    }

    /// <summary>
    /// Validation runs before the database is touched: a blank language becomes "bn", any language
    /// other than "bn" or "en" is rejected, and any body over 480 characters is rejected, while
    /// null bodies pass.
    /// </summary>
    public async Task<Result<InstantSmsRuleDto>> SaveAsync(SaveInstantSmsRule input, CancellationToken ct)
    {
        var language = string.IsNullOrWhiteSpace(input.Language) ? "bn" : input.Language.Trim();
        if (language is not ("bn" or "en")) return Error.Validation("Unknown language.");
        if (new[] { input.SaleBody, input.BookingBody, input.PaymentBody, input.OrderReadyBody }.Any(b => b is { Length: > 480 }))
            return Error.Validation("The message is too long.");

        var rule = await db.InstantSmsRules.OrderBy(r => r.Id).FirstOrDefaultAsync(ct);
        if (rule is null)
        {
            rule = new InstantSmsRule();
            db.InstantSmsRules.Add(rule);
        }
        // The stamps are worked out from the stored Enabled flags before those flags are
        // overwritten below. In the other order, wasOn would equal isOn and no switch-on would
        // ever be stamped.
        var now = DateTimeOffset.UtcNow;
        rule.SaleSinceUtc = Stamp(rule.SaleEnabled, input.SaleEnabled, rule.SaleSinceUtc, now);
        rule.BookingSinceUtc = Stamp(rule.BookingEnabled, input.BookingEnabled, rule.BookingSinceUtc, now);
        rule.PaymentSinceUtc = Stamp(rule.PaymentEnabled, input.PaymentEnabled, rule.PaymentSinceUtc, now);
        rule.SaleEnabled = input.SaleEnabled;
        rule.BookingEnabled = input.BookingEnabled;
        rule.PaymentEnabled = input.PaymentEnabled;
        // Order-ready values left out of the save keep what is stored.
        if (input.OrderReadyEnabled is { } ready)
        {
            rule.OrderReadySinceUtc = Stamp(rule.OrderReadyEnabled, ready, rule.OrderReadySinceUtc, now);
            rule.OrderReadyEnabled = ready;
        }
        // A null order-ready body keeps the stored text, while a whitespace-only one clears it so
        // BodyFor falls back to the default.
        if (input.OrderReadyBody is not null) rule.OrderReadyBody = Blank(input.OrderReadyBody);
        rule.Language = language;
        // These three bodies are always overwritten, so a null or blank input removes the custom
        // text.
        rule.SaleBody = Blank(input.SaleBody);
        rule.BookingBody = Blank(input.BookingBody);
        rule.PaymentBody = Blank(input.PaymentBody);
        await db.SaveChangesAsync(ct);
        return await ToDtoAsync(rule, ct);
    }

    public async Task<IReadOnlyList<InstantSmsLogRow>> RecentAsync(int take, CancellationToken ct)
    {
        // For example, a take of 0 becomes 1 and a take of 500 becomes 200.
        take = Math.Clamp(take, 1, 200);
        // Left joins keep rows that have no party or no log. The party join ignores the Parties
        // query filters so the name still shows. Without a log, the phone falls back to the
        // party's stored phone and the body is empty. CreatedAtUtc ties are broken by Id so the
        // order is stable.
        return await (from m in db.InstantSmsMessages.AsNoTracking()
                      join p in db.Parties.IgnoreQueryFilters().AsNoTracking() on m.PartyId equals p.Id into pj
                      from p in pj.DefaultIfEmpty()
                      join l in db.NotificationLogs.AsNoTracking() on m.NotificationLogId equals (Guid?)l.Id into lj
                      from l in lj.DefaultIfEmpty()
                      orderby m.CreatedAtUtc descending, m.Id
                      select new InstantSmsLogRow(m.Id, m.Event, p != null ? p.Name : null,
                          l != null ? l.ToAddress : (p != null ? p.Phone ?? "" : ""), l != null ? l.Body : "",
                          m.Status, m.Credits, m.Error, m.CreatedAtUtc))
            .Take(take)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Returns only the number of messages actually sent; skipped, failed and lost claims are not
    /// counted. Returns nothing when no rule row exists.
    /// </summary>
    public async Task<int> RunAsync(DateTimeOffset nowUtc, CancellationToken ct)
    {
        var rule = await db.InstantSmsRules.OrderBy(r => r.Id).FirstOrDefaultAsync(ct);
        if (rule is null) return 0;
        var floor = nowUtc - LookBack;
        var due = new List<Pending>();
        // An event is queried only when it is on and stamped. Each query leaves out cancelled
        // documents, documents that already have a message row of any status for that event,
        // walk-ins and parties without a phone, and it takes the oldest RunCap.
        if (rule.SaleEnabled && rule.SaleSinceUtc is { } saleSince)
        {
            var from = Max(saleSince, floor);
            due.AddRange(await db.SalesInvoices.AsNoTracking()
                .Where(i => i.Status != DocumentStatus.Cancelled && i.CreatedAtUtc >= from
                            && !db.InstantSmsMessages.Any(m => m.Event == InstantSmsEvent.Sale && m.DocumentId == i.Id)
                            && db.Parties.Any(p => p.Id == i.PartyId && !p.IsSystemWalkIn && p.Phone != null && p.Phone != ""))
                .OrderBy(i => i.CreatedAtUtc)
                .Take(RunCap)
                .Select(i => new Pending(InstantSmsEvent.Sale, i.Id, i.PartyId, i.Number, i.GrandTotal, null, i.CreatedAtUtc))
                .ToListAsync(ct));
        }
        if (rule.BookingEnabled && rule.BookingSinceUtc is { } bookingSince)
        {
            var from = Max(bookingSince, floor);
            due.AddRange(await db.Bookings.AsNoTracking()
                .Where(b => b.Status != BookingStatus.Cancelled && b.CreatedAtUtc >= from
                            && !db.InstantSmsMessages.Any(m => m.Event == InstantSmsEvent.Booking && m.DocumentId == b.Id)
                            && db.Parties.Any(p => p.Id == b.PartyId && !p.IsSystemWalkIn && p.Phone != null && p.Phone != ""))
                .OrderBy(b => b.CreatedAtUtc)
                .Take(RunCap)
                .Select(b => new Pending(InstantSmsEvent.Booking, b.Id, b.PartyId, b.Number, b.Advance, null, b.CreatedAtUtc))
                .ToListAsync(ct));
        }
        if (rule.PaymentEnabled && rule.PaymentSinceUtc is { } paymentSince)
        {
            var from = Max(paymentSince, floor);
            // The PartyId != null filter is what lets the projection read PartyId!.Value.
            due.AddRange(await db.Payments.AsNoTracking()
                .Where(p => p.Direction == PaymentDirection.In && p.PartyId != null && p.Status != DocumentStatus.Cancelled
                            && p.CreatedAtUtc >= from
                            && !db.InstantSmsMessages.Any(m => m.Event == InstantSmsEvent.Payment && m.DocumentId == p.Id)
                            && db.Parties.Any(x => x.Id == p.PartyId && !x.IsSystemWalkIn && x.Phone != null && x.Phone != ""))
                .OrderBy(p => p.CreatedAtUtc)
                .Take(RunCap)
                .Select(p => new Pending(InstantSmsEvent.Payment, p.Id, p.PartyId!.Value, p.Number, p.Amount, p.Method, p.CreatedAtUtc))
                .ToListAsync(ct));
        }
        // Order-ready is keyed on ReadyAtUtc, not creation, and carries amount 0 because neither
        // template uses {AMOUNT}.
        if (rule.OrderReadyEnabled && rule.OrderReadySinceUtc is { } readySince)
        {
            var from = Max(readySince, floor);
            due.AddRange(await db.Appointments.AsNoTracking()
                .Where(a => a.ReadyAtUtc != null && a.ReadyAtUtc >= from && a.Status != AppointmentStatus.Cancelled
                            && !db.InstantSmsMessages.Any(m => m.Event == InstantSmsEvent.OrderReady && m.DocumentId == a.Id)
                            && db.Parties.Any(p => p.Id == a.PartyId && !p.IsSystemWalkIn && p.Phone != null && p.Phone != ""))
                .OrderBy(a => a.ReadyAtUtc)
                .Take(RunCap)
                .Select(a => new Pending(InstantSmsEvent.OrderReady, a.Id, a.PartyId, a.Number, 0m, null, a.ReadyAtUtc!.Value))
                .ToListAsync(ct));
        }
        if (due.Count == 0) return 0;

        // Parties are loaded again as full entities for their name, phone and current Balance at
        // send time.
        var partyIds = due.Select(d => d.PartyId).Distinct().ToList();
        var parties = await db.Parties.AsNoTracking()
            .Where(p => partyIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);
        // The business name falls back to LegalName, then to an empty string.
        var shop = await db.Businesses.AsNoTracking()
            .Where(b => b.Id == db.CurrentBusinessId)
            .Select(b => b.Name ?? b.LegalName ?? "")
            .FirstOrDefaultAsync(ct) ?? "";

        var sent = 0;
        // The merged list can hold up to four times RunCap. It is re-ordered by time and cut to
        // RunCap, so the oldest go first across events. For example, 200 sales and 50 payments
        // send the oldest 200 of the 250, and the rest wait for a later run that is still inside
        // the window.
        foreach (var d in due.OrderBy(d => d.At).Take(RunCap))
        {
            // The queries above leave out walk-ins and parties without a phone; a party deleted since is passed over.
            if (!parties.TryGetValue(d.PartyId, out var party) || party.IsSystemWalkIn || string.IsNullOrWhiteSpace(party.Phone))
                continue;

            // Claimed before the send: a second run that races this one fails on the unique index.
            var row = new InstantSmsMessage { Event = d.Event, DocumentId = d.DocumentId, PartyId = d.PartyId, Status = InstantSmsStatus.Queued };
            db.InstantSmsMessages.Add(row);
            try { await db.SaveChangesAsync(ct); }
            catch (DbUpdateException)
            {
                // Detaching the rejected row stops every later SaveChangesAsync in this loop from
                // trying to insert it again and failing.
                db.Entry(row).State = EntityState.Detached;
                continue;
            }

            // The phone is normalized with the 880 prefix. A number that is not a mobile keeps its
            // row as Skipped, so later runs pass that document over.
            if (!Msisdn.IsValidBdMobile(Msisdn.Normalize(party.Phone, "880")))
            {
                row.Status = InstantSmsStatus.Skipped;
                row.Error = "The party's phone is not a mobile number.";
                await db.SaveChangesAsync(ct);
                continue;
            }

            // The balance is the party's balance now, not at the time of the document.
            var body = Render(BodyFor(rule, d.Event), shop, party.Name, d, party.Balance);
            var result = await notifications.SendAsync(
                new SendNotification(NotificationChannel.Sms, party.Id, null, null!, null!, body), ct);
            if (result.IsSuccess)
            {
                row.Status = InstantSmsStatus.Sent;
                row.NotificationLogId = result.Value.Id;
                // Credits are read back from the log entry the send wrote, and are the type's
                // default if that entry is not found.
                row.Credits = await db.NotificationLogs.AsNoTracking()
                    .Where(l => l.Id == result.Value.Id).Select(l => l.Credits).FirstOrDefaultAsync(ct);
                // The banner clears on the next message that goes out.
                rule.LastError = null;
                rule.LastErrorAtUtc = null;
                sent++;
            }
            else
            {
                // A failed row also stays in place, so later runs do not retry that document. The
                // error is shown on the rule's banner and clipped to 300 characters.
                row.Status = InstantSmsStatus.Failed;
                row.Error = Clip(result.Error.Message);
                rule.LastError = row.Error;
                rule.LastErrorAtUtc = nowUtc;
            }
            // One save per document records each outcome as soon as it is known.
            await db.SaveChangesAsync(ct);
        }
        return sent;
    }

    /// <summary>
    /// The stamp after a save: switching on stamps now unless the last stamp is under the cooldown
    /// old; an unchanged or switched-off event keeps its stamp.
    /// </summary>
    internal static DateTimeOffset? Stamp(bool wasOn, bool isOn, DateTimeOffset? since, DateTimeOffset now) =>
        isOn && !wasOn && (since is null || now - since.Value >= ReEnableCooldown) ? now : since;

    /// <summary>
    /// This is a plain text replace, so unknown placeholders are left as they are. Amounts use
    /// "0.##": for example, 1250.50 gives "1250.5" and 1000 gives "1000". The method is the enum
    /// name, or empty when there is none.
    /// </summary>
    internal static string Render(string body, string shop, string party, Pending d, decimal balance) => body
        .Replace("{BIZ}", shop)
        .Replace("{PARTY}", party)
        .Replace("{AMOUNT}", d.Amount.ToString("0.##"))
        .Replace("{REF}", d.Number)
        .Replace("{METHOD}", d.Method?.ToString() ?? "")
        .Replace("{BALANCE}", balance.ToString("0.##"));

    /// <summary>
    /// Any event other than sale, booking or payment uses the order-ready body. A blank custom body
    /// gives the language default.
    /// </summary>
    private static string BodyFor(InstantSmsRule r, InstantSmsEvent e)
    {
        var own = e switch
        {
            InstantSmsEvent.Sale => r.SaleBody,
            InstantSmsEvent.Booking => r.BookingBody,
            InstantSmsEvent.Payment => r.PaymentBody,
            _ => r.OrderReadyBody,
        };
        return string.IsNullOrWhiteSpace(own) ? Default(e, r.Language) : own;
    }

    private static string Default(InstantSmsEvent e, string language)
    {
        // Only "en" selects English; every other value gets the Bengali text.
        var en = language == "en";
        return e switch
        {
            InstantSmsEvent.Sale => en ? SaleEn : SaleBn,
            InstantSmsEvent.Booking => en ? BookingEn : BookingBn,
            InstantSmsEvent.Payment => en ? PaymentEn : PaymentBn,
            _ => en ? OrderReadyEn : OrderReadyBn,
        };
    }

    /// <summary>
    /// Grouping on a constant key gets the sent count, failed count and credits total for the last
    /// seven days in one query. When there are no rows the result is null and the totals become
    /// zero.
    /// </summary>
    private async Task<InstantSmsRuleDto> ToDtoAsync(InstantSmsRule r, CancellationToken ct)
    {
        var since = DateTimeOffset.UtcNow.AddDays(-7);
        var week = await db.InstantSmsMessages.AsNoTracking()
            .Where(m => m.CreatedAtUtc >= since)
            .GroupBy(_ => 1).OrderBy(g => g.Key)
            .Select(g => new
            {
                Sent = g.Count(m => m.Status == InstantSmsStatus.Sent),
                Failed = g.Count(m => m.Status == InstantSmsStatus.Failed),
                Credits = g.Sum(m => m.Credits),
            })
            .FirstOrDefaultAsync(ct);
        return new InstantSmsRuleDto(r.SaleEnabled, r.BookingEnabled, r.PaymentEnabled, r.Language,
            r.SaleBody, r.BookingBody, r.PaymentBody,
            Default(InstantSmsEvent.Sale, r.Language), Default(InstantSmsEvent.Booking, r.Language),
            Default(InstantSmsEvent.Payment, r.Language),
            week?.Sent ?? 0, week?.Failed ?? 0, week?.Credits ?? 0, r.LastError, r.LastErrorAtUtc,
            r.OrderReadyEnabled, r.OrderReadyBody, Default(InstantSmsEvent.OrderReady, r.Language));
    }

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;
    /// <summary>
    /// Keeps trimmed text, and turns null or whitespace-only input into null.
    /// </summary>
    private static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    /// <summary>
    /// Keeps only the first 300 characters of a longer message.
    /// </summary>
    private static string? Clip(string? v) => v is { Length: > 300 } ? v[..300] : v;

    /// <summary>
    /// One candidate send. At is the document's creation time, or the ready time for order-ready,
    /// and it orders the merged list.
    /// </summary>
    internal sealed record Pending(InstantSmsEvent Event, Guid DocumentId, Guid PartyId, string Number, decimal Amount,
        PaymentMethod? Method, DateTimeOffset At);
}
