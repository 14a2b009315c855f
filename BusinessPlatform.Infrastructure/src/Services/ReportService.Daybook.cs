/*
 * Builds the daybook for one date by joining journal entries in the branch scope to their lines
 * and summing each entry's debits. Each entry's source-document references then go to
 * ResolveAllocationRefsAsync. The results become DaybookRow values ordered by posting time, then
 * number, with any marks found for the entry's document.
 */
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    public async Task<IReadOnlyList<DaybookRow>> DaybookAsync(DateOnly date, CancellationToken ct)
    {
        // Awaited before the query, which reads _branch and _homeNull.
        await ScopeBranchAsync(ct);
        // A null _branch applies no branch filter. With _homeNull set, entries with no branch or
        // an unknown branch id also pass. Lines pass by the same rule through their entry.
        var entries = await _db.JournalEntries.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch
                || (_homeNull && (x.BranchId == null || !_db.Branches.Any(b => b.Id == x.BranchId))))
            .Join(_db.JournalLines.AsNoTracking().Where(x => _branch == null
                || _db.JournalEntries.Any(j => j.Id == x.JournalEntryId && (j.BranchId == _branch
                    || (_homeNull && (j.BranchId == null || !_db.Branches.Any(b => b.Id == j.BranchId)))))),
                je => je.Id, jl => jl.JournalEntryId, (je, jl) => new { je, jl })
            .Where(x => x.je.Date == date)
            .GroupBy(x => new { x.je.Id, x.je.Date, x.je.Number, x.je.Memo, x.je.Source, x.je.SourceDocumentType, x.je.SourceDocumentId, x.je.PostedAtUtc }, x => x.jl.Debit)
            .Select(g => new { g.Key.Date, g.Key.Number, g.Key.Memo, g.Key.Source, g.Key.SourceDocumentType, g.Key.SourceDocumentId, g.Key.PostedAtUtc, TotalDebit = g.Sum(x => x) })
            .ToListAsync(ct);
        // A date with no entries returns early and skips the marks lookup.
        if (entries.Count == 0) return Array.Empty<DaybookRow>();

        var marks = await ResolveAllocationRefsAsync(entries
            .Where(e => e.SourceDocumentType != null && e.SourceDocumentId != null)
            .Select(e => (e.SourceDocumentType!.Value, e.SourceDocumentId!.Value)), ct);

        // Entries with no PostedAtUtc sort first because they fall back to MinValue.
        return entries.OrderBy(e => e.PostedAtUtc ?? DateTimeOffset.MinValue).ThenBy(e => e.Number)
            .Select(e =>
            {
                // Entries without a source document get no marks.
                DocMarks? dm = e.SourceDocumentType != null && e.SourceDocumentId != null
                    ? marks.GetValueOrDefault(e.SourceDocumentId.Value)
                    : null;
                // The type column shows the document type name and falls back to Source. With no
                // marks, the flags are false and the references are null.
                return new DaybookRow(e.Date, (e.SourceDocumentType?.ToString() ?? e.Source.ToString()), e.Number, e.Memo ?? "", e.TotalDebit,
                    e.SourceDocumentType, e.SourceDocumentId, e.PostedAtUtc, dm?.Wholesale ?? false, dm?.Cancelled ?? false,
                    dm?.Replaces, dm?.ReplacedBy, dm?.Parcel);
            })
            .ToList();
    }
}
