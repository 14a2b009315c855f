/*
 * Lists cashbook entries one page at a time, limited to the caller's branch and an allowed kind,
 * and filtered by search text and date range. It counts the full filtered set before sorting and
 * paging, so the total covers every matching row, not just one page. For the loaded page it then
 * looks up linked replacement entries and the dates corrected entries moved to, each in one batch,
 * and maps every row to a DTO.
 */
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Operations;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ExpenseService : IExpenseService
{
    public async Task<PagedResult<CashbookEntryDto>> ListAsync(
        PageRequest page, CashbookKind? kind, CancellationToken ct)
    {
        /* Branch scope via BranchAccess. */
        var access = await _branch.GetAsync(ct);
        // A null branch id turns off the branch filter below, so entries from every branch are
        // included.
        var branchId = access.FilterBranchId;
        var (scoped, eff) = await ScopeKindAsync(kind, ct);
        // When ScopeKindAsync reports the kind as out of scope, an empty page with a total of 0 is
        // returned and the database is never queried.
        if (!scoped)
            return new PagedResult<CashbookEntryDto>(Array.Empty<CashbookEntryDto>(), 0, page.NormalizedPage, page.NormalizedSize);

        var q = _db.CashbookEntries.AsNoTracking()
            .Where(bx => branchId == null || bx.BranchId == branchId)
            .Join(_db.CashbookCategories.AsNoTracking(), e => e.CategoryId, c => c.Id, (e, c) => new { e, cat = c.Name });
        if (eff.HasValue) q = q.Where(x => x.e.Kind == eff.Value);
        // Each search pattern adds its own Where, so all patterns must match. A single pattern can
        // match the number, the category name or a non-null note.
        if (!string.IsNullOrWhiteSpace(page.Search))
            foreach (var pat in SearchTerms.Patterns(page.Search))
                q = q.Where(x => EF.Functions.ILike(x.e.Number, pat, @"\")
                                  || EF.Functions.ILike(x.cat, pat, @"\")
                                  || (x.e.Note != null && EF.Functions.ILike(x.e.Note, pat, @"\")));
        // Both date bounds are inclusive.
        if (page.From is { } from) q = q.Where(x => x.e.Date >= from);
        if (page.To is { } to) q = q.Where(x => x.e.Date <= to);
        var total = await q.CountAsync(ct);
        // If Apply returns null, sorting falls back to newest date first. Ties always end with
        // number descending, so Skip/Take sees a fixed order.
        var rows = await (SortMap.For(q)
                .Add("date", x => x.e.Date).Add("number", x => x.e.Number)
                .Add("category", x => x.cat).Add("amount", x => x.e.Amount)
                .Apply(q, page.Sort)?.ThenByDescending(x => x.e.Date)
                ?? q.OrderByDescending(x => x.e.Date))
            .ThenByDescending(x => x.e.Number)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .Select(x => new { x.e.Id, x.e.Number, x.e.Kind, x.e.CategoryId, x.cat, x.e.FinancialAccountId, x.e.Date,
                x.e.Amount, x.e.TaxAmount, x.e.Note, x.e.Status, x.e.ReplacesEntryId,
                x.e.ReplacedByEntryId, x.e.CorrectedAtUtc, x.e.PartyId, x.e.BusinessId, x.e.CreatedAtUtc })
            .ToListAsync(ct);
        /* Batch document display resolution across the page. */
        DocumentLinks links = await DocumentLinks.ForCashbookAsync(_db,
            rows.SelectMany(x => new[] { x.ReplacesEntryId, x.ReplacedByEntryId }), ct);
        /* Dates that corrected entries were moved to, batched across the page. */
        var corrected = rows.Where(x => x.CorrectedAtUtc != null).ToList();
        // MovedCancelDatesAsync is passed the first corrected row's business id for the whole
        // batch.
        var movedTo = corrected.Count == 0 ? Array.Empty<DateOnly?>() : await BooksLock.MovedCancelDatesAsync(
            _db, corrected[0].BusinessId,
            corrected.Select(x => (x.FinancialAccountId, x.Date, x.CreatedAtUtc)).ToList(),
            (await BusinessClock.TodayAsync(_db, ct)).Item1, ct);
        // movedTo is read by position, so it must line up with the order of corrected. Entries
        // with no moved date are left out, and GetValueOrDefault then gives null.
        var correctsOn = corrected.Select((x, i) => (x.Id, movedTo[i]))
            .Where(p => p.Item2 != null)
            .ToDictionary(p => p.Item1, p => p.Item2);
        // Replaces / ReplacedBy carry the linked entry's id and number; null when there is no link.
        return new PagedResult<CashbookEntryDto>(rows.Select(x => new CashbookEntryDto(
                x.Id, x.Number, x.Kind, x.CategoryId, x.cat, x.FinancialAccountId, x.Date, x.Amount,
                x.TaxAmount, x.Note, x.Status, links.Of(x.ReplacesEntryId), links.Of(x.ReplacedByEntryId), x.CorrectedAtUtc, x.PartyId,
                correctsOn.GetValueOrDefault(x.Id)))
            .ToList(), total, page.NormalizedPage, page.NormalizedSize);
    }
}
