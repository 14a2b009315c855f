using BusinessPlatform.Application.Reports;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Security;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Email;

using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// Builds display marks for each referenced sales invoice or purchase: wholesale and cancelled
    /// flags, numbered links to the document it replaces or is replaced by, and, for sales invoices
    /// only, a courier parcel. References of any other target type are dropped, and ids with no
    /// matching row are left out of the result.
    /// </summary>
    private async Task<Dictionary<Guid, DocMarks>> ResolveAllocationRefsAsync(
        IEnumerable<(AllocationTargetType Type, Guid Id)> refs, CancellationToken ct)
    {
        // Ids are deduplicated per type so each query's Contains list holds each id once.
        var byType = refs.GroupBy(r => r.Type)
            .ToDictionary(g => g.Key, g => g.Select(r => r.Id).Distinct().ToList());

        var byDoc = new List<(Guid Id, bool Wholesale, bool Cancelled, Guid? Replaces, Guid? ReplacedBy)>();
        if (byType.TryGetValue(AllocationTargetType.SalesInvoice, out var sales))
        {
            var rows = await _db.SalesInvoices.AsNoTracking().Where(x => sales.Contains(x.Id))
                .Select(x => new { x.Id, x.IsWholesale, x.Status, x.ReplacesInvoiceId, x.ReplacedByInvoiceId })
                .ToListAsync(ct);
            byDoc.AddRange(rows.Select(x => (x.Id, x.IsWholesale, x.Status == DocumentStatus.Cancelled,
                x.ReplacesInvoiceId, x.ReplacedByInvoiceId)));
        }
        if (byType.TryGetValue(AllocationTargetType.Purchase, out var buys))
        {
            var rows = await _db.Purchases.AsNoTracking().Where(x => buys.Contains(x.Id))
                .Select(x => new { x.Id, x.Status, x.ReplacesPurchaseId, x.ReplacedByPurchaseId })
                .ToListAsync(ct);
            // Purchases carry no wholesale flag, so they are always marked false.
            byDoc.AddRange(rows.Select(x => (x.Id, false, x.Status == DocumentStatus.Cancelled,
                x.ReplacesPurchaseId, x.ReplacedByPurchaseId)));
        }

        // Skips the number and parcel queries when no requested document was found.
        if (byDoc.Count == 0) return new Dictionary<Guid, DocMarks>();
        // A replacement link does not record its document type, so each linked id is requested as
        // both a sales invoice and a purchase.
        var numbers = await ResolveTargetNumbersAsync(
            byDoc.SelectMany(r => new[] { r.Replaces, r.ReplacedBy })
                .Where(i => i is not null).Select(i => i!.Value).Distinct()
                .SelectMany(i => new[] { (AllocationTargetType.SalesInvoice, i), (AllocationTargetType.Purchase, i) }), ct);
        // When no sales invoices were requested, sales is null, and the empty list makes
        // ParcelsOfAsync return without querying.
        var parcels = await ParcelsOfAsync(
            sales ?? new List<Guid>(), ct);
        // A link whose id has no resolved number becomes null rather than a link without a number.
        return byDoc.ToDictionary(r => r.Id, r => new DocMarks(
            r.Wholesale, r.Cancelled,
            r.Replaces is { } rep && numbers.TryGetValue(rep, out var rn) ? new DocumentLink(rep, rn) : null,
            r.ReplacedBy is { } rby && numbers.TryGetValue(rby, out var rbn) ? new DocumentLink(rby, rbn) : null,
            parcels.GetValueOrDefault(r.Id)));
    }

    /// <summary>The latest courier parcel matched to each of the given sales invoices.</summary>
    private async Task<Dictionary<Guid, CourierParcelSummary>> ParcelsOfAsync(List<Guid> invoiceIds, CancellationToken ct) =>
        invoiceIds.Count == 0 ? new Dictionary<Guid, CourierParcelSummary>()
        : (await _db.CourierConsignments.AsNoTracking()
            .Where(c => c.MatchedInvoiceId != null && invoiceIds.Contains(c.MatchedInvoiceId.Value))
            .OrderByDescending(c => c.OrderedAt)
            .Select(c => new { Id = c.MatchedInvoiceId!.Value, c.Courier, c.ConsignmentNo, c.Outcome, c.RawStatus, c.TrackingCode })
            .ToListAsync(ct))
            .GroupBy(c => c.Id)
            .ToDictionary(g => g.Key, g =>
            {
                // The rows were sorted by OrderedAt descending before grouping, and grouping keeps
                // that order, so the first row is the most recent.
                var c = g.First();
                return new CourierParcelSummary(c.Courier.ToString(), c.ConsignmentNo, c.Outcome.ToString(), c.RawStatus ?? "", c.TrackingCode ?? "");
            });
}
