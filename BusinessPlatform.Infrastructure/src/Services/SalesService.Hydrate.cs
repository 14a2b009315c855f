using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SalesService : ISalesService
{
    // Fills SalesLineDto.LotDate/ExpiryDate from the stock movements each line took (a per-line
    // GROUP BY over the invoice's SALE movements — no JOIN, one aggregate query). A lot-tracked SALE
    // movement carries the lot's ReceivedOn/ExpiryDate, so the dates are exact whatever lot(s) were drawn.
    // A no-op for lines whose movements carry no batch (non-pharmacy stock, services).
    private async Task<SalesInvoiceDto> HydrateLotDatesAsync(SalesInvoice inv, SalesInvoiceDto dto, CancellationToken ct)
    {
        var lineIds = inv.Lines.Select(l => l.Id).ToList();
        var taken = await _db.StockMovements.AsNoTracking()
            .Where(m => m.SourceDocumentType == AllocationTargetType.Sale
                     && m.SourceDocumentId == inv.Id
                     && m.MovementType == MovementType.Sale   // the outbound SALE movements only — not
                     && m.QtyBaseDelta < 0                    // inbound reversal rows
                     && m.SourceLineId != null && lineIds.Contains(m.SourceLineId.Value))
            .GroupBy(m => new { LineId = m.SourceLineId!.Value, m.ProductId, m.BatchNo, m.ReceivedOn, m.ExpiryDate })
            .Select(g => new { g.Key.LineId, g.Key.ProductId, g.Key.BatchNo, g.Key.ReceivedOn, g.Key.ExpiryDate, Qty = g.Sum(x => -x.QtyBaseDelta) })
            .ToListAsync(ct);
        // One batched movement anywhere on the invoice is enough to enrich every line; otherwise
        // the DTO is returned untouched.
        if (!taken.Any(t => !string.IsNullOrEmpty(t.BatchNo))) return dto;   // not a lot-tracked sale → nothing to show

        var ordered = inv.Lines.OrderBy(l => l.LineNo).ToList();
        var lines = dto.Lines.Select((dl, i) =>
        {
            // Index pairing assumes dto.Lines has the same count and LineNo order as inv.Lines; a
            // mismatch misattributes lots or throws on index.
            var line = ordered[i];   // Lines project in LineNo order — same ordering as at creation
            // Matching ProductId as well as LineId drops movements that do not belong to the
            // line's own product.
            var t = taken
                .Where(x => x.LineId == line.Id && x.ProductId == line.ProductId && !string.IsNullOrEmpty(x.BatchNo))
                .OrderByDescending(x => x.Qty).ThenBy(x => x.BatchNo)   // dominant lot first
                .ToList();
            if (!t.Any())
                return dl;   // a service / non-pharmacy line: no lot dimension, leave the columns blank
            // Multiple lots on one line: the latest ReceivedOn and the earliest ExpiryDate across them.
            var lot = t.Max(x => x.ReceivedOn);
            var exp = t.Min(x => x.ExpiryDate);
            // An unset ReceivedOn (default) prints blank rather than 0001-01-01.
            return dl with
            {
                LotDate = lot == default ? null : lot.ToString("yyyy-MM-dd"),
                ExpiryDate = exp?.ToString("yyyy-MM-dd"),
            };
        }).ToList();
        return dto with { Lines = lines };
    }

    // Hydrates each redeemed line's CustomerPack.Name so the print-screen pill can show which pack the
    // line drew down — a bulk id query, then a name map. No JOIN.
    private async Task<SalesInvoiceDto> HydratePackNamesAsync(SalesInvoice inv, SalesInvoiceDto dto, CancellationToken ct)
    {
        // A line with PackAmount but no RedeemedPackId still passes this gate, yet gets no name
        // below.
        if (!inv.Lines.Any(l => l.PackAmount > 0m || l.RedeemedPackId.HasValue)) return dto;

        var packIds = inv.Lines.Where(l => l.RedeemedPackId.HasValue)
            .Select(l => l.RedeemedPackId!.Value).Distinct().ToList();
        // Skipping the query when there are no ids avoids a database round trip; Distinct keeps
        // the IN list short.
        var names = packIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.CustomerPacks.AsNoTracking()
                .Where(p => packIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        var ordered = inv.Lines.OrderBy(l => l.LineNo).ToList();
        var lines = dto.Lines.Select((dl, i) =>
        {
            // Same positional pairing rule as in the lot dates.
            var src = ordered[i]; // DTO projected in the same order
            // A pack id with no matching row leaves the line as it was instead of failing.
            if (src.RedeemedPackId is not { } packId || !names.TryGetValue(packId, out var name))
                return dl;
            return dl with { RedeemedPackName = name };
        }).ToList();
        return dto with { Lines = lines };
    }
}
