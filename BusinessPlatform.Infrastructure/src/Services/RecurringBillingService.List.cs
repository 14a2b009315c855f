/*
 * Lists all recurring billing plans, ordered by next run date, as DTOs that carry party and
 * product names and billing totals. It loads the plans untracked and fetches names only for the
 * distinct ids they reference. It then sums non-cancelled sales invoices per plan in one grouped
 * query and merges all results in memory, one DTO per plan.
 */
using BusinessPlatform.Application.Billing;
using BusinessPlatform.Domain.Billing;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class RecurringBillingService : BusinessPlatform.Application.Billing.IRecurringBillingService
{
    public async Task<IReadOnlyList<RecurringDto>> ListAsync(CancellationToken ct)
    {
        // Period arrears per plan (billed but unpaid): PlanId + Billed + Due from the plan's invoices,
        // with member and product names looked up separately.
        var rows = await _db.RecurringInvoices.AsNoTracking().OrderBy(r => r.NextRunDate).ToListAsync(ct);
        // Returning early when there are no plans skips the three follow-up queries.
        if (rows.Count == 0) return Array.Empty<RecurringDto>();

        var partyIds = rows.Select(r => r.PartyId).Distinct().ToList();
        var productIds = rows.Select(r => r.ProductId).Distinct().ToList();

        // An id with no matching row gets no entry, so its DTO name becomes an empty string.
        var parties = await _db.Parties.AsNoTracking().Where(p => partyIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var products = await _db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        // UnpaidCount ignores remainders of half a cent or less, e.g. 100.00 billed with 99.996
        // settled leaves 0.004, which is not counted.
        var dues = (await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.RecurringInvoiceId != null && i.Status != DocumentStatus.Cancelled)
            .GroupBy(i => i.RecurringInvoiceId!.Value)
            .Select(g => new
            {
                PlanId = g.Key,
                Billed = g.Sum(i => i.GrandTotal),
                Due = g.Sum(i => i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled),
                UnpaidCount = g.Count(i => i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled > 0.005m)
            })
            .ToListAsync(ct)).ToDictionary(x => x.PlanId);

        return rows.Select(r =>
        {
            // A plan without any non-cancelled invoice has no entry, so Billed, Due and
            // UnpaidCount fall back to zero.
            var d = dues.GetValueOrDefault(r.Id);
            // The line amount rounds away from zero, e.g. 3 × 3.335 = 10.005 becomes 10.01.
            return new RecurringDto(
                r.Id, r.Number, r.PartyId, parties.GetValueOrDefault(r.PartyId, ""), r.ProductId, products.GetValueOrDefault(r.ProductId, ""),
                r.Qty, r.Rate, Math.Round(r.Qty * r.Rate, 2, MidpointRounding.AwayFromZero),
                r.Interval, r.StartDate, r.NextRunDate, r.Status, r.GeneratedCount, r.LastRunDate, r.Notes,
                d?.Billed ?? 0m, d?.Due ?? 0m, d?.UnpaidCount ?? 0,
                r.BackBillUntil, 0, r.LastError, r.IntervalCount, r.BillOnDay, r.ProrateFirstBill,
                r.CycleAnchor is { } anchor && r.GeneratedCount == 0
                    ? PartPeriodAmount(r.Qty, r.Rate, r.StartDate, anchor, r.Interval, r.IntervalCount) : null,
                r.CycleAnchor);
        }).ToList();
    }
}
