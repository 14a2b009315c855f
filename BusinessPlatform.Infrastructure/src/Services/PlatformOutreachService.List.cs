/*
 * Lists outreach message log rows for a history view. It applies optional recipient, segment and
 * status filters, counts the matches, then reads one page with the highest Id first. Template
 * names are filled in afterwards from an in-code catalog.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Messaging;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformOutreachService : IPlatformOutreachService
{
    // ================== HISTORY ==================

    public async Task<PagedResult<OutreachLogRowDto>> ListAsync(
        Guid? recipientUserId,
        string? segment,
        OutreachStatus? status,
        PageRequest page,
        CancellationToken ct)
    {
        // Rows are only read and projected, so change tracking is turned off.
        IQueryable<OutreachMessage> q = _db.OutreachMessages.AsNoTracking();
        if (recipientUserId.HasValue)
        {
            Guid id = recipientUserId.Value;
            q = q.Where(m => m.RecipientUserId == id);
        }
        // A null, empty or whitespace segment applies no filter. Any other value must match
        // exactly.
        if (!string.IsNullOrWhiteSpace(segment))
        {
            q = q.Where(m => m.Segment == segment);
        }
        if (status.HasValue)
        {
            OutreachStatus st = status.Value;
            q = q.Where(m => m.Status == st);
        }

        // The total counts every filtered row before paging, so it reflects the whole result
        // rather than one page.
        int total = await q.CountAsync(ct);
        // Ordering before Skip/Take gives pages a fixed order, with the highest Id first.
        List<OutreachLogRowDto> rows = await q.OrderByDescending(m => m.Id)
            .Skip(page.Skip)
            .Take(page.NormalizedSize)
            .Select(m => new OutreachLogRowDto(
                m.Id,
                m.RecipientUserId,
                m.ToEmail,
                m.ToName,
                m.BusinessName,
                m.TemplateKey,
                null, // TemplateName: resolved in memory below (catalog is code)
                m.Segment,
                m.Subject,
                m.Status,
                m.Error,
                m.CreatedAtUtc,
                m.SentAtUtc,
                m.Channel,
                m.ToPhone))
            .ToListAsync(ct);

        // Display-only enrichment: the admin view shows the friendly label
        // the template is known under; an unknown template leaves it empty.
        List<OutreachLogRowDto> named = rows
            .Select(r => r with { TemplateName = OutreachCatalog.FindTemplate(r.TemplateKey)?.Name })
            .ToList();
        // The normalized page and size are returned, not the values from the raw request.
        return new PagedResult<OutreachLogRowDto>(named, total, page.NormalizedPage, page.NormalizedSize);
    }
}
