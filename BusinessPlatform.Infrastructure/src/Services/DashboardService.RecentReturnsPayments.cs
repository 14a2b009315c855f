/*
 * Loads the ten latest non-cancelled purchase returns and payments as SrcDoc rows for the
 * dashboard, filtered to the current branch when _branch is set and to all branches when it is
 * null. Each query is built as a lambda over a context and cancellation token and run through Q,
 * reads without tracking, and sorts by Date and then CreatedAtUtc, both descending.
 */
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Read-only aggregation service backing the Business Dashboard.
/// </summary>
public sealed partial class DashboardService : IDashboardService
{
    /// <summary>
    /// Returns use the kind "purchaseReturn" and GrandTotal as the amount, and leave every later
    /// SrcDoc field null or false. Two returns on the same Date come out newer CreatedAtUtc first.
    /// </summary>
    private Task<List<SrcDoc>> RecentPurchaseReturnsAsync(CancellationToken ct) =>
        Q<List<SrcDoc>>((db, c) => db.PurchaseReturns.AsNoTracking()
            .Where(live => live.Status != DocumentStatus.Cancelled)
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(r => r.Status != DocumentStatus.Cancelled)
            .OrderByDescending(r => r.Date).ThenByDescending(r => r.CreatedAtUtc).Take(10)
            .Select(r => new SrcDoc(r.Id, "purchaseReturn", r.Date, r.PartyId, r.Number, r.GrandTotal, r.Status, r.CreatedAtUtc, null, null, false, false, false, null, null, null))
            .ToListAsync(c), ct);

    /// <summary>
    /// The kind comes from Direction and the amount from Amount. The middle boolean flag is true
    /// only for incoming payments allocated to a sales invoice whose EmiMonths is set, and it is
    /// worked out inside the same database query. ReplacesPaymentId is passed through unchanged.
    /// </summary>
    private Task<List<SrcDoc>> RecentPaymentsAsync(CancellationToken ct) =>
        Q<List<SrcDoc>>((db, c) => db.Payments.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(p => p.Status != DocumentStatus.Cancelled)
            .OrderByDescending(p => p.Date).ThenByDescending(p => p.CreatedAtUtc).Take(10)
            .Select(p => new SrcDoc(p.Id, (p.Direction == PaymentDirection.In ? "paymentIn" : "paymentOut"), p.Date, p.PartyId, p.Number, p.Amount, p.Status, p.CreatedAtUtc, null, null, false,
                p.Direction == PaymentDirection.In
                    && db.PaymentAllocations.Any(a => a.PaymentId == p.Id && a.TargetType == AllocationTargetType.SalesInvoice
                        && db.SalesInvoices.Any(s => s.Id == a.TargetDocumentId && s.EmiMonths != null)),
                false, p.ReplacesPaymentId, null, null))
            .ToListAsync(c), ct);
}
