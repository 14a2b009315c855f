/*
 * Clears money held back from salaries by posting one balanced journal entry against the payroll
 * deductions liability. The core method first checks business-wide access and that a request id
 * was given. It then locks, skips the work if an entry already carries the request id, and checks
 * the amount against what is held. The offsetting line goes to salary expense when the business
 * keeps the money, otherwise to the chosen financial account's ledger. It saves and returns the
 * refreshed deductions.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PayrollService
{
    private async Task<Result<PayrollDeductionsDto>> SettleDeductionsCoreAsync(
        SettlePayrollDeductions input, CancellationToken ct)
    {
        if (WholeBusinessOnly() is { } denial) return denial;
        if (input.ClientRef == Guid.Empty)
            return Error.Validation("This request has no id. Reload the page and try again.");

        // Two people opening the same slip must not each cut a cheque for it.
        await UnitOfWork.LockDocumentAsync(_db, "payroll-deductions", Guid.Empty, ct);

        // The request id is stored as the entry's source document id, so a repeated submission
        // finds the earlier entry and returns current figures instead of posting twice.
        var already = await _db.JournalEntries.AnyAsync(j =>
            j.SourceDocumentType == AllocationTargetType.PayrollDeductions &&
            j.SourceDocumentId == input.ClientRef, ct);

        if (already)
            return Result.Success(await DeductionsAsync(ct));

        var amount = Math.Round(input.Amount, 2, MidpointRounding.AwayFromZero);
        if (amount <= 0)
            return Error.Validation("Enter an amount greater than zero.");

        var held = await HeldDeductionsAsync(ct);
        // A half-cent allowance keeps rounding in the held total from blocking a full clear. For
        // example, held 99.996 against an entered 100.00 still passes.
        if (amount > held + 0.005m)
            return Error.Validation($"Only {held:0.##} is held back from salaries. You cannot clear more than that.");

        var ledger = await ResolveOrCreateAccountAsync(
            "2220", "Payroll Deductions Payable",
            AccountType.Liability, NormalBalance.Credit, ct);

        var memo = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim();
        if (memo is { Length: > 120 }) memo = memo[..120];

        // Both lines carry the same amount in opposite columns, so the entry balances.
        var lines = new List<JournalLineInput>(1) { new(ledger, amount, 0, null, "Deductions cleared") };

        if (input.KeptByBusiness)
        {
            // The advance walks into salary cost — it is no longer a claim on the
            // employee, so it comes off the books too.
            var salary = await ResolveOrCreateAccountAsync(
                "6300", "Salary Expense",
                AccountType.Expense, NormalBalance.Debit, ct);

            lines.Add(new JournalLineInput(salary, 0, amount, null, "Advance or loan taken back through salary"));
        }
        else
        {
            var fa = await FinancialAccountResolver.ResolveForCallerAsync(
                _db, _branch, input.FinancialAccountId, ct);
            if (fa.IsFailure) return fa.Error;

            lines.Add(new JournalLineInput(
                fa.Value.LedgerAccountId, 0, amount, null, $"Paid from {fa.Value.Name}"));

            // This change to the tracked account is only written by the save below, which is
            // skipped if posting fails.
            fa.Value.CurrentBalance -= amount;
        }

        var memoBase = input.KeptByBusiness ? KeptMemo : PaidOnMemo;

        var posted = await _journal.PostAsync(
            input.Date,
            JournalSource.System,
            AllocationTargetType.PayrollDeductions,
            input.ClientRef,
            memo is null ? memoBase : $"{memoBase}: {memo}",
            lines,
            ct);

        if (posted.IsFailure) return posted.Error;

        await _db.SaveChangesAsync(ct);

        return Result.Success(await DeductionsAsync(ct));
    }
}
