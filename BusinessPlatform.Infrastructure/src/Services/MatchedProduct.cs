/*
 * Totals, per sales invoice or purchase, the base quantity of one product on the document and how
 * much of it non-draft returns reverse. Each public method runs two read-only queries grouped by
 * document and variant, then passes both row sets to Shape. Shape caps each variant's returned
 * quantity at what the document carries and sums the results per document. No state is kept
 * between calls.
 */
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Product-attributed amounts for the documents the credit-note drill lists. A declared product
/// reaches its variants' lines; returns are matched per variant and the result is keyed per document.
/// </summary>
internal static class MatchedProduct
{
    /// <summary>
    /// Per distinct document id. A return points at its document with a nullable id; returns
    /// without one are skipped.
    /// </summary>
    public static async Task<Dictionary<Guid, (decimal OnDocument, decimal Returned)>> ForSalesAsync(
        AppDbContext db,
        Guid productId,
        IReadOnlyCollection<Guid> invoiceIds,
        CancellationToken ct)
    {
        // An empty id list gives an empty dictionary without querying the database.
        if (invoiceIds.Count == 0)
        {
            return new Dictionary<Guid, (decimal, decimal)>();
        }

        // Grouping by variant as well as by invoice lets Shape compare returns variant by variant;
        // lines with a null VariantId form their own group.
        var onDoc = await db.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.ProductId == productId && invoiceIds.Contains(l.SalesInvoiceId))
            .GroupBy(l => new { l.SalesInvoiceId, l.VariantId })
            .Select(g => new { g.Key.SalesInvoiceId, g.Key.VariantId, Qty = g.Sum(x => x.QtyBase) })
            .ToListAsync(ct);

        // Only returns not in Draft count. Each is attributed to the invoice it references, so the
        // group key is that invoice id and not the return's own id.
        var returned = await (
                from r in db.SalesReturns.AsNoTracking()
                join l in db.SalesReturnLines.AsNoTracking() on r.Id equals l.SalesReturnId
                where r.Status != DocumentStatus.Draft
                    && r.SalesInvoiceId != null
                    && invoiceIds.Contains(r.SalesInvoiceId.Value)
                    && l.ProductId == productId
                group l by new { Doc = r.SalesInvoiceId.Value, l.VariantId } into g
                select new { g.Key.Doc, g.Key.VariantId, Qty = g.Sum(x => x.QtyBase) })
            .ToListAsync(ct);

        return Shape(
            onDoc.Select(x => (x.SalesInvoiceId, x.VariantId, x.Qty)),
            returned.Select(x => (x.Doc, x.VariantId, x.Qty)));
    }

    /// <summary>
    /// Mirrors ForSalesAsync over purchase lines and purchase returns, with the same empty-input
    /// shortcut and draft exclusion.
    /// </summary>
    public static async Task<Dictionary<Guid, (decimal OnDocument, decimal Returned)>> ForPurchasesAsync(
        AppDbContext db,
        Guid productId,
        IReadOnlyCollection<Guid> purchaseIds,
        CancellationToken ct)
    {
        if (purchaseIds.Count == 0)
        {
            return new Dictionary<Guid, (decimal, decimal)>();
        }

        var onDoc = await db.PurchaseLines.AsNoTracking()
            .Where(l => l.ProductId == productId && purchaseIds.Contains(l.PurchaseId))
            .GroupBy(l => new { l.PurchaseId, l.VariantId })
            .Select(g => new { g.Key.PurchaseId, g.Key.VariantId, Qty = g.Sum(x => x.QtyBase) })
            .ToListAsync(ct);

        var returned = await (
                from r in db.PurchaseReturns.AsNoTracking()
                join l in db.PurchaseReturnLines.AsNoTracking() on r.Id equals l.PurchaseReturnId
                where r.Status != DocumentStatus.Draft
                    && r.PurchaseId != null
                    && purchaseIds.Contains(r.PurchaseId.Value)
                    && l.ProductId == productId
                group l by new { Doc = r.PurchaseId.Value, l.VariantId } into g
                select new { g.Key.Doc, g.Key.VariantId, Qty = g.Sum(x => x.QtyBase) })
            .ToListAsync(ct);

        return Shape(
            onDoc.Select(x => (x.PurchaseId, x.VariantId, x.Qty)),
            returned.Select(x => (x.Doc, x.VariantId, x.Qty)));
    }

    /// <summary>
    /// A reversal for a variant that is not on the document is ignored, and a variant's
    /// remainder never goes below zero.
    /// </summary>
    private static Dictionary<Guid, (decimal, decimal)> Shape(
        IEnumerable<(Guid Doc, Guid? VariantId, decimal Qty)> onDoc,
        IEnumerable<(Guid Doc, Guid? VariantId, decimal Qty)> returned)
    {
        // Keys are unique because the query already grouped by document and variant; a variant
        // with no return reads as zero below.
        var back = returned.ToDictionary(x => (x.Doc, x.VariantId), x => x.Qty);
        // Keys come only from on-document rows, so a document with no line for the product is
        // absent from the result. Example: lines V 10 and W 4 with returns V 12 and X 3 give
        // OnDocument 14 and Returned min(10,12)+min(4,0)=10; X is dropped.
        return onDoc.GroupBy(x => x.Doc)
            .ToDictionary(
                g => g.Key,
                g => (g.Sum(x => x.Qty), g.Sum(x => Math.Min(x.Qty, back.GetValueOrDefault((x.Doc, x.VariantId))))));
    }
}
