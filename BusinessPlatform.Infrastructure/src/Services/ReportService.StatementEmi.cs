/*
 * Works out which instalment months each incoming payment covers on one party's instalment sales
 * invoices. Payments are placed by a running total of the amounts allocated to each invoice: those
 * within the net down payment are flagged, and later ones get a clamped first-to-last month range.
 * Invoice ids and payment ids share one dictionary.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    // Instalment position per invoice and per payment allocated to it.
    private async Task<Dictionary<Guid, StatementEmi>> BuildStatementEmiAsync(Guid partyId, CancellationToken ct)
    {
        var result = new Dictionary<Guid, StatementEmi>();
        // Filtering on a month count lets Months read EmiMonths.Value safely.
        var sales = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.PartyId == partyId && i.EmiMonths != null && i.Status != DocumentStatus.Cancelled)
            .Select(i => new { i.Id, Months = i.EmiMonths.Value, i.GrandTotal, i.EmiDownPayment, i.RewardRedeemed })
            .ToListAsync(ct);
        if (sales.Count == 0)
            return result;

        var ids = sales.Select(x => x.Id).ToList();
        // Ordering by date and then creation time makes the running total follow the payment
        // sequence.
        var allocations = await (from a in _db.PaymentAllocations.AsNoTracking()
                                 join p in _db.Payments.AsNoTracking() on a.PaymentId equals p.Id
                                 where a.TargetType == AllocationTargetType.SalesInvoice
                                    && ids.Contains(a.TargetDocumentId)
                                    && p.Status != DocumentStatus.Cancelled
                                    && p.Direction == PaymentDirection.In
                                 orderby p.Date, p.CreatedAtUtc
                                 select new { a.TargetDocumentId, a.PaymentId, a.AllocatedAmount }
            ).ToListAsync(ct);

        foreach (var sale in sales)
        {
            result[sale.Id] = new StatementEmi(sale.Months, false, 0, 0);
            // Redeemed reward reduces the cash down payment, never below zero, while the
            // instalment still subtracts the full down payment.
            var downPayment = Math.Max(0m, sale.EmiDownPayment - sale.RewardRedeemed);
            // With a total of 1200, a down payment of 200 and 10 months, each instalment is 100.
            // The 0.01 floor keeps the later divisions off zero.
            var instalment = Math.Max(0.01m, (sale.GrandTotal - sale.EmiDownPayment) / sale.Months);
            var paid = 0m;
            foreach (var allocation in allocations.Where(x => x.TargetDocumentId == sale.Id))
            {
                var before = paid;
                paid += allocation.AllocatedAmount;
                // A payment that is already placed keeps its first entry, but its amount still
                // counts toward this invoice's total.
                if (result.ContainsKey(allocation.PaymentId))
                    continue;
                // The half-cent tolerance absorbs rounding.
                if (paid <= downPayment + 0.005m)
                {
                    result[allocation.PaymentId] = new StatementEmi(sale.Months, true, 0, 0);
                }
                else
                {
                    // Continuing the example, a payment of 250 after the 200 down payment covers
                    // months 1 to 3, and a further 100 covers months 3 to 4. The 0.0001 offsets
                    // keep exact multiples out of the next month.
                    var firstMonth = (int)Math.Floor(Math.Max(0m, before - downPayment) / instalment + 0.0001m) + 1;
                    var lastMonth = (int)Math.Ceiling((paid - downPayment) / instalment - 0.0001m);
                    result[allocation.PaymentId] = new StatementEmi(sale.Months, false,
                        Math.Clamp(firstMonth, 1, sale.Months), Math.Clamp(lastMonth, 1, sale.Months));
                }
            }
        }
        return result;
    }

}
