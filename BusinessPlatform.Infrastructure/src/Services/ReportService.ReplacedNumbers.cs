/*
 * Resolves display numbers for the documents that report rows link to. Linked rows are split by
 * document kind into distinct id sets for sales invoices, purchases and payments. Each non-empty
 * set is read with one read-only query that fetches only id and number. All results go into one
 * dictionary keyed by document id.
 */
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Application.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    // ── Номера связанных документов (счета, закупки, платежи) ─────────────
    private async Task<Dictionary<Guid, string>> ReplacedNumbersAsync(
        IEnumerable<(string DocKind, DocumentLink? Link)> rows, CancellationToken ct)
    {
        // Rows without a link are dropped here, which is why Link can be non-null asserted in the
        // projection.
        var links = rows.Where(r => r.Link is not null).Select(r => (r.DocKind, Link: r.Link!)).ToList();
        var numbers = new Dictionary<Guid, string>();

        var salesInvoiceIds = links.Where(r => r.DocKind == "sales")
                                   .Select(r => r.Link.Id)
                                   .Distinct().ToList();
        var purchaseIds = links.Where(r => r.DocKind == "purchase")
                               .Select(r => r.Link.Id)
                               .Distinct().ToList();
        // Incoming and outgoing payments both resolve against the Payments set, so their ids are
        // pooled.
        var paymentIds = links.Where(r => r.DocKind is "paymentIn" or "paymentOut")
                              .Select(r => r.Link.Id)
                              .Distinct().ToList();

        // Skipping an empty set avoids a database round trip when no row of this kind has a link.
        if (salesInvoiceIds.Count > 0)
        {
            var invoices = await _db.SalesInvoices.AsNoTracking()
                .Where(i => salesInvoiceIds.Contains(i.Id))
                .Select(i => new { i.Id, i.Number })
                .ToListAsync(ct);
            // The indexer overwrites, so if one id came back from several tables, the later
            // query's number would win.
            foreach (var inv in invoices)
                numbers[inv.Id] = inv.Number;
        }

        if (purchaseIds.Count > 0)
        {
            var purchases = await _db.Purchases.AsNoTracking()
                .Where(i => purchaseIds.Contains(i.Id))
                .Select(i => new { i.Id, i.Number })
                .ToListAsync(ct);
            foreach (var pur in purchases)
                numbers[pur.Id] = pur.Number;
        }

        if (paymentIds.Count > 0)
        {
            var payments = await _db.Payments.AsNoTracking()
                .Where(i => paymentIds.Contains(i.Id))
                .Select(i => new { i.Id, i.Number })
                .ToListAsync(ct);
            foreach (var pay in payments)
                numbers[pay.Id] = pay.Number;
        }

        // Ids with no matching record are absent, so callers must allow for a missing key.
        return numbers;
    }
}
