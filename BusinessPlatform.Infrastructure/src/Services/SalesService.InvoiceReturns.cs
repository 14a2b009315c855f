/*
 * Lists the non-cancelled returns of one sales invoice, each with its container totals, derived
 * amount breakdowns and refund account name. It runs up to three untracked queries: return
 * headers, then container sums grouped per return, then account names. The header rows are then
 * joined in memory to the other two results by id.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SalesService : ISalesService
{
    // Reads the invoice's live returns once, oldest first, then resolves the
    // child-line container totals with a grouped query instead of per-return includes.
    public async Task<IReadOnlyList<SalesInvoiceReturnDto>> GetInvoiceReturnsAsync(
        Guid invoiceId, CancellationToken ct)
    {
        var liveReturns = _db.SalesReturns.AsNoTracking()
            .Where(live => live.Status != DocumentStatus.Cancelled);

        // Ordering by date, then number, keeps same-day returns in a stable order, and the final
        // projection preserves it.
        var returns = await liveReturns
            .Where(r => r.SalesInvoiceId == invoiceId && r.Status != DocumentStatus.Cancelled)
            .OrderBy(r => r.Date)
            .ThenBy(r => r.Number)
            .Select(r => new
            {
                r.Id,
                r.Number,
                r.Date,
                r.GrandTotal,
                r.GoodsTotal,
                r.SubTotal,
                r.TaxTotal,
                r.RefundAccountId,
                r.CreditNoteTotal,
                r.CashRefunded,
                r.RewardRestored,
            })
            .ToListAsync(ct);

        // With no returns, the container and account queries are skipped entirely.
        if (returns.Count == 0) return Array.Empty<SalesInvoiceReturnDto>();
        // The ids are materialized so the Contains filters below can be sent to the database as a
        // list of values.
        var returnIds = returns.Select(r => r.Id).ToList();

        // Per-sales-return (sum of ContainerQty*ContainerValue, sum of ContainerQty)
        // from indexed child lines, not per-invoice full-load aggregates.
        var containers = await _db.SalesReturnLines.AsNoTracking()
            .Where(l => returnIds.Contains(l.SalesReturnId) && l.ContainerQty > 0)
            .GroupBy(l => l.SalesReturnId)
            .Select(g => new
            {
                Id = g.Key,
                Value = g.Sum(x => x.ContainerQty * x.ContainerValue),
                Qty = g.Sum(x => x.ContainerQty),
            })
            .ToDictionaryAsync(x => x.Id, x => (Value: x.Value, Qty: x.Qty), ct);

        // RefundAccountName resolved in one batch (null-safe).
        var accountIds = returns.Where(r => r.RefundAccountId != null).Select(r => r.RefundAccountId!.Value).Distinct().ToList();
        // With no refund accounts, no query is made. IgnoreQueryFilters drops the global filters,
        // so the business match is applied here by hand; an id with no matching account ends up
        // with a null name.
        var accountNames = accountIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.FinancialAccounts.AsNoTracking().IgnoreQueryFilters()
                .Where(a => a.BusinessId == _db.CurrentBusinessId && accountIds.Contains(a.Id))
                .ToDictionaryAsync(a => a.Id, a => a.Name, ct);

        return returns.Select(r =>
        {
            // A return without any line whose ContainerQty is positive has no dictionary entry, so
            // it gets the default tuple and shows zero container value and quantity.
            var (value, qty) = containers.GetValueOrDefault(r.Id);
            // The goods, compensation and customer-credit figures are computed by ReturnBreakdown
            // from stored totals rather than read from the database.
            return new SalesInvoiceReturnDto(
                r.Id,
                r.Number,
                r.Date,
                ReturnBreakdown.Goods(r.GrandTotal, r.GoodsTotal, value, r.SubTotal),
                value, qty,
                ReturnBreakdown.Compensation(r.GrandTotal, r.GoodsTotal, value),
                r.GrandTotal,
                r.CreditNoteTotal, r.CashRefunded, r.RewardRestored,
                ReturnBreakdown.CustomerCredit(r.GrandTotal, r.CreditNoteTotal, r.CashRefunded, r.RewardRestored),
                r.RefundAccountId != null && accountNames.TryGetValue(r.RefundAccountId.Value, out var rn) ? rn : null);
        }).ToList();
    }
}
