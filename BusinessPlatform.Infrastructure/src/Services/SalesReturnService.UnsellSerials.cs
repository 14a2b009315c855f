using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Partial sales return against an invoice (multi-item, per-line qty/restock).
/// </summary>
/// <remarks>
/// <b>Serials.</b> Where the invoice named its serials, the return names which of them come back. A serial
/// that a warranty claim already put back on the shelf is not shelved again; it only counts against the qty.
/// </remarks>
public sealed partial class SalesReturnService : ISalesReturnService
{
    private async global::System.Threading.Tasks.Task<BusinessPlatform.Application.Common.Result> UnsellReturnedSerialsAsync(global::System.Guid invoiceId, global::System.Collections.Generic.List<(BusinessPlatform.Domain.Catalog.Product Product, global::System.Guid? VariantId, decimal Qty, global::System.Collections.Generic.List<string> Serials, bool WarrantyReplacement)> back, System.Guid returnId, Guid warehouseId, global::System.Collections.Generic.HashSet<string> shelvedByWarranty, global::System.Threading.CancellationToken ct)
    {
        var productIds = back.Select(b => b.Product.Id).Distinct().ToList();
        // Only serials still marked Sold count, so serials that already came back cannot be
        // returned twice.
        var onInvoice = await _db.ProductSerials.AsNoTracking()
            .Where(x => x.SalesInvoiceId == invoiceId && x.Status == SerialStatus.Sold && productIds.Contains(x.ProductId))
            .Select(x => new { x.ProductId, x.VariantId, x.Serial })
            .ToListAsync(ct);

        var shelf = new HashSet<string>(StringComparer.Ordinal);
        // Warranty serials are normalized like the invoice serials below, so the set lookups
        // compare the same form.
        shelvedByWarranty = shelvedByWarranty.Select(SerialLedger.Norm).ToHashSet(StringComparer.Ordinal);
        var senderOnShelf = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (product, variantId, back_, serials, warrantyReplacement) in back)
        {
            // the stock this invoice took for it, serial for serial
            var before = shelf.Count == 0
                ? new HashSet<string>(StringComparer.Ordinal)
                : new HashSet<string>(shelf, StringComparer.Ordinal);
            var ids = onInvoice
                .Where(x => x.ProductId == product.Id
                    && ((x.VariantId == variantId) || x.VariantId is null))
                .Select(x => SerialLedger.Norm(x.Serial)).Where(s => !shelf.Contains(s))
                .ToList();

            // Fractional qty is rounded down before counting serials, so 2.5 returned counts as 2.
            var qty = Math.Floor(back_);
            foreach (var s in serials)
            {
                // A named serial the warranty claim shelved but not open on this line still uses
                // up qty, without failing.
                if (shelvedByWarranty.Contains(s) && !ids.Contains(s))
                {
                    // the warranty claim already put this one back on the shelf: it only counts against the qty
                    qty--;
                    continue;
                }
                // This also rejects a serial an earlier line of this return already took.
                if (!ids.Contains(s))
                    return Result.Failure(Error.Validation(
                        $"IMEI/serial '{s}' of '{product.Name}' was not sold on this invoice, or has already come back."));
                shelf.Add(s);
                ids.Remove(s);
                qty--;
            }

            // sold serials a warranty claim already shelved come back with the return and count against the qty
            foreach (var s in ids.Where(shelvedByWarranty.Contains).ToList()) { shelf.Add(s); ids.Remove(s); qty--; }

            if (qty > decimal.Zero && ids.Count > 0)
            {
                // the qty the named serials leave open takes every remaining sold serial, or asks which ones
                if (qty < ids.Count)
                    return Result.Failure(Error.Validation(
                        $"Which IMEI/serial of '{product.Name}' is coming back? Choose it on the return."));
                ids.ForEach(s => shelf.Add(s));
            }

            // the serials this warranty-replacement line added to the shelf
            if (warrantyReplacement)
                senderOnShelf.UnionWith(shelf.Where(x => !before.Contains(x)));
        }

        // With no serial to shelve, the ledger is not called.
        if (shelf.Count > 0)
            await SerialLedger.UnsellAsync(_db, invoiceId, shelf, ct, returnId, warehouseId, senderOnShelf);

        return Result.Success();
    }
}
