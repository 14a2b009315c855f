/*
 * Builds a welcome-outreach queue from account signals by keeping up to 300 owners active in the
 * last 14 days. It then loads their non-failed welcome messages and their profiles in two batched
 * queries keyed by owner user ID. Each candidate becomes one row carrying its latest welcome,
 * verification flags and locale, and the rows are sorted before they are returned.
 */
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
    public async Task<IReadOnlyList<WelcomeQueueRowDto>> WelcomeQueueAsync(
        CancellationToken ct)
    {
        var signals = await LoadSignalsAsync(ct);
        // The window is measured from the current UTC time, so activity 13 days ago is kept and
        // activity 15 days ago is dropped.
        var since = DateTimeOffset.UtcNow.AddDays(-14);
        // A generous cap that still bounds the comparison-sender query below.
        var candidates = signals
            .Where(s => s.LastActivityAt >= since)
            .OrderByDescending(s => s.LastActivityAt)
            .Take(300)
            .ToList();
        // Returning early skips both database queries when no owner has recent activity.
        if (candidates.Count == 0) return Array.Empty<WelcomeQueueRowDto>();

        var ids = candidates.Select(c => c.OwnerUserId).ToList();

        // Failed sends are excluded, so an owner whose only welcome failed still counts as not
        // welcomed; the timestamp falls back to the creation time when the message has no send
        // time.
        var welcomed = await _db.OutreachMessages.AsNoTracking()
            .Where(m => ids.Contains(m.RecipientUserId)
                && m.TemplateKey == "OutreachWelcomeHelp"
                && m.Status != OutreachStatus.Failed)
            .Select(m => new
            {
                m.RecipientUserId,
                m.Channel,
                At = m.SentAtUtc ?? m.CreatedAtUtc,
            })
            .ToListAsync(ct);
        // When an owner has several welcomes, only the most recent one is kept.
        var welcomedByUser = welcomed
            .GroupBy(w => w.RecipientUserId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(w => w.At).First());

        // This expects at most one profile per user, because a repeated UserId makes
        // ToDictionaryAsync throw.
        var locales = await _db.AccountProfiles.AsNoTracking()
            .Where(p => ids.Contains(p.UserId))
            .Select(p => new { p.UserId, p.PreferredLocale, p.EmailVerifiedAtUtc, p.PhoneVerifiedAtUtc })
            .ToDictionaryAsync(p => p.UserId, ct);

        // Rows are ordered by ContactedByUser, then by newest LastSeenUtc first, and a missing
        // LastSeenUtc sorts last.
        return candidates
            .Select(c =>
            {
                welcomedByUser.TryGetValue(c.OwnerUserId, out var sent);
                // An owner without a profile gets a null locale and false verification flags.
                var profile = locales.GetValueOrDefault(c.OwnerUserId);
                // The account signal carries no sign-in, password, MFA or task facts, so those
                // columns stay empty here.
                return new WelcomeQueueRowDto(
                    c.OwnerUserId,
                    c.Name,
                    c.Email,
                    c.Phone,
                    c.Stage,
                    null,
                    null,
                    false,
                    profile?.EmailVerifiedAtUtc is not null,
                    profile?.PhoneVerifiedAtUtc is not null,
                    false,
                    false,
                    profile?.PreferredLocale,
                    c.LastActivityAt,
                    null,
                    null,
                    null,
                    0,
                    0,
                    0,
                    0,
                    sent is not null,
                    sent?.Channel,
                    sent?.At);
            })
            .OrderBy(r => r.ContactedByUser)
            .ThenByDescending(r => r.LastSeenUtc ?? DateTimeOffset.MinValue)
            .ToList();
    }
}
