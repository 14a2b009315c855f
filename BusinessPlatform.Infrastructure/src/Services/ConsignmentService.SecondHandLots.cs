/*
 * Builds a paged list of consignment lots with per-lot summary figures. ListLotsAsync filters lots
 * by status and consignor, limits them to the caller's branches through each lot's consignor,
 * counts the total and then fetches one page, newest first. Separate grouped queries, keyed by
 * that page's lot ids, then supply consignor names, item quantities, active reservations, invoiced
 * consignment money (from LotMoneyByLotAsync) and second-hand item status counts. These are merged
 * in memory, with zero or an empty name wherever a lookup has no entry.
 */
using BusinessPlatform.Application.Accounting;
using BusinessPlatform.Application.Accounting.Models;
using BusinessPlatform.Application.Accounting.PostingTemplates;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Application.Consignment.Content;
using BusinessPlatform.Application.NumberSeries;
using BusinessPlatform.Application.Sales.Content;
using BusinessPlatform.Application.Settings;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Consignors;
using BusinessPlatform.Domain.Compliance;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.SecondHand;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ConsignmentService : IConsignmentService
{
    /// <summary>
    /// Sum of consignment amounts on non-cancelled invoice lines, per lot.
    /// </summary>
    private async Task<Dictionary<Guid, decimal>> LotMoneyByLotAsync(List<Guid> lotIds, CancellationToken ct)
    {
        // Returns an empty map without querying when no ids are given, which happens when
        // ListLotsAsync fetches an empty page.
        if (lotIds.Count == 0) return new Dictionary<Guid, decimal>();

        // Joins each line to its invoice so that lines on cancelled invoices are dropped, then
        // sums ConsignmentAmount per lot. For example, lines of 12.50 and 7.50 on open invoices
        // plus 5 on a cancelled invoice give 20 for that lot. A lot with no qualifying lines gets
        // no key, so callers must supply a default.
        var rows = await (from l in _db.SalesInvoiceLines.AsNoTracking()
                          join i in _db.SalesInvoices.AsNoTracking() on l.SalesInvoiceId equals i.Id
                          where l.ConsignmentLotId != null && lotIds.Contains(l.ConsignmentLotId.Value)
                                && i.Status != SalesInvoiceStatus.Cancelled
                          group l by l.ConsignmentLotId!.Value into g
                          select new { Lot = g.Key, Amount = g.Sum(x => x.ConsignmentAmount) })
            .ToDictionaryAsync(x => x.Lot, x => x.Amount, ct);

        return rows;
    }

    public async Task<PagedResult<LotListItem>> ListLotsAsync(ConsignmentLotStatus? status, Guid? consignorId,
        PageRequest page, CancellationToken ct)
    {
        // Unless access is unlimited, the join below keeps only lots whose consignor has a branch
        // in the allowed set, so lots of consignors with no branch are hidden.
        var access = await _branches.ResolveAsync(ct);

        IQueryable<ConsignmentLot> query = _db.ConsignmentLots.AsNoTracking();
        if (status is not null) query = query.Where(l => l.Status == status);
        if (consignorId is not null) query = query.Where(l => l.ConsignorId == consignorId);

        // Branch gating flows through the consignor's branch.
        query = access.IsUnlimited
            ? query
            : query.Join(_db.Consignors.AsNoTracking(), l => l.ConsignorId, c => c.Id, (l, c) => new { l, c })
                   .Where(x => x.c.BranchId != null && access.BranchIds!.Contains(x.c.BranchId.Value))
                   .Select(x => x.l);

        // Counted on the filtered, branch-gated query before paging, so the total covers all
        // matching lots and not just this page.
        var total = await query.CountAsync(ct);
        // Sorts by creation time, newest first, then pages, and projects only the columns the list
        // row needs.
        var lots = await query.OrderByDescending(l => l.CreatedAtUtc)
            .Skip(page.Skip).Take(page.Take)
            .Select(l => new
            {
                l.Id, l.Barcode, l.ConsignorId, l.AcceptedAtUtc,
                l.Status, l.MarkdownStep,
            })
            .ToListAsync(ct);

        // The page's lot ids and distinct consignor ids drive every lookup below, so each query
        // reads only rows for lots on this page.
        var lotIds = lots.Select(l => l.Id).ToList();
        var consignorIds = lots.Select(l => l.ConsignorId).Distinct().ToList();

        // Back-filled summary lookups: resolved names, quantities, amounts and
        // counts for the page's lot ids.
        var consignorNames = await _db.Consignors.AsNoTracking().Where(c => consignorIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        // Sums scanned and recognised quantities over each lot's items; a lot with no items has no
        // entry and shows 0.
        var qtyByLot = await _db.ConsignmentLotItems.AsNoTracking().Where(x => lotIds.Contains(x.ConsignmentLotId))
            .GroupBy(x => x.ConsignmentLotId)
            .Select(g => new
            {
                Lot = g.Key,
                Scanned = g.Sum(x => x.QtyScanned),
                Recognised = g.Sum(x => x.QtyRecognised),
            })
            .ToDictionaryAsync(x => x.Lot, ct);

        // Counts each lot's reservations whose status is anything other than Released.
        var reservationCounts = await _db.ConsignmentReservations.AsNoTracking().Where(r => lotIds.Contains(r.ConsignmentLotId))
            .GroupBy(r => r.ConsignmentLotId)
            .Select(g => new { Lot = g.Key, Active = g.Count(r => r.Status != ConsignmentReservationStatus.Released) })
            .ToDictionaryAsync(x => x.Lot, x => x.Active, ct);

        var moneyByLot = await LotMoneyByLotAsync(lotIds, ct);

        // Counts only items in Sold status per lot.
        var soldCountByLot = await _db.SecondHandItems.AsNoTracking()
            .Where(i => i.ConsignmentLotId != null && lotIds.Contains(i.ConsignmentLotId!.Value) && i.Status == SecondHandItemStatus.Sold)
            .GroupBy(x => x.ConsignmentLotId!.Value)
            .Select(g => new { Lot = g.Key, Sold = g.Count() })
            .ToDictionaryAsync(x => x.Lot, x => x.Sold, ct);

        // Counts Sold, Held and Counted items per lot in one grouped pass. Items in any other
        // status fall into none of these counts, and a lot with no linked items has no key.
        var soldCounts = await _db.SecondHandItems.AsNoTracking()
            .Where(i => i.ConsignmentLotId != null && lotIds.Contains(i.ConsignmentLotId!.Value))
            .GroupBy(i => i.ConsignmentLotId!.Value)
            .Select(g => new
            {
                Lot = g.Key,
                Sold = g.Count(i => i.Status == SecondHandItemStatus.Sold),
                Held = g.Count(i => i.Status == SecondHandItemStatus.Held),
                Counted = g.Count(i => i.Status == SecondHandItemStatus.Counted),
            })
            .ToDictionaryAsync(x => x.Lot, ct);

        // Looks up each row's values by lot id, falling back to 0 or an empty name. The invoiced
        // money fills two positions and literal zeros fill three others. The first sold figure
        // comes from soldCountByLot and is 0 when the lot has no linked items.
        var items = lots.Select(l => new LotListItem(
            l.Id, l.Barcode, l.ConsignorId, consignorNames.GetValueOrDefault(l.ConsignorId, ""),
            qtyByLot.TryGetValue(l.Id, out var q) ? q.Scanned : 0, l.AcceptedAtUtc,
            qtyByLot.TryGetValue(l.Id, out var q2) ? q2.Recognised : 0,
            moneyByLot.GetValueOrDefault(l.Id, 0m), 0m,
            moneyByLot.GetValueOrDefault(l.Id, 0m), 0m, 0m,
            reservationCounts.GetValueOrDefault(l.Id, 0), l.Status,
            soldCounts.TryGetValue(l.Id, out var sc) ? soldCountByLot.GetValueOrDefault(l.Id, 0) : 0, l.MarkdownStep,
            soldCounts.TryGetValue(l.Id, out var sc2) ? sc2.Sold : 0,
            soldCounts.TryGetValue(l.Id, out var sc3) ? sc3.Held : 0,
            soldCounts.TryGetValue(l.Id, out var sc4) ? sc4.Counted : 0)).ToList();

        // Pairs the page's rows with the pre-paging total and the requested page number and size.
        return new PagedResult<LotListItem>(items, total, page.Page, page.PageSize);
    }
}
