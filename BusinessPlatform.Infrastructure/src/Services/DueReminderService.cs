using System.Text.RegularExpressions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Email;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Owner-set automatic due reminders, one rule per shop. The dashboard preview
/// and the live run share one selection (<see cref="EligibleAsync"/>) and one
/// message body, so what an owner previews is what a run sends.
/// </summary>
public sealed partial class DueReminderService(
    AppDbContext db,
    INotificationService notifications,
    IEntitlementService entitlements,
    IOptions<BusinessPlatform.Email.EmailOptions> app) : IDueReminderService
{
    /// <summary>A run never sends to more than this many customers.</summary>
    private const int RunCap = 500;

    // Used when a shop writes no message of its own; the dashboard shows the same text.
    public const string DefaultBodyBn =
        "{{shop}}: {{name}}, আপনার বাকি ৳{{balance}}। সুবিধামতো পরিশোধ করুন। {{link}}";
    public const string DefaultBodyEn =
        "{{shop}}: Dear {{name}}, your due is Tk {{balance}}. Please pay at your convenience. {{link}}";

    public async Task<DueReminderRuleDto> GetAsync(CancellationToken ct)
    {
        // With no saved rule, the defaults of a new rule are shown.
        var rule = await db.DueReminderRules.AsNoTracking().FirstOrDefaultAsync(ct)
                   ?? new DueReminderRule();
        var shop = await ShopAsync(ct);
        return ToDto(rule, hasLink: shop.Link is not null);
    }

    public async Task<Result<DueReminderRuleDto>> SaveAsync(SaveDueReminderRule input, CancellationToken ct)
    {
        var error = Validate(input);
        if (error is not null) return Error.Validation(error);

        // Tracked read so an absent row can be inserted.
        var rule = await db.DueReminderRules.FirstOrDefaultAsync(ct);
        if (rule is null)
        {
            rule = new DueReminderRule();
            db.DueReminderRules.Add(rule);
        }

        Apply(rule, input);
        await db.SaveChangesAsync(ct);

        var shop = await ShopAsync(ct);
        return Result.Success(ToDto(rule, hasLink: shop.Link is not null));
    }

    public async Task<Result<DueReminderPreviewDto>> PreviewAsync(SaveDueReminderRule? draft, CancellationToken ct)
    {
        DueReminderRule rule;
        if (draft is not null)
        {
            // Previewing should work mid-edit, before the owner has decided to
            // save, so it judges what is on screen.
            var error = Validate(draft);
            if (error is not null) return Error.Validation(error);
            rule = new DueReminderRule();
            Apply(rule, draft);
        }
        else
        {
            // Without a draft, the saved rule is previewed; with none saved, a new rule's
            // defaults.
            rule = await db.DueReminderRules.AsNoTracking().FirstOrDefaultAsync(ct)
                   ?? new DueReminderRule();
        }

        var today = LocalCalendarToday();
        var parties = await EligibleAsync(rule, today, ct);

        var shop = await ShopAsync(ct);
        var body = BodyFor(rule, hasLink: shop.Link is not null);
        var tokens = Tokens(shop);

        // Total segments across all recipients, used by the dashboard to estimate the SMS cost.
        var segments = 0;
        string? example = null;
        var exampleSegments = 0;
        foreach (var p in parties)
        {
            // Rendered per customer because name and balance change the length, and so the segment
            // count.
            var text = NotificationService.RenderFor(body, p, shop.Name, shop.Phone, tokens);
            var count = SmsSegments.Count(text);
            segments += count;
            if (example is null)
            {
                example = text;
                exampleSegments = count;
            }
        }

        return Result.Success(new DueReminderPreviewDto(
            parties.Count,
            segments,
            example,
            exampleSegments,
            parties.Sum(p => p.Balance)));
    }

    public async Task RunAsync(DateOnly today, CancellationToken ct)
    {
        var rule = await db.DueReminderRules.FirstOrDefaultAsync(ct);
        if (rule is null || !rule.Enabled) return;

        // A customer whose due has fallen below the floor starts a fresh count
        // the next time they owe.
        var min = Math.Max(1m, rule.MinDue);
        // Runs before selection, so a customer whose due fell below the floor and rose again is
        // counted as a new due in this same run.
        await db.PartyReminderStates
            .Where(s => !db.Parties.Any(p => p.Id == s.PartyId && p.Balance >= min))
            .ExecuteDeleteAsync(ct);

        var parties = await EligibleAsync(rule, today, ct);

        // Last-run figures are reset before sending so an empty or failed run does not show the
        // previous run's numbers.
        rule.LastRunSent = 0;
        rule.LastRunCredits = 0;
        rule.LastRunError = null;

        if (parties.Count == 0)
        {
            // Saves the reset figures even when nobody is due.
            await db.SaveChangesAsync(ct);
            return;
        }

        var shop = await ShopAsync(ct);
        var result = await notifications.SendBulkBodyAsync(
            NotificationChannel.Sms,
            NotificationKind.Transactional,
            BodyFor(rule, hasLink: shop.Link is not null),
            parties.Select(p => p.Id).ToList(),
            Tokens(shop),
            ct);

        if (result.IsFailure)
        {
            // Recorded rather than thrown, so the owner sees why the run sent nothing.
            rule.LastRunError = Clip(result.Error.Message);
            await db.SaveChangesAsync(ct);
            return;
        }

        var r = result.Value;
        var reached = r.LogIdByPartyId;
        var failed = r.FailedPartyIds.ToHashSet();

        // Record the state only for messages that actually went to the gateway —
        // an unreached customer was never reminded, so their count must not advance.
        var sent = parties.Where(p => reached.ContainsKey(p.Id) && !failed.Contains(p.Id)).ToList();
        var sentIds = sent.Select(p => p.Id).ToList();
        var states = await db.PartyReminderStates.Where(s => sentIds.Contains(s.PartyId))
            .ToDictionaryAsync(s => s.PartyId, ct);

        // Tolerance for decimal noise in stored balances, so an unchanged due is not mistaken for
        // a new debt.
        const decimal priorPaymentSlack = 0.005m;
        foreach (var p in sent)
        {
            // No state row means the first reminder for this due.
            if (!states.TryGetValue(p.Id, out var state))
            {
                db.PartyReminderStates.Add(new PartyReminderState
                {
                    PartyId = p.Id,
                    SendCount = 1,
                    LastSentOn = today,
                    LastBalance = p.Balance,
                });
                continue;
            }

            // If the balance grew by more than half a paisa since the last send, new debt was
            // added, so the count restarts at 1; otherwise it advances. E.g. last 500.00, now
            // 650.00 gives 1; now 500.00 after 3 sends gives 4.
            state.SendCount = p.Balance > state.LastBalance + priorPaymentSlack ? 1 : state.SendCount + 1;
            state.LastSentOn = today;
            state.LastBalance = p.Balance;
        }

        rule.LastRunSent = r.Sent;
        rule.LastRunCredits = r.CreditsCharged;
        // A partial failure keeps the first error visible while the sent count still reflects
        // successes.
        rule.LastRunError = r.Failed > 0 ? Clip(r.FirstError) : null;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Parties due to be reminded today: due above the floor, also once invoices
    /// still out for delivery are left aside, phone on file, no payment promise
    /// still pending, and not already reminded within the cadence or the limit.
    /// </summary>
    private async Task<List<Party>> EligibleAsync(DueReminderRule rule, DateOnly today, CancellationToken ct)
    {
        // A floor below 1 is raised to 1 so a zero or negative rule never reaches customers with
        // no real due.
        var min = Math.Max(1m, rule.MinDue);
        // A customer last reminded after this date is still inside the cadence. E.g. today June 10
        // with EveryDays 7 gives cutoff June 3: sent June 4 is skipped, sent June 3 is eligible.
        var cutoff = today.AddDays(-rule.EveryDays);
        var max = rule.MaxSends;

        // Returns at most RunCap customers, largest dues first, then by Id so ties come out in a
        // stable order across preview and run.
        var query = db.Parties.AsNoTracking()
            .Where(p => p.IsActive
                        && p.Kind != PartyKind.Vendor
                        && p.Balance >= min
                        && p.Balance - (db.SalesInvoices
                                .Where(i => i.PartyId == p.Id
                                            && i.DeliveryStage != null
                                            && i.DeliveryStage < DeliveryStage.Delivered
                                            && i.Status != DocumentStatus.Cancelled)
                                .Sum(i => (decimal?)(i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled)) ?? 0m) >= min
                        && p.Phone != null && p.Phone != ""
                        && (p.PromiseDate == null || p.PromiseDate < today)
                        && !db.PartyReminderStates.Any(s => s.PartyId == p.Id
                            && (s.LastSentOn > cutoff
                                || (s.SendCount >= max && p.Balance <= s.LastBalance + 0.005m))))
            .OrderByDescending(p => p.Balance)
            .ThenBy(p => p.Id)
            .Take(RunCap);

        // The mobile check runs in memory after the cap, so a run may return fewer than RunCap
        // even when more valid numbers exist.
        var candidates = await query.ToListAsync(ct);

        // Only Bangladeshi mobiles can receive the reminder, so counting others
        // would make the dashboard promise reminders that send nothing.
        return candidates
            .Where(p => Msisdn.IsValidBdMobile(Msisdn.Normalize(p.Phone, "880")))
            .ToList();
    }

    private async Task<ShopInfo> ShopAsync(CancellationToken ct)
    {
        var business = await db.Businesses.AsNoTracking()
            .Where(x => x.Id == db.CurrentBusinessId)
            .Select(x => new { x.Name, x.LegalName, x.Phone, x.PublicSlug, x.OwnerUserId })
            .FirstOrDefaultAsync(ct);
        // With no business row, name and phone are empty and no link is added.
        if (business is null) return new ShopInfo("", "", null);

        string? link = null;
        // A trailing slash is trimmed so the link has no double slash before "/s/".
        var baseUrl = app.Value.AppBaseUrl?.Trim().TrimEnd('/');
        // The link is offered only when the shop has a public slug, a base URL is set, the
        // due-check setting is on and the owner's plan includes customer links.
        if (!string.IsNullOrEmpty(business.PublicSlug) && !string.IsNullOrEmpty(baseUrl)
            && await db.BusinessSettings.AsNoTracking()
                .AnyAsync(s => s.Key == "public.dueCheck" && s.Value == "true", ct)
            && await entitlements.HasFeatureAsync(business.OwnerUserId, "customer_links", ct))
        {
            link = $"{baseUrl}/s/{business.PublicSlug}?tab=due";
        }

        // Name falls back to the legal name, then empty.
        return new ShopInfo((business.Name ?? business.LegalName ?? "").Trim(), (business.Phone ?? "").Trim(), link);
    }

    /// <summary>The extra tokens every reminder gets: the shop's due-check link, or nothing.</summary>
    private static Dictionary<string, string> Tokens(ShopInfo shop) =>
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["link"] = shop.Link ?? "",
        };

    /// <summary>
    /// The body to send, collapsing a now-empty link token so a shop without the
    /// feature does not end an SMS with a stray "{{link}}" nobody understands.
    /// </summary>
    private static string BodyFor(DueReminderRule rule, bool hasLink)
    {
        var body = string.IsNullOrWhiteSpace(rule.Body) ? DefaultBody(rule.Language) : rule.Body;
        // Leading whitespace before the token is removed with it, and the result trimmed, so no
        // trailing space is left.
        return hasLink ? body : LinkToken().Replace(body, "").Trim();
    }

    private static string DefaultBody(string language) =>
        language == "en" ? DefaultBodyEn : DefaultBodyBn;

    private static string? Validate(SaveDueReminderRule i)
    {
        if (i.EveryDays is < 1 or > 60)
            return "Choose an interval between 1 and 60 days.";
        // The upper bound here gets the same message as the lower one.
        if (i.MinDue is < 1m or > 100_000_000m)
            return "The minimum due must be at least 1.";
        if (i.MaxSends is < 1 or > 20)
            return "Choose between 1 and 20 reminders per due.";
        if (i.SendHour is < 9 or > 20)
            return "Reminders can only go out between 9 AM and 8 PM.";
        if (i.Language is not ("bn" or "en"))
            return "Unknown language.";
        if (i.Body is { Length: > 480 })
            return $"The message is too long.";

        return null;
    }

    private static void Apply(DueReminderRule r, SaveDueReminderRule i)
    {
        r.Enabled = i.Enabled;
        r.EveryDays = i.EveryDays;
        // Stored to two decimals, so 10.005 is saved as 10.01.
        r.MinDue = Math.Round(i.MinDue, 2, MidpointRounding.AwayFromZero);
        r.MaxSends = i.MaxSends;
        r.SendHour = i.SendHour;
        r.Language = i.Language;
        // A blank message is stored as null so the default body for the language is used.
        r.Body = string.IsNullOrWhiteSpace(i.Body) ? null : i.Body.Trim();
    }

    private static DueReminderRuleDto ToDto(DueReminderRule r, bool hasLink) => new(
        r.Enabled,
        r.EveryDays,
        r.MinDue,
        r.MaxSends,
        r.SendHour,
        r.Language,
        r.Body,
        DefaultBody(r.Language),
        hasLink,
        r.LastRunOn,
        r.LastRunSent,
        r.LastRunCredits,
        r.LastRunError);

    /// <summary>
    /// Error text is cut to 300 characters before it is stored.
    /// </summary>
    private static string? Clip(string? v) => v is { Length: > 300 } ? v[..300] : v;

    /// <summary>
    /// "Today" on the shops' calendar, taken at a fixed UTC+6 offset.
    /// </summary>
    private static DateOnly LocalCalendarToday() =>
        DateOnly.FromDateTime(DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(6)).DateTime);

    [GeneratedRegex(@"\s*\{\{\s*link\s*\}\}")]
    private static partial Regex LinkToken();

    /// <summary>The shop's name, phone and due-check link, fetched together.</summary>
    private sealed record ShopInfo(string Name, string Phone, string? Link);
}
