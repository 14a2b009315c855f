/*
 * Builds a VAT return for a date range by totalling tax and net amounts per tax rate, once for
 * sales and once for purchases, then netting output tax against input tax. VatSummaryAsync runs
 * one grouped database query over document lines, then adds cashbook entries. Their rate is
 * derived from tax over amount, and they are merged into the same per-rate buckets before the rows
 * are rounded and labelled. VatReturnAsync calls ScopeBranchAsync and then calls the summary twice
 * before summing each side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService
{
    async Task<List<VatRateRow>> VatSummaryAsync(DateOnly fromDate, DateOnly toDate, bool salesLines, CancellationToken ct)
    {
        // These four queries are composed, not executed, and run as subqueries inside the Contains
        // filters below. Each selects the source document of any original entry whose reversal is
        // dated in the range, whatever the original's own date. So a document posted earlier but
        // reversed in this period is subtracted here.
        var voidedSales = _db.JournalEntries.AsNoTracking()
            .Join(_db.JournalEntries.AsNoTracking(), rev => rev.ReversesJournalEntryId, orig => orig.Id, (rev, orig) => new { rev, orig })
            .Where(x => x.rev.IsReversal && x.rev.Date >= fromDate && x.rev.Date <= toDate
                     && x.orig.SourceDocumentType == AllocationTargetType.SalesInvoice)
            .Select(x => x.orig.SourceDocumentId);
        var voidedPurchases = _db.JournalEntries.AsNoTracking()
            .Join(_db.JournalEntries.AsNoTracking(), rev => rev.ReversesJournalEntryId, orig => orig.Id, (rev, orig) => new { rev, orig })
            .Where(x => x.rev.IsReversal && x.rev.Date >= fromDate && x.rev.Date <= toDate
                     && x.orig.SourceDocumentType == AllocationTargetType.Purchase)
            .Select(x => x.orig.SourceDocumentId);
        var cancelledSalesReturns = _db.JournalEntries.AsNoTracking()
            .Join(_db.JournalEntries.AsNoTracking(), rev => rev.ReversesJournalEntryId, orig => orig.Id, (rev, orig) => new { rev, orig })
            .Where(x => x.rev.IsReversal && x.rev.Date >= fromDate && x.rev.Date <= toDate
                     && x.orig.SourceDocumentType == AllocationTargetType.SalesReturn)
            .Select(x => x.orig.SourceDocumentId);
        var cancelledPurchaseReturns = _db.JournalEntries.AsNoTracking()
            .Join(_db.JournalEntries.AsNoTracking(), rev => rev.ReversesJournalEntryId, orig => orig.Id, (rev, orig) => new { rev, orig })
            .Where(x => x.rev.IsReversal && x.rev.Date >= fromDate && x.rev.Date <= toDate
                     && x.orig.SourceDocumentType == AllocationTargetType.PurchaseReturn)
            .Select(x => x.orig.SourceDocumentId);

        // Each side concatenates four per-rate groupings with fixed signs: period lines add, lines
        // of reversed documents subtract, return lines subtract and lines of cancelled returns add
        // back. The outer GroupBy then collapses them to one row per rate in the database. Sales
        // invoice lines tied to a consignment lot are left out of both invoice groupings, and
        // invoice gross uses LineSubTotal.
        var rows = salesLines
            ? await _db.SalesInvoiceLines.AsNoTracking()
                .Where(l => l.SalesInvoice.Date >= fromDate && l.SalesInvoice.Date <= toDate
                         && l.SalesInvoice.Status != DocumentStatus.Draft
                         && l.ConsignmentLotId == null)
                .GroupBy(l => l.TaxRate)
                .Select(g => new { Rate = g.Key, Tax = g.Sum(x => x.TaxAmount), Gross = g.Sum(x => x.LineSubTotal) })
                .Concat(_db.SalesInvoiceLines.AsNoTracking()
                    .Where(l => voidedSales.Contains(l.SalesInvoiceId) && l.ConsignmentLotId == null)
                    .GroupBy(l => l.TaxRate)
                    .Select(g => new { Rate = g.Key, Tax = -g.Sum(x => x.TaxAmount), Gross = -g.Sum(x => x.LineSubTotal) }))
                .Concat(_db.SalesReturnLines.AsNoTracking()
                    .Where(l => l.SalesReturn.Date >= fromDate && l.SalesReturn.Date <= toDate)
                    .GroupBy(l => l.TaxRate)
                    .Select(g => new { Rate = g.Key, Tax = -g.Sum(x => x.TaxAmount), Gross = -g.Sum(x => x.LineTotal) }))
                .Concat(_db.SalesReturnLines.AsNoTracking()
                    .Where(l => cancelledSalesReturns.Contains(l.SalesReturnId))
                    .GroupBy(l => l.TaxRate)
                    .Select(g => new { Rate = g.Key, Tax = g.Sum(x => x.TaxAmount), Gross = g.Sum(x => x.LineTotal) }))
                .GroupBy(x => x.Rate)
                .Select(g => new { Rate = g.Key, Tax = g.Sum(x => x.Tax), Gross = g.Sum(x => x.Gross) })
                .ToListAsync(ct)
            : await _db.PurchaseLines.AsNoTracking()
                .Where(l => l.Purchase.Date >= fromDate && l.Purchase.Date <= toDate
                         && l.Purchase.Status != DocumentStatus.Draft)
                .GroupBy(l => l.TaxRate)
                .Select(g => new { Rate = g.Key, Tax = g.Sum(x => x.TaxAmount), Gross = g.Sum(x => x.LineTotal) })
                .Concat(_db.PurchaseLines.AsNoTracking()
                    .Where(l => voidedPurchases.Contains(l.PurchaseId))
                    .GroupBy(l => l.TaxRate)
                    .Select(g => new { Rate = g.Key, Tax = -g.Sum(x => x.TaxAmount), Gross = -g.Sum(x => x.LineTotal) }))
                .Concat(_db.PurchaseReturnLines.AsNoTracking()
                    .Where(l => l.PurchaseReturn.Date >= fromDate && l.PurchaseReturn.Date <= toDate)
                    .GroupBy(l => l.TaxRate)
                    .Select(g => new { Rate = g.Key, Tax = -g.Sum(x => x.TaxAmount), Gross = -g.Sum(x => x.LineTotal) }))
                .Concat(_db.PurchaseReturnLines.AsNoTracking()
                    .Where(l => cancelledPurchaseReturns.Contains(l.PurchaseReturnId))
                    .GroupBy(l => l.TaxRate)
                    .Select(g => new { Rate = g.Key, Tax = g.Sum(x => x.TaxAmount), Gross = g.Sum(x => x.LineTotal) }))
                .GroupBy(x => x.Rate)
                .Select(g => new { Rate = g.Key, Tax = g.Sum(x => x.Tax), Gross = g.Sum(x => x.Gross) })
                .ToListAsync(ct);

        // Income cashbook entries pair with the sales side and expense entries with the purchase
        // side.
        var kind = salesLines ? CashbookKind.Income : CashbookKind.Expense;
        // Only entries with both a positive tax and a positive amount are read, so the rate
        // division in Add never sees a zero amount.
        var cashbookEntries = await _db.CashbookEntries.AsNoTracking()
            .Where(e => e.Kind == kind && e.Date >= fromDate && e.Date <= toDate && e.Status != DocumentStatus.Cancelled
                        && e.Status != DocumentStatus.Draft && e.TaxAmount > 0 && e.Amount > 0)
            .Select(e => new { e.Amount, e.TaxAmount })
            .ToListAsync(ct);

        // Rate keys are unique here because of the final GroupBy, so ToDictionary cannot hit a
        // duplicate key.
        var merged = rows.ToDictionary(r => r.Rate, r => (Tax: r.Tax, Gross: r.Gross));
        // Derives the rate as tax × 100 / amount, rounded to two places. For example, amount 200
        // with tax 40 gives 20.00, which lands in the same bucket as lines stored at rate 20
        // because decimal equality ignores trailing zeros. The sign decides whether the entry adds
        // to or subtracts from that bucket.
        void Add(decimal amount, decimal tax, int sign)
        {
            // Amount is the entry before its tax (the entry's total is Amount + TaxAmount).
            var rate = Math.Round(Math.Abs(tax) * 100m / Math.Abs(amount), 2);
            if (merged.TryGetValue(rate, out var existing))
                merged[rate] = (existing.Tax + Math.Abs(tax) * sign, existing.Gross + Math.Abs(amount) * sign);
            else
                merged[rate] = (Math.Abs(tax) * sign, Math.Abs(amount) * sign);
        }

        foreach (var r in cashbookEntries)
            Add(r.Amount, r.TaxAmount, 1);
        // Each returned entry with positive amounts counts positive when its own Date lies in the
        // range and negative when it lies outside it.
        foreach (var c in await CancelledCashbookAcrossAsync(fromDate, toDate, kind, ct))
            if (c.TaxAmount > 0 && c.Amount > 0)
                Add(c.Amount, c.TaxAmount, c.Date >= fromDate && c.Date <= toDate ? 1 : -1);

        // Any positive rate is kept. A zero-rate row is dropped unless its tax or gross exceeds
        // half a cent. For positive rates the net column is recomputed from tax, so tax 40 at 20%
        // shows 200 rather than the summed gross. Zero-rated rows show their gross instead.
        return merged.Select(kv => new { Rate = kv.Key, kv.Value.Tax, kv.Value.Gross })
            .Where(r => r.Rate > 0 || Math.Abs(r.Tax) > 0.005m || Math.Abs(r.Gross) > 0.005m)
            .OrderBy(r => r.Rate)
            .Select(r => new VatRateRow(
                r.Rate,
                r.Rate > 0m ? $"{r.Rate:0.##}%" : "Zero-rated / exempt",
                r.Rate > 0m ? Math.Round(r.Tax * 100m / r.Rate, 2) : Math.Round(r.Gross, 2),
                Math.Round(r.Tax, 2)))
            .ToList();
    }

    public async Task<VatReturnReport> VatReturnAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        await ScopeBranchAsync(ct);
        // Output VAT from the sales side, input VAT from the purchase side, each split by rate.
        var output = await VatSummaryAsync(from, to, true, ct);
        // The two summaries are awaited one after the other because both use the same _db context,
        // which does not support concurrent queries.
        var input = await VatSummaryAsync(from, to, false, ct);
        var outputVat = output.Sum(r => r.TaxAmount);
        var inputVat = input.Sum(r => r.TaxAmount);
        // The net figure is output minus input, so it goes negative when input VAT exceeds output
        // VAT.
        return new VatReturnReport(from, to, outputVat, inputVat, outputVat - inputVat, output, input);
    }
}
