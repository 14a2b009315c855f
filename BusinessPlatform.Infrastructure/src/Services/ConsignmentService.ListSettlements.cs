/*
 * Lists consignment settlements one page at a time, filtered by the current branch, an inclusive
 * date range and search terms. The filtered query is counted, then paged and projected to plain
 * columns. Lot numbers and consignor names for just that page are fetched in batches and joined in
 * memory into the list items.
 */
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ConsignmentService : IConsignmentService
{
    public async Task<PagedResult<SettlementListItem>> ListSettlementsAsync(PageRequest page, CancellationToken ct)
    {
        // A null filter branch disables the branch condition, so settlements from all branches are
        // listed.
        var branch = (await _branch.GetAsync(ct)).FilterBranchId;

        var q = _db.ConsignmentSettlements.AsNoTracking()
            .Where(s => branch == null || s.BranchId == branch);
        if (page.From is { } from)
        {
            q = q.Where(s => s.Date >= from);
        }

        if (page.To is { } to)
        {
            q = q.Where(s => s.Date <= to);
        }

        if (!string.IsNullOrWhiteSpace(page.Search))
        {
            foreach (var p in SearchTerms.Patterns(page.Search))
            {
                var px = p;
                // Each pattern adds its own Where, so every term must match either the settlement
                // number or the consignor's name; backslash is the escape character.
                q = q.Where(s => EF.Functions.ILike(s.Number, px, "\\") ||
                                 _db.Parties.Any(party => party.Id == s.ConsignorPartyId && EF.Functions.ILike(party.Name, px, "\\")));
            }
        }

        // Counted before Skip/Take, so the total covers all matches, not just this page.
        var total = await q.CountAsync(ct);
        // Number breaks ties on equal dates, keeping page boundaries stable.
        var raw = await q.OrderByDescending(s => s.Date).ThenByDescending(s => s.Number)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .Select(s => new
            {
                s.Id, s.Number, s.ConsignmentLotId, s.ConsignorPartyId, s.Date, s.Status,
                s.GrossSales, s.CommissionAmount, s.NetPayable
            })
            .ToListAsync(ct);

        var lotIds = raw.Select(r => r.ConsignmentLotId).ToList();
        var lotNumbers = await _db.ConsignmentLots.AsNoTracking()
            .Where(l => lotIds.Contains(l.Id)).ToDictionaryAsync(l => l.Id, l => l.Number, ct);
        var names = await PartyNamesAsync(raw.Select(r => r.ConsignorPartyId), ct);
        // A lot or consignor missing from the lookups yields null instead of throwing.
        var result = new PagedResult<SettlementListItem>(
            raw.Select(r => new SettlementListItem(r.Id, r.Number, lotNumbers.GetValueOrDefault(r.ConsignmentLotId), names.GetValueOrDefault(r.ConsignorPartyId),
                r.Date, r.Status, r.GrossSales, r.CommissionAmount, r.NetPayable)).ToList(),
            total, page.NormalizedPage, page.NormalizedSize);

        return result;
    }
}
