/*
 * Builds a VAT-by-rate summary for a date range. It totals net and tax per rate over lines of
 * invoices dated in the range that are neither deleted, draft nor void, scaling each line to its
 * invoice's retained fraction, then deducts lines of issued or applied credit notes from the same
 * range. All four queries run untracked, and the aggregation happens in memory in one dictionary
 * keyed by rate.
 */
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    public async Task<List<VatRateRow>> GetVatByRateAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        var invoices = await _db.Invoices.AsNoTracking()
            .Where(i => !i.IsDeleted && i.IssuedOn >= from && i.IssuedOn <= to)
            .Select(i => new { i.Id, i.Status })
            .ToListAsync(ct);
        // Draft and void invoices are dropped here; the resulting id set gates both the invoice
        // lines and which linked credit notes count.
        var live = invoices.Where(i => i.Status != InvoiceStatus.Draft && i.Status != InvoiceStatus.Void)
            .Select(i => i.Id).ToHashSet();

        // Only lines with a positive total and a non-negative rate are summed, so zero or negative
        // invoice lines never reach the report.
        var lines = await _db.InvoiceLines.AsNoTracking()
            .Where(l => live.Contains(l.InvoiceId) && l.LineTotal > 0 && l.VatRate >= 0)
            .Select(l => new { l.InvoiceId, l.VatRate, l.LineTotal, l.LineTax })
            .ToListAsync(ct);
        var byInvoice = lines.GroupBy(l => l.InvoiceId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // A credit note linked to an invoice counts only if that invoice is live within this same
        // range; unlinked ones count by their own date and status alone.
        var credits = await _db.CreditNotes.AsNoTracking()
            .Where(c => !c.IsDeleted && c.IssuedOn >= from && c.IssuedOn <= to
                        && (c.Status == CreditNoteStatus.Issued || c.Status == CreditNoteStatus.Applied)
                        && (c.InvoiceId == null || live.Contains(c.InvoiceId.Value)))
            .Select(c => new { c.Id, c.InvoiceId })
            .ToListAsync(ct);
        // With no credit notes the line query is skipped and an empty list is used.
        var creditLines = credits.Count == 0
            ? []
            : await _db.CreditNoteLines.AsNoTracking()
                .Where(l => credits.Select(c => c.Id).Contains(l.CreditNoteId))
                .Select(l => new { l.CreditNoteId, l.VatRate, l.LineTotal, l.LineTax })
                .ToListAsync(ct);
        var creditLinesByCredit = creditLines.GroupBy(l => l.CreditNoteId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var byRate = new Dictionary<decimal, (decimal net, decimal tax)>();
        // Accumulates into byRate, creating the entry the first time a rate is seen.
        void Add(decimal rate, decimal net, decimal tax)
        {
            byRate[rate] = byRate.TryGetValue(rate, out var t)
                ? (t.net + net, t.tax + tax) : (net, tax);
        }

        foreach (var (id, rows) in byInvoice)
        {
            // Fetched once per invoice, one await at a time; 1 keeps the whole line, 0 cancels it.
            var retained = await _adjustments.RetainedFractionOfSalesAsync(id, ct);
            foreach (var l in rows)
            {
                Add(l.VatRate, l.LineTotal, l.LineTax);
                // Adds the full line, then takes back the unretained share, each rounded to cents:
                // LineTotal 100.00, LineTax 20.00 and retained 0.75 subtract 25.00 and 5.00,
                // leaving 75.00 and 15.00 at that rate.
                Subtract(byRate,
                    l.VatRate,
                    Decimal.Round(l.LineTotal * (1 - retained), 2, MidpointRounding.AwayFromZero),
                    Decimal.Round(l.LineTax * (1 - retained), 2, MidpointRounding.AwayFromZero));
            }
        }

        foreach (var c in credits)
        {
            if (!creditLinesByCredit.TryGetValue(c.Id, out var rows)) continue;
            // Credit lines reduce their rate's totals in full, with no retained-fraction scaling
            // and no filter on sign or rate.
            foreach (var l in rows)
                Add(l.VatRate, -l.LineTotal, -l.LineTax);
        }

        var result = byRate.Select(kv => new VatRateRow(kv.Key, kv.Value.net, kv.Value.tax))
            .OrderBy(r => r.Rate).ToList();
        // Rates whose net and tax both end at zero are dropped, so a rate fully offset by credits
        // disappears from the output.
        return result.Where(r => r.Net != 0 || r.Tax != 0).ToList();
    }

    /// <summary>
    /// Subtracts rounded amounts from a rate's totals, creating a negative entry if the rate is
    /// new. When the net rounds to zero nothing is subtracted, so a tax share is skipped too: net
    /// 0.00 with tax 0.01 leaves the totals unchanged.
    /// </summary>
    private static void Subtract(Dictionary<decimal, (decimal net, decimal tax)> byRate,
        decimal rate, decimal net, decimal tax)
    {
        var n = Decimal.Round(net, 2, MidpointRounding.AwayFromZero);
        var t = Decimal.Round(tax, 2, MidpointRounding.AwayFromZero);
        if (n == 0) return;
        byRate[rate] = byRate.TryGetValue(rate, out var cur) ? (cur.net - n, cur.tax - t) : (-n, -t);
    }
}
