/*
 * Lists the lot lines of open consignment lots that still have stock left, for the current branch
 * filter and an optional product or variant, oldest lots first. One database query fetches the
 * lines with their remaining quantity. A second lookup then resolves consignor names before the
 * rows become DTOs.
 */
using BusinessPlatform.Application;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Domain.Consignment;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Open consignment lots: lines of lots with status Open whose remaining
/// quantity (received - sold - returned - wasted) is still above zero.
/// </summary>
public sealed partial class ConsignmentService : IConsignmentService
{
    /// <summary>
    /// A null productId or variantId drops that filter, so passing both as null returns every open
    /// line in branch scope.
    /// </summary>
    public async Task<IReadOnlyList<OpenLotDto>> OpenLotsAsync(
        Guid? productId, Guid? variantId, CancellationToken ct)
    {
        // Null = all branches, else the selected branch only.
        var branch = (await _branch.GetAsync(ct)).FilterBranchId;

        // Take follows the ordering, so the 500-row cap keeps the oldest lots. For example,
        // received 10, sold 4, returned 1 and wasted 5 leaves 0, so that line is excluded.
        var rows = await _db.ConsignmentLotLines.AsNoTracking()
            .Join(_db.ConsignmentLots.AsNoTracking(),
                l => l.ConsignmentLotId, lot => lot.Id, (l, lot) => new { l, lot })
            .Where(x => x.lot.Status == ConsignmentLotStatus.Open
                && (branch == null || x.lot.BranchId == branch)
                && (productId == null || x.l.ProductId == productId)
                && (variantId == null || x.l.VariantId == variantId)
                && x.l.QtyReceived - x.l.QtySold - x.l.QtyReturned - x.l.QtyWasted > 0)
            .OrderBy(x => x.lot.Date).ThenBy(x => x.lot.Number)
            .Select(x => new
            {
                LotId = x.lot.Id, x.lot.Number, x.lot.ConsignorPartyId, x.lot.Date,
                x.l.ProductId, x.l.VariantId,
                Remaining = x.l.QtyReceived - x.l.QtySold - x.l.QtyReturned - x.l.QtyWasted,
            })
            .Take(500)
            .ToListAsync(ct);

        // Consignor names are fetched in one batch for all rows, after the lines are loaded.
        var names = await PartyNamesAsync(rows.Select(r => r.ConsignorPartyId), ct);
        // A consignor absent from the name map gets an empty name rather than null.
        return rows
            .Select(r => new OpenLotDto(r.LotId, r.Number, r.ConsignorPartyId,
                names.GetValueOrDefault(r.ConsignorPartyId) ?? "", r.Date,
                r.ProductId, r.VariantId, r.Remaining))
            .ToList();
    }
}
