/*
 * Assembles the full read model for one consignment lot. Product names, unit symbols and variant
 * names are loaded first, from the ids on the lot's lines, and are then reused to label both the
 * lines and the sales. After that, separate queries fetch the lot's non-cancelled invoice lines,
 * the party names, the non-cancelled settlement and the consignor's advance balance. Totals are
 * summed in memory from the mapped lines and sales.
 */
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ConsignmentService : IConsignmentService
{
    /// <summary>
    /// Reads lot.Lines as already in memory. When there are no lines, the line totals come out as
    /// zero and the product lookup matches nothing.
    /// </summary>
    private async Task<LotDto> ToLotDtoAsync(ConsignmentLot lot, CancellationToken ct)
    {
        // Distinct keeps the Contains list free of repeats when several lines share a product.
        var productIds = lot.Lines.Select(l => l.ProductId).Distinct().ToList();
        // IgnoreQueryFilters turns off the global filters, so the explicit BusinessId check is the
        // only thing that limits products to the current business.
        var products = await _db.Products.AsNoTracking().IgnoreQueryFilters()
            .Where(p => p.BusinessId == _db.CurrentBusinessId && productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.BaseUnitId })
            .ToDictionaryAsync(p => p.Id, ct);
        // Units are looked up only for products that were found, keyed by their base unit id.
        var units = await UnitSymbolLookup.LoadAsync(_db, products.Values.Select(p => p.BaseUnitId), ct);
        // Variant names are taken from the lot's lines alone, and the sale labels below reuse the
        // same lookup.
        var variantNames = await VariantLineNames.LoadAsync(_db, lot.Lines.Select(l => l.VariantId), ct);

        // Remaining is received less sold, returned and wasted. A line whose product, unit or
        // variant isn't found gets an empty name or no variant part instead of failing.
        var lines = lot.Lines.OrderBy(l => l.LineNo).Select(l => new LotLineDto(
            l.Id, l.LineNo, l.ProductId, l.VariantId,
            VariantLineNames.Compose(products.TryGetValue(l.ProductId, out var p) ? p.Name : "", l.VariantId, variantNames),
            p is not null && units.TryGetValue(p.BaseUnitId, out var u) ? u : "",
            l.QtyReceived, l.QtySold, l.QtyReturned, l.QtyWasted, l.Remaining, l.Note)).ToList();

        // Sales made from this lot, excluding reversed invoices, with each
        // line's consignment amount.
        var sales = await _db.SalesInvoiceLines.AsNoTracking()
            .Join(_db.SalesInvoices.AsNoTracking(), l => l.SalesInvoiceId, i => i.Id,
                  (l, i) => new { l, i })
            .Where(x => x.l.ConsignmentLotId == lot.Id && x.i.Status != DocumentStatus.Cancelled)
            .OrderBy(x => x.i.Date).ThenBy(x => x.i.Number).ThenBy(x => x.l.LineNo)
            .Select(x => new
            {
                x.i.Id, x.i.Number, x.i.Date, x.i.PartyId, x.l.ProductId, x.l.VariantId,
                x.l.Qty, x.l.Rate, ConsignmentAmount = x.l.ConsignmentAmount,
            })
            .ToListAsync(ct);

        // The consignor is appended so that a single lookup covers both the sale parties and the
        // header's consignor name.
        var partyNames = await PartyNamesAsync(sales.Select(r => r.PartyId).Append(lot.ConsignorPartyId), ct);
        // Product names come from the dictionary built from the lot's lines, so a sale product
        // that is not on any line gets an empty name.
        var saleDtos = sales.Select(r => new LotSaleDto(
            r.Id, r.Number, r.Date, r.PartyId,
            partyNames.GetValueOrDefault(r.PartyId, ""),
            VariantLineNames.Compose(products.TryGetValue(r.ProductId, out var sp) ? sp.Name : "", r.VariantId, variantNames),
            r.Qty, r.Rate, r.ConsignmentAmount)).ToList();

        // The settlement of this lot that is not reversed, if any.
        var settlement = await _db.ConsignmentSettlements.AsNoTracking()
            .Where(s => s.ConsignmentLotId == lot.Id && s.Status != DocumentStatus.Cancelled)
            .Select(s => new SettlementSummary(s.Id, s.Number, s.Date, s.NetPayable))
            .FirstOrDefaultAsync(ct);

        // Unapplied portion of this consignor's advances.
        var advanceBalance = await _db.ConsignmentAdvances.AsNoTracking()
            .Where(a => a.ConsignorPartyId == lot.ConsignorPartyId && a.Status != DocumentStatus.Cancelled)
            .SumAsync(a => (decimal?)(a.Amount - a.AppliedAmount), ct) ?? 0;

        // Totals are summed from the mapped DTOs, not from the database. For example, lines
        // received 10 and 5 and sold 4 and 5 give Received 15 and Sold 9.
        return new LotDto(
            lot.Id, lot.Number, lot.ConsignorPartyId,
            partyNames.GetValueOrDefault(lot.ConsignorPartyId, ""),
            lot.WarehouseId, lot.Date, lot.Status, lot.CommissionPercent,
            lot.CommissionPerUnit, lot.Note, lines, saleDtos, saleDtos.Sum(s => s.Amount),
            lines.Sum(l => l.Received), lines.Sum(l => l.Sold), lines.Sum(l => l.Remaining),
            advanceBalance, settlement);
    }
}
