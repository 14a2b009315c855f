using BusinessPlatform.Application.Accounting;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// Ids missing from their table are left out of the result, so callers must handle absent keys.
    /// </summary>
    private async Task<Dictionary<Guid, string>> ResolveTargetNumbersAsync(
        IEnumerable<(AllocationTargetType Type, Guid Id)> refs, CancellationToken ct)
    {
        var numbers = new Dictionary<Guid, string>();
        // Ids are grouped per target type so each document table is queried once; unknown types
        // yield no numbers.
        foreach (var group in refs.GroupBy(r => r.Type))
        {
            var ids = group.Select(r => r.Id).Distinct().ToList();
            var found = group.Key switch
            {
                AllocationTargetType.SalesInvoice => await _db.SalesInvoices.AsNoTracking()
                    .Where(x => ids.Contains(x.Id))
                    .Select(x => new { x.Id, x.Number })
                    .ToListAsync(ct),
                AllocationTargetType.Purchase => await _db.Purchases.AsNoTracking()
                    .Where(x => ids.Contains(x.Id))
                    .Select(x => new { x.Id, x.Number })
                    .ToListAsync(ct),
                AllocationTargetType.SalesReturn => await _db.SalesReturns.AsNoTracking()
                    .Where(x => ids.Contains(x.Id))
                    .Select(x => new { x.Id, x.Number })
                    .ToListAsync(ct),
                AllocationTargetType.PurchaseReturn => await _db.PurchaseReturns.AsNoTracking()
                    .Where(x => ids.Contains(x.Id))
                    .Select(x => new { x.Id, x.Number })
                    .ToListAsync(ct),
                _ => []
            };

            foreach (var row in found)
                numbers[row.Id] = row.Number;
        }
        return numbers;
    }

    public async Task<EmiReport> GetEmiReportAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // Overdue days are measured against the clock's business date, not the machine's
        // wall-clock date, so both sides of the subtraction are calendar days.
        var today = (await _clock.NowAsync(ct)).BusinessDate;

        // Sales are filtered only by an end date, so every non-void instalment invoice up to the
        // end date is listed, while collections below use both ends of the range.
        var sales = await _db.SalesInvoices.AsNoTracking()
            .Include(s => s.Emi)
            .Include(s => s.BillToParty)
            .Where(s => s.Emi != null && s.Status != SalesInvoiceStatus.Void && s.InvoiceDate <= to)
            .OrderByDescending(s => s.InvoiceDate)
            .ToListAsync(ct);

        var saleRows = sales.Select(s =>
        {
            var emi         = s.Emi!;
            // Outstanding can go negative if down payment plus paid premiums exceed the total;
            // such rows still add into the report's outstanding sum.
            var outstanding = s.TotalAmount - emi.DownPayment - emi.PaidPremiums;
            var daysOverdue = 0;
            // The 0.005 threshold treats balances below half a cent as settled, so rounding
            // residue never makes an invoice overdue. Overdue needs an open instalment plan with a
            // due date strictly before today; due today counts as 0 days.
            if (outstanding > 0.005m
                && emi is { Status: SalesInvoiceStatus.Open, NextDueDate: not null }
                && emi.NextDueDate.Value < today)
                daysOverdue = today.DayNumber - emi.NextDueDate.Value.DayNumber;

            return new EmiSaleRow(
                s.Id, s.Number, s.InvoiceDate,
                s.BillToParty?.Name ?? "",
                s.TotalAmount, emi.DownPayment, emi.PaidPremiums, outstanding,
                emi.TotalInstallments, emi.NextInstallmentNo, emi.NextDueDate,
                emi.MonthlyAmount, daysOverdue, emi.Status.ToString());
        }).ToList();

        var colls = (await _db.Allocations
            .AsNoTracking()
            .Where(a => a.TargetType == AllocationTargetType.SalesInvoice
                     && a.AllocatedOn >= from && a.AllocatedOn <= to)
            .Select(a => new
            {
                a.AllocatedOn,
                a.PaymentId,
                a.TargetId,
                a.AmountApplied,
                a.ForInstallmentNo,
                PaymentType = a.Payment!.PaymentType,
                Method = a.Payment!.Method,
                PayNo = a.Payment.Number
            })
            .OrderBy(x => x.AllocatedOn)
            .ToListAsync(ct))
            .Select(x => new
            {
                x.AllocatedOn, x.PaymentId, x.TargetId, x.AmountApplied,
                x.ForInstallmentNo, Type = x.PaymentType.ToString(),
                Method = x.Method.ToString(), PayNo = x.PayNo
            })
            .ToList();
        // Collections against invoices not in this list, such as void ones or those dated after
        // the end date, fall back to "?" and an empty customer name.
        var saleMap = sales.ToDictionary(s => s.Id);

        var collRows = colls.Select(c =>
        {
            saleMap.TryGetValue(c.TargetId, out var s);
            return new EmiCollectionRow(
                c.AllocatedOn, c.PayNo, s?.Number ?? "?",
                s?.BillToParty?.Name ?? "", c.AmountApplied,
                c.ForInstallmentNo, c.Type, c.Method);
        }).ToList();

        return new EmiReport(
            from, to,
            saleRows.Count, saleRows.Sum(r => r.TotalAmount),
            saleRows.Sum(r => r.TotalPaid), saleRows.Sum(r => r.Outstanding),
            collRows.Count, collRows.Sum(r => r.Amount),
            saleRows, collRows);
    }
}
