/*
 * Counts recent outreach messages by status in one query and reports them with whether email
 * sending is configured.
 */
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformOutreachService : IPlatformOutreachService
{
    public async Task<OutreachStatsDto> GetStatsAsync(CancellationToken ct)
    {
        // One grouped round-trip over the last 30 days of outreach messages.
        var since = DateTimeOffset.UtcNow.AddDays(-30);
        // This is a rolling 24 hours, not since midnight, and it only covers messages created
        // within the 30-day window.
        var today = DateTimeOffset.UtcNow.AddDays(-1);
        // The constant key puts every row in one group, so each Count is a filtered tally; Sending
        // counts as Queued.
        var counts = await _db.OutreachMessages.AsNoTracking()
            .Where(m => m.CreatedAtUtc >= since)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Queued = g.Count(m => m.Status == OutreachStatus.Queued || m.Status == OutreachStatus.Sending),
                SentToday = g.Count(m => m.Status == OutreachStatus.Sent && m.SentAtUtc >= today),
                Sent30 = g.Count(m => m.Status == OutreachStatus.Sent),
                Failed = g.Count(m => m.Status == OutreachStatus.Failed),
            })
            .SingleOrDefaultAsync(ct);
        // With no rows there is no group, so the query returns null and every count becomes zero.
        return new OutreachStatsDto(counts?.Queued ?? 0, counts?.SentToday ?? 0, counts?.Sent30 ?? 0, counts?.Failed ?? 0, _email.IsConfigured);
    }
}
