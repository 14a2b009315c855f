/*
 * Builds the impact-preview list of documents linked to a sales or purchase invoice by querying
 * allocations, payments and returns through _db. A van-bound user is screened first and gets an
 * empty list unless the invoice is a sales invoice from the van's warehouse. The
 * payment-allocation rows and return rows are merged into one list sorted by date and number.
 */
using System.Linq;
using System.Text.Json;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    // ── Related documents (impact preview) ─────────────────────────────
    // Lists a document's connections: the allocated invoice↔receipt links and the
    // returns-against-this-invoice links. A van seller only sees the links of sales
    // invoices from the van's own warehouse.
    public async Task<IReadOnlyList<RelatedDocDto>> RelatedDocumentsAsync(string docType, Guid id, CancellationToken ct)
    {
        // Shared accumulator for both the allocation pass and the return pass, so their rows are
        // sorted together at the end.
        var list = new List<RelatedDocDto>();

        // With a van in scope, any docType other than "sales", or a sales id that does not match
        // an invoice in the van's warehouse, ends the call here with no rows.
        if (await _branchAccess.GetAsync(ct) is { Van: { } relVan } && (docType != "sales" || !await _db.SalesInvoices.AsNoTracking().AnyAsync(i => i.Id == id && i.WarehouseId == relVan.WarehouseId, ct)))
            return [];

        // A docType other than "sales" or "purchase" leaves tt null and matches neither return
        // branch, so the result is an empty list.
        var tt = docType == "sales" ? AllocationTargetType.SalesInvoice
               : docType == "purchase" ? AllocationTargetType.Purchase
               : (AllocationTargetType?)null;

        // Receipts / payments allocated to this invoice (receipt ↔ invoice). Cancelled
        // payments are left out.
        if (tt.HasValue)
        {
            // Joins each allocation to its payment so that cancelled payments can be filtered out.
            // Each matching allocation becomes its own row, and the amount shown is the allocated
            // share rather than the payment total.
            var payAllocs = await _db.PaymentAllocations
                .AsNoTracking()
                .Join(_db.Payments.AsNoTracking(),
                    a => a.PaymentId,
                    pay => pay.Id,
                    (a, pay) => new { a, pay })
                .Where(x => (int)x.a.TargetType == (int)tt.Value && x.a.TargetDocumentId == id
                            && (int)x.pay.Status != (int)BusinessPlatform.Domain.Enums.DocumentStatus.Cancelled)
                .Select(x => new
                {
                    x.pay.Id, x.pay.Number, x.pay.Date, x.a.AllocatedAmount, x.pay.Direction,
                })
                .ToListAsync(ct);
            // PaymentDirection.In maps to "paymentIn" / "Receipt", and every other direction maps
            // to "paymentOut" / "Payment".
            foreach (var p in payAllocs)
                list.Add(new(p.Direction == BusinessPlatform.Domain.Enums.PaymentDirection.In ? "paymentIn" : "paymentOut",
                             p.Id, p.Number, p.Date, p.AllocatedAmount,
                             p.Direction == BusinessPlatform.Domain.Enums.PaymentDirection.In ? "Receipt" : "Payment"));
        }

        // Returns against this invoice (sales return ↔ invoice / purchase return ↔ invoice)
        if (docType == "sales")
        {
            // Only non-cancelled sales returns that point at this invoice through SalesInvoiceId
            // are kept, and each one carries its GrandTotal.
            var rs = await _db.SalesReturns
                .AsNoTracking()
                .Where(live => (int)live.Status != (int)BusinessPlatform.Domain.Enums.DocumentStatus.Cancelled)
                .Where(r => r.SalesInvoiceId == id && (int)r.Status != (int)BusinessPlatform.Domain.Enums.DocumentStatus.Cancelled)
                .Select(r => new { r.Id, r.Number, r.Date, r.GrandTotal })
                .ToListAsync(ct);
            foreach (var r in rs)
                list.Add(new("salesReturn", r.Id, r.Number, r.Date, r.GrandTotal, "Sales Return"));
        }
        else if (docType == "purchase")
        {
            // Purchase returns are matched through PurchaseId, and cancelled ones are excluded in
            // the same way as sales returns.
            var rs = await _db.PurchaseReturns
                .AsNoTracking()
                .Where(live => (int)live.Status != (int)BusinessPlatform.Domain.Enums.DocumentStatus.Cancelled)
                .Where(r => r.PurchaseId == id && (int)r.Status != (int)BusinessPlatform.Domain.Enums.DocumentStatus.Cancelled)
                .Select(r => new { r.Id, r.Number, r.Date, r.GrandTotal })
                .ToListAsync(ct);
            foreach (var r in rs)
                list.Add(new("purchaseReturn", r.Id, r.Number, r.Date, r.GrandTotal, "Purchase Return"));
        }

        // Rows with the same Date keep a stable order because Number breaks the tie.
        return list.OrderBy(x => x.Date).ThenBy(x => x.Number).ToList();
    }
}
