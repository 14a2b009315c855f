using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Purchases;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PurchaseService : IPurchaseService
{
    // --------------------------------------------------------------------
    // PRIVATES
    // --------------------------------------------------------------------

    /// <summary>
    /// Resolves a linked purchase to its id and number; null when no purchase is linked
    /// or the purchase no longer exists.
    /// </summary>
    private async Task<DocumentLink?> LinkAsync(Guid? purchaseId, CancellationToken ct)
    {
        // A null id short-circuits without querying the database.
        if (purchaseId is not { } linked)
            return null;

        return await _db.Purchases.AsNoTracking()
            .Where(p => p.Id == linked)
            .Select(p => new DocumentLink(p.Id, p.Number))
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Re-posts the journal entry of a purchase. An earlier (non-reversal) entry is
    /// reversed first and detached from the purchase, so it is never picked up again;
    /// then the new lines are posted against the purchase.
    /// </summary>
    private async Task<Result> RepostJournalAsync(Purchase purchase, IReadOnlyList<JournalLineInput> lines, CancellationToken ct)
    {
        // Only a non-reversal entry still linked to this purchase counts; reversal entries carry
        // the same source and are excluded.
        var earlierEntryId = await _db.JournalEntries.AsNoTracking()
            .Where(e => e.SourceDocumentType == AllocationTargetType.Purchase
                     && e.SourceDocumentId == purchase.Id
                     && !e.IsReversal)
            .Select(e => (Guid?)e.Id)
            .FirstOrDefaultAsync(ct);

        if (earlierEntryId is { } entryId)
        {
            // The reversal is posted before the source link is cleared; if it fails, the method
            // returns early and the earlier entry stays linked, so a retry finds it again.
            var reversal = await _journal.ReverseAsync(AllocationTargetType.Purchase, purchase.Id, purchase.Date,
                $"Purchase {purchase.Number} edited — earlier entry reversed", null, ct);
            if (reversal.IsFailure) return reversal;

            await _db.JournalEntries
                .Where(e => e.Id == entryId)
                .ExecuteUpdateAsync(u =>
                {
                    // Clearing the source link means the next repost's lookup no longer finds this
                    // entry, so an entry is never reversed twice; ExecuteUpdateAsync writes
                    // straight to the database, bypassing tracked entities.
                    u.SetProperty(e => e.SourceDocumentType, (AllocationTargetType?)null)
                     .SetProperty(e => e.SourceDocumentId, (Guid?)null);
                }, ct);
        }

        // Posted even when no earlier entry exists, so a first posting and a repost share this
        // path.
        return await _journal.PostAsync(purchase.Date, JournalSource.Manual,
            AllocationTargetType.Purchase, purchase.Id,
            $"Purchase {purchase.Number}",
            lines, ct);
    }
}
