using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// An RMA return's lifecycle is read through journals, not <c>Status</c>.
///
/// A cancelled return is a reversal JE carrying
/// <see cref="JournalEntry.ReversesJournalEntryId"/> whose original entry
/// carries the return's source document.
/// </summary>
internal static class ReturnEvents
{
    /// <summary>
    /// One row per cancelled return: ReturnId is the original entry's SourceDocumentId, not a
    /// journal entry id, so repeat reversals of the same return collapse into one row.
    /// </summary>
    internal sealed class CancelledReturn
    {
        /// <summary>
        /// Taken from the original entry, which the join reaches through the reversal's nullable
        /// ReversesJournalEntryId.
        /// </summary>
        public Guid ReturnId { get; set; }
        /// <summary>
        /// Earliest reversal date inside the range; reversals before from or after to never count,
        /// so a return cancelled twice reports the first in-range date.
        /// </summary>
        public DateOnly On { get; set; }
    }

    // A return's cancellation is the reversal JE of an entry tagged with
    // SourceDocumentType = SalesReturn; the original's SourceDocumentId
    // identifies the return.
    public static IQueryable<CancelledReturn> CancelledIn(AppDbContext db, DateOnly from, DateOnly to) =>
        db.JournalEntries.AsNoTracking()
          .Join(db.JournalEntries.AsNoTracking(),
                rev => rev.ReversesJournalEntryId,
                orig => (Guid?)orig.Id,
                (rev, orig) => new { rev, orig })
          .Where(x => x.rev.IsReversal
                      && x.rev.Date >= from && x.rev.Date <= to
                      && x.orig.SourceDocumentType == AllocationTargetType.SalesReturn
                      && x.orig.SourceDocumentId != null)
          .GroupBy(x => x.orig.SourceDocumentId!.Value, x => x.rev)
          // Groups by the whole return and takes the earliest cancellation
          // date, so the headline counts returns, not individual repeat
          // cancellations.
          .Select(g => new CancelledReturn { ReturnId = g.Key, On = g.Min(x => x.Date) });
}
