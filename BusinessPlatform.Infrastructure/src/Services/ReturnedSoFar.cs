using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// How much stock each item has ALREADY gone back, per product/variant, in base units, computed in exactly one place.
/// </summary>
/// <remarks>
/// ONE query group-summing <c>SalesReturnLine</c> joined to the return — NOT a fetch-then-group-in-memory. A bill can
/// have several returns over its life.
/// <para>
/// Excludes <c>Cancelled</c>: a cancelled draft did not go back on anything. The return's <c>SalesInvoiceId</c> is only
/// ever read as a <i>filter</i> (it becomes a SQL WHERE), never hydrated.
/// </para>
/// </remarks>
internal static class ReturnedSoFar
{
    /// <summary>What has come back against one sales invoice, summed per product/variant (base units).</summary>
    public static Task<Dictionary<ReturnItem, decimal>> ForSalesInvoiceAsync(
        AppDbContext db, Guid salesInvoiceId, CancellationToken ct) =>
        db.SalesReturns.AsNoTracking()
            .Where(live => live.Status != DocumentStatus.Cancelled)
            .Where(r => r.SalesInvoiceId == salesInvoiceId)
            .Join(db.SalesReturnLines.AsNoTracking(),
                r => r.Id, l => l.SalesReturnId, (r, l) => new { r, l })
            .GroupBy(x => new { x.l.ProductId, x.l.VariantId })
            .Select(g => new { g.Key.ProductId, g.Key.VariantId, QtyBase = g.Sum(x => x.l.QtyBase) })
            .ToDictionaryAsync(x => new ReturnItem(x.ProductId, x.VariantId), x => x.QtyBase, ct);

    /// <summary>
    /// What has come back against one purchase, summed per product/variant (base units).
    /// </summary>
    /// <remarks>
    /// The mirror of <see cref="ForSalesInvoiceAsync"/>, and reads the same way. Excludes <c>Cancelled</c>.
    /// </remarks>
    public static Task<Dictionary<ReturnItem, decimal>> ForPurchaseAsync(
        AppDbContext db, Guid purchaseId, CancellationToken ct) =>
        db.PurchaseReturns.AsNoTracking()
            .Where(live => live.Status != DocumentStatus.Cancelled)
            .Where(r => r.PurchaseId == purchaseId)
            .Join(db.PurchaseReturnLines.AsNoTracking(),
                r => r.Id, l => l.PurchaseReturnId, (r, l) => new { r, l })
            .GroupBy(x => new { x.l.ProductId, x.l.VariantId })
            .Select(g => new { g.Key.ProductId, g.Key.VariantId, QtyBase = g.Sum(x => x.l.QtyBase) })
            .ToDictionaryAsync(x => new ReturnItem(x.ProductId, x.VariantId), x => x.QtyBase, ct);

    /// <summary>
    /// Spreads the already-returned totals back over a return's lines IN SUBMIT ORDER, returning each line's share of
    /// its own line amount, rounded to 6 dp.
    /// </summary>
    /// <remarks>
    /// The draw has to come off the BASE quantity, because the map is denominated in base: a line of two boxes would
    /// otherwise draw two units and leave too much for a LATER line. A line without a positive base quantity is
    /// skipped without drawing.
    /// </remarks>
    public static Dictionary<int, decimal> AcrossLines(
        IEnumerable<(int Index, Guid ProductId, Guid? VariantId, decimal LineCurrency, decimal QtyBase)> lines,
        IReadOnlyDictionary<ReturnItem, decimal> returnedByItem)
    {
        // A copy, so the caller's map is left untouched while draws made by earlier lines carry
        // over to later lines of the same item.
        var remaining = new Dictionary<ReturnItem, decimal>(returnedByItem);
        var perLine = new Dictionary<int, decimal>();
        // Lines are served in index order whatever order they arrive in, so earlier lines absorb
        // the returned quantity first.
        foreach (var line in lines.OrderBy(x => x.Index))
        {
            // A line with no base quantity has nothing to draw, and its share could not be divided out.
            if (line.QtyBase <= 0) continue;
            var item = new ReturnItem(line.ProductId, line.VariantId);
            // An item never returned, or already used up by earlier lines, gets no entry at all;
            // callers must treat a missing index as zero.
            if (!remaining.TryGetValue(item, out var left) || left <= 0) continue;

            // E.g. 5 returned and lines of 3 then 4 of the same item: the first draws 3 and leaves
            // 2, the second draws only 2.
            var drawn = Math.Min(left, line.QtyBase);
            remaining[item] = left - drawn;
            // Pro rata on base quantity. E.g. 2 drawn from a line of 4 worth 100 gives 2 × 100 / 4
            // = 50.
            perLine[line.Index] = Math.Round(drawn * line.LineCurrency / line.QtyBase, 6);
        }
        return perLine;
    }
}
