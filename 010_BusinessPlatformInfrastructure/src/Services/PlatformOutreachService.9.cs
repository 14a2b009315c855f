using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Accounts;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Messaging;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformOutreachService
    : IPlatformOutreachService
{
    public async Task<IReadOnlyList<WelcomeQueueRowDto>> ListWelcomeQueueAsync(
        CancellationToken ct)
    {
        var signals = await LoadSignalsAsync(ct);
        // The window is the last 14 days, measured from now in UTC.
        var since = DateTimeOffset.UtcNow.AddDays(-14);
        // A generous cap that still bounds the comparison-sender query below.
        var candidates = signals
            .Where(s => s.LastSeenUtc >= since)
            .OrderByDescending(s => s.LastSeenUtc)
            .Take(300)
            .ToList();
        // Returning early skips both follow-up queries when nobody was active in the window.
        if (candidates.Count == 0) return Array.Empty<WelcomeQueueRowDto>();

        var ids = candidates.Select(c => c.UserId).ToList();

        // Skipped messages are excluded, so a skipped welcome still leaves the user in the
        // not-yet-welcomed group.
        var welcomed = await _db.OutreachMessages.AsNoTracking()
            .Where(m => ids.Contains(m.RecipientUserId)
                && m.TemplateKey == "OutreachWelcomeHelp"
                && m.Status != OutreachMessageStatus.Skipped)
            .Select(m => new
            {
                m.RecipientUserId,
                m.Channel,
                At = m.SentAtUtc ?? m.CreatedAtUtc,
            })
            .ToListAsync(ct);
        // A user can have several welcome messages, so only the latest by send time is kept,
        // falling back to creation time for unsent rows.
        var welcomedByUser = welcomed
            .GroupBy(w => w.RecipientUserId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(w => w.At).First());

        // ToDictionaryAsync throws if one user has two profiles; a user without a profile gets a
        // null locale below.
        var locales = await _db.AccountProfiles.AsNoTracking()
            .Where(p => ids.Contains(p.UserId))
            .Select(p => new { p.UserId, p.PreferredLocale })
            .ToDictionaryAsync(p => p.UserId, p => p.PreferredLocale, ct);

        // False sorts before true, so users not yet welcomed come first; a missing LastSeenUtc
        // sorts last within each group.
        return candidates
            .Select(c =>
            {
                // When no welcome exists, sent stays null, giving ContactedByUser false and a null
                // channel and time.
                welcomedByUser.TryGetValue(c.UserId, out var sent);
                return new WelcomeQueueRowDto(
                    c.UserId,
                    c.FullName,
                    c.Email,
                    c.Phone,
                    c.JourneyStage,
                    c.NextStepTitle,
                    c.Source,
                    c.HasPassword,
                    c.EmailVerified,
                    c.PhoneVerified,
                    c.HasMfa,
                    c.EmailTrusted,
                    locales.GetValueOrDefault(c.UserId),
                    c.LastSeenUtc,
                    c.LastWebLoginUtc,
                    c.LastMobileLoginUtc,
                    c.LastPushSentUtc,
                    c.OpenTasks,
                    c.OpenRequests,
                    c.BlockedRequests,
                    c.GapCount,
                    sent is not null,
                    sent?.Channel,
                    sent?.At);
            })
            .OrderBy(r => r.ContactedByUser)
            .ThenByDescending(r => r.LastSeenUtc ?? DateTimeOffset.MinValue)
            .ToList();
    }
}
