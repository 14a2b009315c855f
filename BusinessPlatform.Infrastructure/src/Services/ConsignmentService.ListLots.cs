/*
 * Lists consignment lots one page at a time. Lots are filtered by the caller's branch access,
 * status, consignor, date range and search terms, and the filtered set is counted before one
 * sorted page is read. Further queries then run only for that page's lot ids: line quantity
 * totals, gross sales from non-cancelled invoices, non-cancelled settlements and consignor names.
 * These are joined in memory into LotListItem rows.
 */
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Domain;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Hubungan konsinyasi (consignment-supplier).
/// </summary>
public sealed partial class ConsignmentService : IConsignmentService
{
    private readonly AppDbContext _db = db;
    private readonly IBranchAccess _branch = branch;
    private readonly IJournalService _journal = journal;

    public async Task<PagedResult<LotListItem>> ListLotsAsync(PageRequest page, ConsignmentLotStatus? status, Guid? consignorId, CancellationToken ct)
    {
        var access = await _branch.GetAsync(ct);
        // A null FilterBranchId makes the Where below keep lots of every branch.
        var branchId = access.FilterBranchId;
        var q = _db.ConsignmentLots.AsNoTracking()
            .Where(l => branchId == null || l.BranchId == branchId.Value);
        // Status is compared as its integer value on both sides.
        if (status is not null) q = q.Where(l => (int)l.Status == (int)status);
        if (consignorId is not null) q = q.Where(l => l.ConsignorPartyId == consignorId.Value);
        if (page.From is { } from) q = q.Where(l => l.Date >= from);
        if (page.To is { } to) q = q.Where(l => l.Date <= to);
        // Each pattern adds its own Where, so a lot must match every term. A term may match the
        // number, the note or the consignor's name, with backslash as the escape character.
        if (!string.IsNullOrWhiteSpace(page.Search))
            foreach (var pat in SearchTerms.Patterns(page.Search))
                q = q.Where(l => EF.Functions.ILike(l.Number, pat, "\\") || (l.Note != null && EF.Functions.ILike(l.Note, pat, "\\"))
                    || _db.Parties.Any(p => p.Id == l.ConsignorPartyId && EF.Functions.ILike(p.Name, pat, "\\")));

        // Counted before Skip/Take, so total covers all filtered lots, not just this page.
        var total = await q.CountAsync(ct);
        // Sort keys are "date" and "number". When Apply returns null, the order falls back to
        // newest date, then number descending. Number descending also breaks ties for a chosen
        // sort.
        var rows = await (SortMap.For<ConsignmentLot>(q)
                .Add("date", l => l.Date)
                .Add("number", l => l.Number)
                .Apply(q, page.Sort)?.ThenByDescending(l => l.Number) ?? q.OrderByDescending(l => l.Date).ThenByDescending(l => l.Number))
            .Skip(page.Skip).Take(page.NormalizedSize)
            .Select(l => new { l.Id, l.Number, l.ConsignorPartyId, l.Date, l.Status, l.Note })
            .ToListAsync(ct);

        // Only this page's ids are used, so the aggregate queries below stay bounded by the page
        // size.
        var ids = rows.Select(l => l.Id).ToList();
        // Lots with no lines get no dictionary entry.
        var lines = await _db.ConsignmentLotLines.AsNoTracking()
            .Where(l => ids.Contains(l.ConsignmentLotId))
            .GroupBy(l => l.ConsignmentLotId)
            .Select(g => new
            {
                Lot = g.Key,
                Received = g.Sum(x => x.QtyReceived),
                Sold = g.Sum(x => x.QtySold),
                Returned = g.Sum(x => x.QtyReturned),
                Wasted = g.Sum(x => x.QtyWasted)
            })
            .ToDictionaryAsync(x => x.Lot, ct);
        var gross = await GrossByLotAsync(ids, ct);
        // A lot may have several non-cancelled settlements; the mapping below takes the first
        // found.
        var pattis = await _db.ConsignmentSettlements.AsNoTracking()
            .Where(s => ids.Contains(s.ConsignmentLotId) && s.Status != DocumentStatus.Cancelled)
            .Select(s => new { s.ConsignmentLotId, s.Id, s.Number })
            .ToListAsync(ct);
        var names = await PartyNamesAsync(rows.Select(l => l.ConsignorPartyId), ct);

        return new PagedResult<LotListItem>(
            rows.Select(l =>
            {
                // When t is null the lot has no lines, and all quantities become 0.
                lines.TryGetValue(l.Id, out var t);
                var patti = pattis.FirstOrDefault(s => s.ConsignmentLotId == l.Id);
                // Remaining stock is received minus sold, returned and wasted. For example, 10
                // received, 6 sold, 1 returned and 1 wasted leaves 2. A missing consignor name
                // shows as "—".
                return new LotListItem(
                    l.Id, l.Number, l.ConsignorPartyId,
                    names.GetValueOrDefault(l.ConsignorPartyId, "—"), l.Date, l.Status,
                    t?.Received ?? 0m, t?.Sold ?? 0m,
                    t is null ? 0m : t.Received - t.Sold - t.Returned - t.Wasted,
                    gross.GetValueOrDefault(l.Id, 0m), patti?.Id, patti?.Number, l.Note);
            }).ToList(),
            total, page.NormalizedPage, page.NormalizedSize);
    }

    /// <summary>What each lot sold for: the consignment amount on lines of bills that are not cancelled.</summary>
    private async Task<Dictionary<Guid, decimal>> GrossByLotAsync(List<Guid> lotIds, CancellationToken ct)
    {
        // An empty page skips the query entirely.
        if (lotIds.Count == 0) return new Dictionary<Guid, decimal>();
        // Only invoice lines tied to one of the lots count, and only when their invoice is not
        // cancelled.
        return await _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.ConsignmentLotId != null && lotIds.Contains(l.ConsignmentLotId.Value)
                && _db.SalesInvoices.Any(i => i.Id == l.SalesInvoiceId && i.Status != DocumentStatus.Cancelled))
            .GroupBy(l => l.ConsignmentLotId!.Value)
            .Select(g => new { Lot = g.Key, Gross = g.Sum(x => x.ConsignmentAmount) })
            .ToDictionaryAsync(x => x.Lot, x => x.Gross, ct);
    }
}
