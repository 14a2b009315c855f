using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>A sold prepaid pack is a promise to deliver services later, so a bill that sold a pack or used a session of one is not returned line by line;
/// the road back is to cancel the bill outright.</summary>
internal static class PackGuards
{
    /// <summary>Refuses a return that lands on a product which this bill sold as a pack or redeemed from a pack.</summary>
    public static async Task<Error?> RefuseReturnAsync(AppDbContext db, Guid invoiceId, IEnumerable<SalesReturnLineInput> lines, CancellationToken ct)
    {
        // Only lines that actually return something count; if none do, there is nothing to refuse
        // and the return goes ahead.
        var names = lines.Where(l => l.Qty > 0).Select(l => l.ProductId).Distinct().ToList();
        if (names.Count == 0) return null;
        // A line touches a pack if it sold one (PackAmount above zero) or redeemed a session from
        // one; matching is by product across the whole bill.
        var soldPack = await db.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.SalesInvoiceId == invoiceId && (l.PackAmount > 0 || l.RedeemedPackId != null)).Select(l => l.ProductId)
            .Distinct().ToListAsync(ct);
        // One overlapping product is enough to refuse the whole return.
        return !soldPack.Any(names.Contains) ? null : Error.Conflict(
            "This bill sold a prepaid pack or used a session of one, so that line can't be returned. Cancel the bill instead (it works only while no session of the pack is used).");
    }
}
