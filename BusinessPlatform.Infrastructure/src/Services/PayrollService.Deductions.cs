using System.Linq.Expressions;
using BusinessPlatform.Application.Accounting;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Application.Security;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Hr;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PayrollService : IPayrollService
{
    public async Task<PayrollDeductionsDto> DeductionsAsync(CancellationToken ct)
    {
        // Whenever WholeBusinessOnly returns a value, the caller gets a zero balance and no rows
        // rather than an error.
        if (WholeBusinessOnly() is not null)
            return new PayrollDeductionsDto(0m, Array.Empty<PayrollDeductionSettlementDto>());

        // The held figure covers the whole ledger, not just the twenty entries listed below.
        var held = await HeldDeductionsAsync(ct);

        // Activity: the latest payroll-run journal entries, reversals excluded.
        // Each payroll deduction posts a recognition entry and its exact offset with the
        // same memo; leaving out the reversal keeps only the recognition and the payout.
        var activity = await _db.JournalEntries.AsNoTracking()
            .Where(j => (int?)j.SourceDocumentType == (int)AllocationTargetType.PayrollDeductions && !j.IsReversal)
            .OrderByDescending(j => j.Date).ThenByDescending(j => j.PostedAtUtc).Take(20)
            .Select(j => new { j.Date, j.Memo, Amount = j.Lines.Sum(l => l.Debit) })
            .ToListAsync(ct);

        var rows = activity.Select(r =>
        {
            // Any memo that does not start with KeptMemo, including a null memo, is reported as
            // paid onward.
            var kept = r.Memo is not null && r.Memo.StartsWith(KeptMemo);
            var pfx = kept ? KeptMemo : PaidOnMemo;
            // The payee follows the prefix and two further characters. With a 10-character prefix,
            // the name starts at index 12. A memo with nothing past that point gives no payee.
            string? who = r.Memo is not null && r.Memo.Length > pfx.Length + 2
                ? r.Memo[(pfx.Length + 2)..] : null;
            // Summing debits gives the entry's total, because each entry's debits equal its
            // credits.
            return new PayrollDeductionSettlementDto(r.Date, r.Amount, kept, who);
        }).ToList();

        return new PayrollDeductionsDto(held, rows);
    }

    /// <summary>
    /// The nullable cast makes an account with no lines return 0 instead of failing on an empty
    /// sum.
    /// </summary>
    public async Task<decimal> HeldDeductionsAsync(CancellationToken ct = default)
    {
        // The deduction account's ledger balance: sum(credits - debits) over its
        // journal lines in account 2220.
        //   debit  = a deduction was netted off
        //   credit = it was paid onward
        return await _db.JournalLines.AsNoTracking()
            .Where(l => _db.Accounts.Any(a => a.Id == l.AccountId && a.Code == "2220"))
            .SumAsync(l => (decimal?)(l.Credit - l.Debit), ct) ?? 0m;
    }

    public async Task<IReadOnlyList<PayrollRunListItem>> ListAsync(CancellationToken ct)
    {
        if (WholeBusinessOnly() is not null) return new List<PayrollRunListItem>();

        // Runs that share a year and month come back in no fixed order.
        return await _db.PayrollRuns.AsNoTracking()
            .OrderByDescending(r => r.PeriodYear).ThenByDescending(r => r.PeriodMonth)
            .Select(r => new PayrollRunListItem(
                r.Id, r.Number, r.PeriodYear, r.PeriodMonth,
                r.Status, r.TotalNet))
            .ToListAsync(ct);
    }
}
