using BusinessPlatform.Application.Emails;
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
    public async Task<Dictionary<Guid, DocMarks>> ResolveAllocationRefsAsync(
        IEnumerable<(AllocationTargetType Type, Guid Id)> refs, CancellationToken ct)
    {
        // Ids are de-duplicated within each type before querying.
        var byType = refs.GroupBy(r => r.Type)
            .ToDictionary(g => g.Key, g => g.Select(r => r.Id).Distinct().ToList());

        var byDoc = new List<(Guid Id, bool Wholesale, bool Cancelled, Guid? Replaces, Guid? ReplacedBy)>();
        if (byType.TryGetValue(AllocationTargetType.Sale, out var sales))
        {
            var rows = await _db.SalesInvoices.AsNoTracking().Where(x => sales.Contains(x.Id))
                .Select(x => new { x.Id, x.IsWholesale, x.Status, x.ReplacesInvoiceId, x.ReplacedByInvoiceId })
                .ToListAsync(ct);
            byDoc.AddRange(rows.Select(x => (x.Id, x.IsWholesale, x.Status == DocumentStatus.Cancelled,
                x.ReplacesInvoiceId, x.ReplacedByInvoiceId)));
        }
        if (byType.TryGetValue(AllocationTargetType.Buy, out var buys))
        {
            var rows = await _db.Purchases.AsNoTracking().Where(x => buys.Contains(x.Id))
                .Select(x => new { x.Id, x.Status, x.ReplacesPurchaseId, x.ReplacedByPurchaseId })
                .ToListAsync(ct);
            // Purchases carry no wholesale flag, so they are always marked as not wholesale.
            byDoc.AddRange(rows.Select(x => (x.Id, false, x.Status == DocumentStatus.Cancelled,
                x.ReplacesPurchaseId, x.ReplacedByPurchaseId)));
        }

        // Returns early so that no lookups run when nothing matched.
        if (byDoc.Count == 0) return new Dictionary<Guid, DocMarks>();
        // Linked document numbers for both sales and purchases are fetched in one batch, with
        // nulls and repeats removed.
        var numbers = await DocumentLinks.NumbersOfAsync(_db,
            byDoc.SelectMany(r => new[] { r.Replaces, r.ReplacedBy })
                .Where(i => i is not null).Select(i => i!.Value).Distinct().ToList(), ct);
        // When no sale references were given, sales is null and an empty list is passed, so
        // parcels are only ever looked up for sales invoices.
        var parcels = await DocumentLinks.ParcelsAsync(_db,
            sales ?? new List<Guid>(), ct);
        // Only documents found in the database get an entry, so callers must expect requested ids
        // that are missing from the result.
        return byDoc.ToDictionary(r => r.Id, r => new DocMarks(
            r.Wholesale, r.Cancelled,
            r.Replaces is { } rep && numbers.TryGetValue(rep, out var rn) ? rn : null,
            r.ReplacedBy is { } rby && numbers.TryGetValue(rby, out var rbn) ? rbn : null,
            parcels.GetValueOrDefault(r.Id)));
    }
}
