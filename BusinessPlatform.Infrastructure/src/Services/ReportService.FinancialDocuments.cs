/*
 * Builds two read-only reports from non-tracking EF Core queries over payments, financial
 * documents and parties. The referral report filters payments and sums them in the database by
 * referrer and direction. It then folds those sums in memory into one row per referrer, adds a
 * commission rate, and computes totals. The related-documents lookup resolves a root receipt or
 * refund under branch access rules (payments have no root). It then gathers documents and payments
 * into one list, deduplicated by kind and id and sorted by date.
 */
using BusinessPlatform.Application;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class ReportService : IReportService
{
    private readonly AppDbContext _db;

    public ReportService(AppDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Only payments that have a source document, are not voided, name a referrer and carry a
    /// positive commission are counted.
    /// </summary>
    public async Task<ReferralCommissionReport> GetReferralCommissionsAsync(
        DateOnly? from,
        DateOnly? to,
        IReadOnlyList<Guid>? referrerIds,
        CancellationToken ct)
    {
        var query = _db.Payments
            .AsNoTracking()
            .Where(p =>
                p.SourceDocumentId != null &&
                p.IsVoided == false &&
                p.ReferrerPartyId != null &&
                p.ReferralCommissionAmount > 0);

        // Both bounds are inclusive, and a null bound leaves that side open.
        if (from.HasValue)
            query = query.Where(p => p.PaymentDate >= from.Value);
        if (to.HasValue)
            query = query.Where(p => p.PaymentDate <= to.Value);
        // A null or empty id list applies no referrer filter, so every referrer is reported.
        if (referrerIds is { Count: > 0 })
            query = query.Where(p => referrerIds.Contains(p.ReferrerPartyId!.Value));

        // Sums are computed in the database, one group per referrer and direction pair, so one
        // referrer can arrive as several groups.
        var groups = await query
            .GroupBy(p => new { p.ReferrerPartyId, p.Direction })
            .Select(g => new
            {
                ReferrerPartyId = g.Key.ReferrerPartyId!.Value,
                g.Key.Direction,
                Gross = g.Sum(p => p.Amount),
                Commission = g.Sum(p => p.ReferralCommissionAmount ?? 0m),
            })
            .ToListAsync(ct);

        var refIds = groups.Select(g => g.ReferrerPartyId).Distinct().ToList();
        // Referrers with no matching party row fall back to an empty name below.
        var refNames = await _db.Parties
            .AsNoTracking()
            .Where(p => refIds.Contains(p.Id))
            .Select(p => new { p.Id, p.DisplayName })
            .ToListAsync(ct);
        var nameByRef = refNames.ToDictionary(p => p.Id, p => p.DisplayName);

        // ReferralRow is replaced through `with` expressions, so each updated copy must be stored
        // back into the dictionary.
        var byRef = new Dictionary<Guid, ReferralRow>();
        foreach (var g in groups)
        {
            if (!byRef.TryGetValue(g.ReferrerPartyId, out var row))
            {
                // Guid.Empty is only a placeholder; the real referrer id is filled in from the
                // dictionary key when the rows are projected.
                row = new ReferralRow(
                    Guid.Empty,
                    nameByRef.GetValueOrDefault(g.ReferrerPartyId, ""),
                    0m, 0m, 0m, 0m, 0m);
                byRef[g.ReferrerPartyId] = row;
            }

            // Any direction other than Received is added to the refund columns.
            if (g.Direction == PaymentDirection.Received)
            {
                row = row with
                {
                    ReceivedGross = row.ReceivedGross + g.Gross,
                    ReceivedCommission = row.ReceivedCommission + g.Commission,
                };
            }
            else
            {
                row = row with
                {
                    RefundGross = row.RefundGross + g.Gross,
                    RefundCommission = row.RefundCommission + g.Commission,
                };
            }
            byRef[g.ReferrerPartyId] = row;
        }

        // Rows are ordered by net commission (received minus refunded), highest first.
        var rows = byRef.Select(kv =>
        {
            var r = kv.Value;
            var net = r.ReceivedGross - r.RefundGross;
            // The rate is received commission as a percentage of net gross. For example, received
            // 1000, refunded 200 and commission 40 gives 40 / 800 * 100 = 5.00. A zero net gives 0
            // instead of dividing.
            var rate = net != 0m ? decimal.Round(r.ReceivedCommission / net * 100m, 2) : 0m;
            return new ReferralRow(
                kv.Key,
                r.ReferrerName,
                r.ReceivedGross,
                r.RefundGross,
                r.ReceivedCommission,
                r.RefundCommission,
                rate);
        })
            .OrderByDescending(r => r.ReceivedCommission - r.RefundCommission)
            .ToList();

        // The count is the number of referrer rows, and each amount is the sum of that column over
        // all rows.
        var totals = new ReferralTotals(
            rows.Count,
            rows.Sum(r => r.ReceivedGross),
            rows.Sum(r => r.RefundGross),
            rows.Sum(r => r.ReceivedCommission),
            rows.Sum(r => r.RefundCommission));

        return new ReferralCommissionReport(rows, totals);
    }

    public async Task<IReadOnlyList<RelatedDocDto>> GetRelatedDocsAsync(
        Guid id,
        string docType,
        CancellationToken ct)
    {
        // A null accessible-branch list means global access, and then every branch check passes.
        var access = await _db.EnsureBranchAccessAsync(ct);
        var accessibleBranchIds = access.AccessibleBranchIds;
        var isGlobal = accessibleBranchIds is null;

        // An unrecognised docType throws NotFoundException. "payment" leaves rootType null, which
        // skips the root lookup and every root-based step.
        var rootType = docType switch
        {
            "receipt" => FinancialDocType.Receipt,
            "refund" => FinancialDocType.Refund,
            "payment" => (FinancialDocType?)null,
            _ => throw new NotFoundException(),
        };

        FinancialDocument? root = null;
        FinancialDocType? branchStackType = null;

        if (rootType is not null)
        {
            // The root must exist, be non-voided, match the requested type and be visible.
            // Otherwise NotFoundException is thrown, the same as for a missing record.
            root = await _db.FinancialDocuments.AsNoTracking()
                .FirstOrDefaultAsync(d => d.Id == id && !d.IsVoided && d.Type == rootType.Value, ct);
            if (root is null || !Visible(root.BranchId, isGlobal, accessibleBranchIds))
                throw new NotFoundException();
            // A receipt root pairs with Invoice documents and a refund root with RefundInvoice
            // documents.
            branchStackType = root.Type == FinancialDocType.Receipt
                ? FinancialDocType.Invoice
                : FinancialDocType.RefundInvoice;
        }

        var related = new List<RelatedDocDto>();
        // Keys combine kind and id, so a document and a payment sharing a Guid are both kept while
        // repeats of either are dropped.
        var seenKeys = new HashSet<(string Kind, Guid Id)>();

        if (branchStackType is not null)
        {
            // This selects every non-voided document of the paired type in the root's branch, not
            // only ones linked to the root. These entries get the fixed currency string "TRY" and
            // no source id.
            var branchDocs = await _db.FinancialDocuments.AsNoTracking()
                .Where(d => d.BranchId == root!.BranchId && d.Type == branchStackType && !d.IsVoided)
                .Select(d => new
                {
                    d.Id,
                    DocumentNumber = d.DocumentNumber ?? "",
                    d.Date,
                    d.TotalAmount,
                    d.NotesForCustomer,
                })
                .ToListAsync(ct);

            foreach (var doc in branchDocs)
            {
                if (!seenKeys.Add(("document", doc.Id)))
                    continue;
                related.Add(new RelatedDocDto(
                    "document", doc.Id, doc.DocumentNumber, doc.Date,
                    doc.TotalAmount, "TRY", null,
                    doc.NotesForCustomer));
            }
        }

        // Non-global callers never see items with a null branch.
        static bool Visible(Guid? branchId, bool isGlobal, IReadOnlyList<Guid>? accessible) =>
            isGlobal || (branchId is not null && accessible!.Contains(branchId.Value));

        // These are payments whose source document is the requested id. For the "payment" type
        // this matches payments sourced from an id equal to that payment's id.
        var documentPayments = await _db.Payments.AsNoTracking()
            .Where(p => p.SourceDocumentId == id)
            .Select(p => new
            {
                p.Id,
                p.DocumentNumber,
                p.PaymentDate,
                p.Amount,
                p.Currency,
                p.SourceDocumentId,
                p.ReferenceNo,
                p.Notes,
                p.BranchId,
            })
            .ToListAsync(ct);

        foreach (var p in documentPayments)
        {
            if (!Visible(p.BranchId, isGlobal, accessibleBranchIds))
                continue;
            if (!seenKeys.Add(("payment", p.Id)))
                continue;

            // A missing number shows as "-". The description uses ReferenceNo, or Notes when
            // ReferenceNo is null.
            related.Add(new RelatedDocDto(
                "payment", p.Id, p.DocumentNumber ?? "-", p.PaymentDate,
                p.Amount, p.Currency.ToString(), p.SourceDocumentId,
                p.ReferenceNo ?? p.Notes));
        }

        if (root is not null)
        {
            // These are non-voided receipts applied to the requested id, kept to the root's branch
            // unless access is global.
            var receiptDocs = await _db.FinancialDocuments.AsNoTracking()
                .Where(r =>
                    r.Type == FinancialDocType.Receipt &&
                    r.AppliedInvoiceDocumentId == id &&
                    (r.BranchId == root.BranchId || isGlobal) &&
                    !r.IsVoided)
                .Select(r => new
                {
                    r.Id,
                    DocumentNumber = r.DocumentNumber ?? "",
                    r.Date,
                    r.TotalAmount,
                    r.NotesForCustomer,
                })
                .ToListAsync(ct);

            foreach (var r in receiptDocs)
            {
                if (!seenKeys.Add(("document", r.Id)))
                    continue;
                related.Add(new RelatedDocDto(
                    "document", r.Id, r.DocumentNumber, r.Date,
                    r.TotalAmount, "TRY", null, r.NotesForCustomer));
            }
        }

        if (root is null)
        {
            // For the "payment" type, the payment itself is added only if it exists and is
            // visible. A missing or hidden payment just adds no entry and does not throw.
            var direct = await _db.Payments.AsNoTracking()
                .Where(p => p.Id == id)
                .Select(p => new
                {
                    p.Id,
                    p.DocumentNumber,
                    p.PaymentDate,
                    p.Amount,
                    p.Currency,
                    p.SourceDocumentId,
                    p.ReferenceNo,
                    p.Notes,
                    p.BranchId,
                })
                .FirstOrDefaultAsync(ct);

            if (direct is not null && Visible(direct.BranchId, isGlobal, accessibleBranchIds))
            {
                if (seenKeys.Add(("payment", direct.Id)))
                {
                    related.Add(new RelatedDocDto(
                        "payment", direct.Id, direct.DocumentNumber ?? "-", direct.PaymentDate,
                        direct.Amount, direct.Currency.ToString(), direct.SourceDocumentId,
                        direct.ReferenceNo ?? direct.Notes));
                }
            }
        }

        // The list is sorted newest first, with ties broken by ordinal comparison of the document
        // number, so "-" and empty numbers sort before digits.
        related.Sort((a, b) =>
        {
            var c = b.Date.CompareTo(a.Date);
            return c != 0 ? c : string.Compare(a.DocumentNumber, b.DocumentNumber, StringComparison.Ordinal);
        });

        return related;
    }
}
