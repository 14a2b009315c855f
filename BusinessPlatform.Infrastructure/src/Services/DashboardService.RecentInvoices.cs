/*
 * Loads three short per-user lists of sales documents for the dashboard: the user's discounted
 * invoices, the invoices they cancelled, and their returns. Each query starts from the same branch
 * filter, where a null _branch means every branch, then filters by user and period, orders newest
 * first and keeps at most DetailRows rows. Rows are projected straight into DashboardDocumentRow
 * without change tracking.
 */
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Personal dashboard for the logged-in user, scoped to the active
/// branch (<b>branchscope</b>) so what a user sees on the dashboard always matches the
/// data they list elsewhere.</summary>
public sealed partial class DashboardService : IDashboardService
{
    /// <summary>
    /// Shared row shape for all three lists; Amount holds the discount for invoices, the grand
    /// total for cancellations and the goods value for returns, while Total is filled only for
    /// discounted invoices.
    /// </summary>
    private sealed record DashboardDocumentRow(
        Guid Id, string Number, DateOnly Date, Guid PartyId, decimal Amount, decimal? Total);

    /// <summary>
    /// Both date bounds are inclusive, and ties on Date fall back to creation time so rows within
    /// one day keep a stable order.
    /// </summary>
    private async Task<List<DashboardDocumentRow>> LoadRecentInvoicesAsync(AppDbContext db, Guid userId, DateOnly from, DateOnly to, CancellationToken ct)
    {
        var query = db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch);

        // Only finalized invoices that carry a discount are listed — drafts and
        // cancelled invoices are left out.
        return await query
            .Where(i => i.CreatedByUserId == userId && i.Date >= from && i.Date <= to
                && i.Status != DocumentStatus.Cancelled
                && i.Status != DocumentStatus.Draft
                && i.DiscountTotal > 0)
            .OrderByDescending(i => i.Date).ThenByDescending(i => i.CreatedAtUtc)
            .Take(DetailRows)
            .Select(i => new DashboardDocumentRow(
                i.Id, i.Number, i.Date, i.PartyId, i.DiscountTotal, (decimal?)i.GrandTotal))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Filters on cancellation time with an exclusive end rather than on document date, and leaves
    /// out invoices replaced by another invoice or already returned.
    /// </summary>
    private async Task<List<DashboardDocumentRow>> LoadCancelledInvoicesAsync(AppDbContext db, Guid userId, DateTimeOffset startUtc, DateTimeOffset endUtc, CancellationToken ct)
    {
        var query = db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch);

        return await query
            .Where(i => i.CancelledByUserId == userId && i.Status == DocumentStatus.Cancelled
                && i.CancelledAtUtc >= startUtc && i.CancelledAtUtc < endUtc
                && i.ReplacedByInvoiceId == null && i.DeliveryStage != DeliveryStage.Returned)
            .OrderByDescending(i => i.CancelledAtUtc)
            .Take(DetailRows)
            .Select(i => new DashboardDocumentRow(
                i.Id, i.Number, i.Date, i.PartyId, i.GrandTotal, null))
            .ToListAsync(ct);
    }

    private async Task<List<DashboardDocumentRow>> LoadRecentReturnsAsync(AppDbContext db, Guid userId, DateOnly from, DateOnly to, CancellationToken ct)
    {
        var query = db.SalesReturns.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch);

        // A return whose GoodsTotal is zero or less falls back to GrandTotal, so GoodsTotal 0 with
        // GrandTotal 50 gives Amount 50.
        return await query
            .Where(r => r.CreatedByUserId == userId && r.Date >= from && r.Date <= to
                && r.Status != DocumentStatus.Cancelled)
            .OrderByDescending(r => r.Date).ThenByDescending(r => r.CreatedAtUtc)
            .Take(DetailRows)
            .Select(r => new DashboardDocumentRow(
                r.Id, r.Number, r.Date, r.PartyId, r.GoodsTotal > 0 ? r.GoodsTotal : r.GrandTotal, null))
            .ToListAsync(ct);
    }
}
