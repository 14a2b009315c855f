/*
 * Builds one date-ordered list of non-draft sales, sales returns, purchases, purchase returns and
 * party payments for a date range, with debit and credit totals. Each query filters on the
 * `_branch` field, so `ScopeBranchAsync` is awaited before any of them. Party names come from one
 * dictionary loaded up front. Replacement links are resolved in a single batch after every row
 * exists, and then the rows are sorted and summed.
 */
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Universal report query — one transaction list across every document type, in date
/// order. Each side is branch-scoped and excludes drafts.</summary>
public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// Both date bounds are inclusive. If `from` is after `to`, the result is an empty list with
    /// zero totals.
    /// </summary>
    public async Task<AllTxnReport> AllTransactionsAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Branch-scoped server-side (a null branch disables the filter).
        await ScopeBranchAsync(ct);

        // Party names batch-loaded once (every side carries a PartyId) instead of joined into
        // each query.
        var names = await _db.PartiesForDocuments.AsNoTracking()
            .Select(p => new { p.Id, p.Name })
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        // Every side appends here first, because replacement resolution and ordering both need the
        // full set.
        var rows = new List<AllTxnRow>();

        // Sales invoices are debits: `GrandTotal` goes in Debit and 0 in Credit. The replacement
        // link is wrapped by `Pending` so it can be resolved later.
        var sales = await _db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(i => i.Date >= from && i.Date <= to && i.Status != DocumentStatus.Draft)
            .Select(i => new { i.Id, i.Date, i.Number, i.PartyId, i.GrandTotal, i.CreatedAtUtc, i.IsWholesale, i.ReplacesInvoiceId })
            .ToListAsync(ct);
        foreach (var i in sales)
            rows.Add(new(i.Id, "sales", i.Date, "Sales Invoice", i.Number, names[i.PartyId], i.GrandTotal, 0m, i.CreatedAtUtc, null, i.IsWholesale, Pending(i.ReplacesInvoiceId)));

        // Sales returns reverse a sale, so their total goes in Credit. They carry no replacement
        // link and are never wholesale.
        var salesReturns = await _db.SalesReturns.AsNoTracking()
            .Where(live => live.Status != DocumentStatus.Draft)
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(r => r.Date >= from && r.Date <= to && r.Status != DocumentStatus.Draft)
            .Select(r => new { r.Id, r.Date, r.Number, r.PartyId, r.GrandTotal, r.CreatedAtUtc })
            .ToListAsync(ct);
        foreach (var i in salesReturns)
            rows.Add(new(i.Id, "salesReturn", i.Date, "Sales Return", i.Number, names[i.PartyId], 0m, i.GrandTotal, i.CreatedAtUtc, null, false, null));

        // Purchases are credits, and they keep their replacement link for the later batch.
        var purchases = await _db.Purchases.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(b => b.Date >= from && b.Date <= to && b.Status != DocumentStatus.Draft)
            .Select(b => new { b.Id, b.Date, b.Number, b.PartyId, b.GrandTotal, b.CreatedAtUtc, b.ReplacesPurchaseId })
            .ToListAsync(ct);
        foreach (var i in purchases)
            rows.Add(new(i.Id, "purchase", i.Date, "Purchase", i.Number, names[i.PartyId], 0m, i.GrandTotal, i.CreatedAtUtc, null, false, Pending(i.ReplacesPurchaseId)));

        // Purchase returns reverse a purchase, so their total goes in Debit.
        var purchaseReturns = await _db.PurchaseReturns.AsNoTracking()
            .Where(live => live.Status != DocumentStatus.Draft)
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(r => r.Date >= from && r.Date <= to && r.Status != DocumentStatus.Draft)
            .Select(r => new { r.Id, r.Date, r.Number, r.PartyId, r.GrandTotal, r.CreatedAtUtc })
            .ToListAsync(ct);
        foreach (var i in purchaseReturns)
            rows.Add(new(i.Id, "purchaseReturn", i.Date, "Purchase Return", i.Number, names[i.PartyId], i.GrandTotal, 0m, i.CreatedAtUtc, null, false, null));

        // Payments without a party are dropped here, which is why `PartyId!.Value` below always
        // holds a value.
        var payments = await _db.Payments.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(p => p.Date >= from && p.Date <= to && p.PartyId != null && p.Status != DocumentStatus.Draft)
            .Select(p => new { p.Id, p.Date, p.Number, p.PartyId, p.Direction, p.Amount, p.Method, p.CreatedAtUtc, p.ReplacesPaymentId })
            .ToListAsync(ct);
        // Direction picks the kind, the label and the side. An In payment of 500 becomes
        // "paymentIn", "Receipt", Debit 0, Credit 500, while an Out payment puts its amount in
        // Debit. The method's enum name fills the method column.
        foreach (var i in payments)
            rows.Add(new(i.Id, i.Direction == PaymentDirection.In ? "paymentIn" : "paymentOut",
                i.Date, i.Direction == PaymentDirection.In ? "Receipt" : "Payment", i.Number,
                names[i.PartyId!.Value],
                i.Direction == PaymentDirection.Out ? i.Amount : 0m, i.Direction == PaymentDirection.In ? i.Amount : 0m,
                i.CreatedAtUtc, i.Method.ToString(), false, Pending(i.ReplacesPaymentId)));

        // Document-replacement links resolve once for every row that carries one.
        var labels = await ReplacedNumbersAsync(rows.Select(e => (e.DocKind, e.Replaces)), ct);
        // Only rows that carry a link are replaced, each with a `with` copy holding the resolved
        // label.
        for (var i = 0; i < rows.Count; i++)
            if (rows[i].Replaces is not null) rows[i] = rows[i] with { Replaces = Resolve(rows[i].Replaces, labels) };

        // Rows on the same date are ordered by Time and then by Number, so the order is stable
        // across calls.
        var ordered = rows.OrderBy(e => e.Date).ThenBy(e => e.Time).ThenBy(e => e.Number).ToList();
        // Debit total = sales + purchase returns + outgoing payments. Credit total = sales returns
        // + purchases + receipts.
        return new(from, to, ordered, ordered.Sum(r => r.Debit), ordered.Sum(r => r.Credit));
    }
}
