using System.Linq.Expressions;
using BusinessPlatform.Application.Reports;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    // Kütlesel/hacimsel hareketlerin taban → belge birimi dönümü. Hareketin kaynak
    // satırını ve o satırın belge birimini bulup "N paket" / "M kg" dökümü için
    // miktarı üretir; sorgular toplu çalışır (N+1 yok):
    //   1) hareket → kaynak satır (SalesInvoiceLine/PurchaseLine/SalesReturnLine/
    //      PurchaseReturnLine), yalnızca SourceLineId dolu hareketler;
    //   2) kaynak satır → o satırın KENDİ belge birimi (productId uyuşmazsa, birim
    //      boşsa, birim ürünün taban birimiyse, QtyBase=0 ise o hareket atlanır —
    //      başkasının birimiyle tahmin YOK);
    //   3) |QtyBaseDelta| / |kaynak.QtyBase| × |kaynak.Qty|, 3 haneye yuvarlanır;
    //      ürünün taban birimi canlı üründen (BaseUnitId) alınır.
    // Eşleştirilemeyen hareket sonuçta yer almaz.
    public async Task<IReadOnlyDictionary<Guid, (decimal Qty, string UnitSymbol, string ProductUnitSymbol)>> EnrichWeightItemsAsync(
        IReadOnlyList<StockMovementRow> rows, CancellationToken ct)
    {
        var result = new Dictionary<Guid, (decimal Qty, string UnitSymbol, string ProductUnitSymbol)>();
        if (rows.Count == 0)
        {
            return result;
        }

        var ids = rows.Select(r => r.Id).ToList();
        // Only movements with a source line can be mapped. Rows that are not found here drop out
        // of the result.
        var resolved = await _db.StockMovements.AsNoTracking()
            .Where(m => ids.Contains(m.Id) && m.SourceLineId != null)
            .Select(m => new { m.Id, LineId = m.SourceLineId!.Value, m.ProductId, m.QtyBaseDelta })
            .ToListAsync(ct);
        if (resolved.Count == 0)
        {
            return result;
        }

        var lineIds = resolved.Select(l => l.LineId).Distinct().ToList();
        // The four line tables are queried one after another, and the same id list is sent to
        // each. If an id turns up in more than one table, GroupBy keeps the first match in the
        // order invoice, purchase, sales return, purchase return.
        var lines = (await _db.SalesInvoiceLines.AsNoTracking().Where(l => lineIds.Contains(l.Id))
                .Select(l => new { l.Id, l.ProductId, l.Qty, l.QtyBase, l.UnitId }).ToListAsync(ct))
            .Concat(await _db.PurchaseLines.AsNoTracking().Where(l => lineIds.Contains(l.Id))
                .Select(l => new { l.Id, l.ProductId, l.Qty, l.QtyBase, l.UnitId }).ToListAsync(ct))
            .Concat(await _db.SalesReturnLines.AsNoTracking().Where(l => lineIds.Contains(l.Id))
                .Select(l => new { l.Id, l.ProductId, l.Qty, l.QtyBase, l.UnitId }).ToListAsync(ct))
            .Concat(await _db.PurchaseReturnLines.AsNoTracking().Where(l => lineIds.Contains(l.Id))
                .Select(l => new { l.Id, l.ProductId, l.Qty, l.QtyBase, l.UnitId }).ToListAsync(ct))
            .GroupBy(l => l.Id).ToDictionary(g => g.Key, g => g.First());

        var productIds = resolved.Select(l => l.ProductId).Distinct().ToList();
        // Query filters are ignored so that filtered-out products still yield their base unit. The
        // base unit comes from the product as it stands now, not from the line.
        var baseUnits = await _db.Products.AsNoTracking().IgnoreQueryFilters()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.BaseUnitId, ct);

        // One batched lookup loads the symbols for both document units and base units.
        var unitSymbols = await UnitSymbolLookup.LoadAsync(
            _db, lines.Values.Select(l => l.UnitId).Concat(baseUnits.Values), ct);

        foreach (var res in resolved)
        {
            // Each guard skips the movement and never guesses. A product mismatch means the line
            // belongs to another product. A line already in the product's base unit needs no
            // second display. Both unit symbols must be found as well.
            if (!lines.TryGetValue(res.LineId, out var line)
                || !baseUnits.TryGetValue(res.ProductId, out var baseUnitId)
                || line.ProductId != res.ProductId
                || line.UnitId == baseUnitId                                // canlı ürünün kendi birimi → zaten taban-birimli, yedek gösterim yok
                || line.UnitId == Guid.Empty
                || line.QtyBase == 0m
                || !unitSymbols.TryGetValue(line.UnitId, out var documentSymbol)
                || !unitSymbols.TryGetValue(baseUnitId, out var productSymbol))
            {
                continue;
            }
            // Works in magnitudes, so a return or an outgoing movement still gives a positive
            // document quantity. Example: delta -250 against a line of QtyBase 1000 and Qty 4
            // gives 0.25 × 4 = 1.000. QtyBase is known to be nonzero here because of the guard
            // above.
            var ratio = Math.Abs(res.QtyBaseDelta) / Math.Abs(line.QtyBase);
            result[res.Id] = (Math.Round(ratio * Math.Abs(line.Qty), 3), documentSymbol, productSymbol);
        }
        return result;
    }
}
