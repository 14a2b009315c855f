using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Capital;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Capital;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Loans: the edit and cancel forms, the payment schedule, repayments and the
/// journals behind them.</summary>
public sealed partial class CapitalService
{
    /// <summary>
    /// Reissues a loan under its document lock: the old journal is reversed (putting the
    /// drawn cash back out of the drawer) and a fresh one posted from the same source, so
    /// the drawer and the report agree with the loan.
    /// <para>A loan that has had repayments recorded can't be rebuilt under them, so the
    /// amount and terms stay fixed while one exists — the lender, kind and note still
    /// save. A new borrowing is a new loan.</para>
    /// </summary>
    public Task<Result<LoanDto>> UpdateLoanAsync(Guid id, UpdateLoan input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, async token =>
        {
            // The loan is locked before it is read so that a concurrent repayment cannot slip in
            // between the repayment check and the rebuild.
            await UnitOfWork.LockDocumentAsync(_db, "loan", id, token);

            var loan = await _db.Loans.Include(l => l.Schedule)
                .FirstOrDefaultAsync(l => l.Id == id, token);
            if (loan is null) return Result.Failure<LoanDto>(Error.NotFound("Loan not found."));
            if (loan.Status == LoanStatus.Cancelled)
                return Result.Failure<LoanDto>(Error.Conflict("This loan was cancelled and can't be changed."));

            if (string.IsNullOrWhiteSpace(input.Lender))
                return Result.Failure<LoanDto>(Error.Validation("Lender name is required."));
            input = input with { PrincipalAmount = Money.ToPoisha(input.PrincipalAmount) };
            if (input.PrincipalAmount <= decimal.Zero)
                return Result.Failure<LoanDto>(Error.Validation("Loan principal must be positive."));

            if (await MayManageCapitalAsync(token) is { } refused) return Result.Failure<LoanDto>(refused);

            // the account it draws through now, and the new one if it moves. Either end
            // must be one this branch can see, or the loan would sit in another branch's books.
            FinancialAccount acct;
            // A moved loan goes through the branch resolver, which also checks visibility. An
            // unmoved loan checks only its current account.
            if (input.FinancialAccountId is Guid aid && aid != loan.FinancialAccountId)
            {
                var account = await ThroughAsync(aid, token);
                if (account.IsFailure) return Result.Failure<LoanDto>(account.Error!);
                acct = account.Value!;
            }
            else
            {
                if (await GuardAccountAsync(loan.FinancialAccountId, token) is { } otherBranch)
                    return Result.Failure<LoanDto>(otherBranch);
                acct = await _db.FinancialAccounts.IgnoreQueryFilters()
                    .FirstAsync(a => a.Id == loan.FinancialAccountId && a.BusinessId == _db.CurrentBusinessId, token);
            }

            var rate = input.InterestRatePct < decimal.Zero ? decimal.Zero : input.InterestRatePct;
            var tenure = input.TenureMonths < 0 ? 0 : input.TenureMonths;
            var start = input.StartDate ?? input.Date.AddMonths(1);
            var shape = input.PrincipalAmount != loan.PrincipalAmount || input.Date != loan.Date
                || acct.Id != loan.FinancialAccountId
                || rate != loan.InterestRatePct || tenure != loan.TenureMonths || start != loan.StartDate;

            // These fields save even when the terms are locked by repayments, because the shape
            // check returns before any money moves.
            loan.Lender = input.Lender.Trim();
            loan.Kind = input.Kind;
            loan.Note = input.Note;

            if (shape)
            {
                if (await _db.LoanRepayments.AnyAsync(r => r.LoanId == loan.Id, token))
                    return Result.Failure<LoanDto>(Error.Conflict(
                        "Repayments are already recorded on this loan, so its amount and terms can't change. "
                        + "Only the lender, type and note can."));

                var cancelDate = await LoanCancelDateAsync(loan, token);
                // Same rule as owner equity: if the lock moves the reversal date, the new
                // draw-down is posted on that date as well.
                var receivedOn = cancelDate == loan.Date ? input.Date : cancelDate;

                // The "Loan " prefix narrows the reversal to the draw-down journal. Repayment
                // journals use their own repayment ids as source, so they are not touched.
                var reversed = await _journal.ReverseBySourceIdAsync(loan.Id, "Loan ", cancelDate,
                    $"Corrected {loan.Number}", token);
                if (reversed.IsFailure) return Result.Failure<LoanDto>(reversed.Error!);

                // put the drawing out of the drawer again, and add only what stands now
                var oldAccount = await _db.FinancialAccounts.IgnoreQueryFilters()
                    .FirstAsync(a => a.Id == loan.FinancialAccountId && a.BusinessId == _db.CurrentBusinessId, token);
                var oldBefore = oldAccount.CurrentBalance;
                oldAccount.CurrentBalance -= loan.PrincipalAmount;

                // The old instalments are deleted and a fresh schedule is built from the new
                // terms. This is safe only because no repayments exist, which was checked above.
                _db.LoanInstallments.RemoveRange(loan.Schedule);
                var schedule = BuildSchedule(input.PrincipalAmount, rate, tenure, start);
                foreach (var inst in schedule)
                {
                    inst.LoanId = loan.Id;
                    _db.LoanInstallments.Add(inst);
                }

                loan.Date = receivedOn;
                loan.PrincipalAmount = input.PrincipalAmount;
                loan.OutstandingPrincipal = input.PrincipalAmount;
                loan.InterestRatePct = rate;
                loan.TenureMonths = tenure;
                loan.StartDate = start;
                loan.EmiAmount = schedule.Count > 0
                    ? Math.Round(schedule[0].PrincipalDue + schedule[0].InterestDue, 2, MidpointRounding.AwayFromZero)
                    : 0m;
                loan.FinancialAccountId = acct.Id;

                var newBefore = oldAccount.Id == acct.Id ? oldBefore : acct.CurrentBalance;
                acct.CurrentBalance += loan.PrincipalAmount;
                if (BelowZero(oldAccount, oldBefore) is { } low) return Result.Failure<LoanDto>(low);
                if (oldAccount.Id != acct.Id && BelowZero(acct, newBefore) is { } low2)
                    return Result.Failure<LoanDto>(low2);

                var lines = new List<JournalLineInput>
                {
                    new(acct.LedgerAccountId, loan.PrincipalAmount, 0m, null, "Loan received"),
                    new(await LoanPayableAccountAsync(token), 0m, loan.PrincipalAmount, null, $"Loan: {loan.Lender}")
                };
                var posted = await _journal.PostAsync(loan.Date, JournalSource.Auto, null, loan.Id,
                    $"Loan {loan.Number}", lines, token);
                if (posted.IsFailure) return Result.Failure<LoanDto>(posted.Error!);
            }

            await _db.SaveChangesAsync(token);
            // The result is re-read through the list so the DTO carries the schedule counts and
            // interest totals.
            return Result.Success((await ListLoansAsync(token)).First(l => l.Id == loan.Id));
        }, ct);

    /// <summary>
    /// Cancels a loan and pulls its principal back out of the cash account. Refused
    /// while repayments are recorded against it.
    /// </summary>
    public Task<Result<LoanDto>> CancelLoanAsync(Guid id, CancelRecord input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, async token =>
        {
            await UnitOfWork.LockDocumentAsync(_db, "loan", id, token);

            var loan = await _db.Loans.Include(l => l.Schedule)
                .FirstOrDefaultAsync(l => l.Id == id, token);
            if (loan is null) return Result.Failure<LoanDto>(Error.NotFound("Loan not found."));
            if (loan.Status == LoanStatus.Cancelled)
                return Result.Failure<LoanDto>(Error.Conflict("This loan is already cancelled."));

            if (await MayManageCapitalAsync(token) is { } refused) return Result.Failure<LoanDto>(refused);

            // Refused whenever any repayment exists, so a cancel never has to unwind repayment
            // journals.
            if (await _db.LoanRepayments.AnyAsync(r => r.LoanId == loan.Id, token))
                return Result.Failure<LoanDto>(Error.Conflict(
                    "Repayments are recorded on this loan. A loan that is being repaid can't be cancelled."));

            if (await GuardAccountAsync(loan.FinancialAccountId, token) is { } otherBranch) return Result.Failure<LoanDto>(otherBranch);
            var account = await _db.FinancialAccounts.IgnoreQueryFilters()
                .FirstAsync(a => a.Id == loan.FinancialAccountId && a.BusinessId == _db.CurrentBusinessId, token);
            var before = account.CurrentBalance;
            // The drawn principal comes back out of the drawer. If it was already spent, the
            // below-zero check blocks the cancel.
            account.CurrentBalance -= loan.PrincipalAmount;
            if (BelowZero(account, before) is { } low2) return Result.Failure<LoanDto>(low2);

            var reversed = await _journal.ReverseBySourceIdAsync(loan.Id, "Loan ", await LoanCancelDateAsync(loan, token),
                $"Cancelled {loan.Number}", token);
            if (reversed.IsFailure) return Result.Failure<LoanDto>(reversed.Error!);

            loan.Status = LoanStatus.Cancelled;
            loan.OutstandingPrincipal = decimal.Zero;
            // remove the schedule so the loan stops appearing as EMI due
            _db.LoanInstallments.RemoveRange(loan.Schedule);

            loan.CancelledAtUtc = DateTimeOffset.UtcNow;
            loan.CancelReason = string.IsNullOrWhiteSpace(input.Reason) ? null : Clip(input.Reason.Trim());

            await _db.SaveChangesAsync(token);
            return Result.Success((await ListLoansAsync(token)).First(l => l.Id == loan.Id));
        }, ct);

    // ---- loans: repayment ----------------------------------------------------

    public async Task<IReadOnlyList<LoanInstallmentDto>> ListScheduleAsync(Guid loanId, CancellationToken ct) =>
        await _db.LoanInstallments.AsNoTracking().Where(i => i.LoanId == loanId).OrderBy(i => i.SeqNo)
            .Select(i => new LoanInstallmentDto(
                i.Id, i.SeqNo, i.DueDate, i.PrincipalDue, i.InterestDue, i.PrincipalDue + i.InterestDue,
                i.Status, i.PaidDate))
            .ToListAsync(ct);

    public async Task<IReadOnlyList<LoanRepaymentDto>> ListRepaymentsAsync(Guid loanId, CancellationToken ct) =>
        await _db.LoanRepayments.AsNoTracking().Where(r => r.LoanId == loanId)
            .Join(_db.FinancialAccounts.AsNoTracking(), r => r.FinancialAccountId, a => a.Id, (r, a) => new { r, a })
            .OrderByDescending(x => x.r.Date).ThenByDescending(x => x.r.Number)
            .Select(x => new LoanRepaymentDto(
                x.r.Id, x.r.Number, x.r.Date, x.r.PrincipalAmount, x.r.InterestAmount, x.a.Name))
            .ToListAsync(ct);

    public Task<Result<LoanRepaymentDto>> RepayLoanAsync(Guid loanId, RepayLoan input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token =>
            Idempotency.IdempotentAsync(_db, input.ClientRef, "capital.loan-repay",
                t => RepayLoanCoreAsync(loanId, input, t), token), ct);

    private async Task<Result<LoanRepaymentDto>> RepayLoanCoreAsync(Guid loanId, RepayLoan input, CancellationToken ct)
    {
        // Negative parts are clamped to zero instead of refused, but at least one part must be
        // positive after rounding.
        var principal = input.PrincipalAmount < decimal.Zero ? decimal.Zero : Money.ToPoisha(input.PrincipalAmount);
        var interest = input.InterestAmount < decimal.Zero ? decimal.Zero : Money.ToPoisha(input.InterestAmount);
        if (principal + interest <= decimal.Zero)
            return Error.Validation("A repayment needs a principal and/or interest amount.");

        // Validation that needs no loan happens before the lock. After the lock, the loan is read
        // fresh so its balance is current.
        await UnitOfWork.LockDocumentAsync(_db, "loan", loanId, ct);
        var loan = await _db.Loans.FirstOrDefaultAsync(l => l.Id == loanId, ct);
        if (loan is null) return Error.NotFound("Loan not found.");
        if (loan.Status == LoanStatus.Cancelled) return Error.Conflict("This loan was cancelled.");
        // The half-poisha tolerance accepts a principal equal to the outstanding balance even if
        // decimals differ slightly in the last place.
        if (principal > loan.OutstandingPrincipal + 0.0005m)
            return Error.Validation($"Principal exceeds the outstanding balance ({loan.OutstandingPrincipal:0.##}).");

        var account = await ThroughAsync(input.FinancialAccountId, ct);
        if (account.IsFailure) return account.Error!;
        var acct = account.Value!;

        var result = await PostRepaymentAsync(loan, acct, input.Date, principal, interest, input.Note, ct);
        if (result.IsFailure) return result.Error!;
        // rebuild the instalments left at the lower outstanding balance; an interest-only
        // repayment leaves the balance, and so the schedule, unchanged
        if (principal > 0.0005m) await ResyncScheduleAsync(loan, null, ct);
        await _db.SaveChangesAsync(ct);
        return result;
    }

    /// <summary>
    /// Records "pay this month's EMI": takes the loan's own schedule as read, so the
    /// amount and the instalment it closes are the ones you were shown, and a retried
    /// request can't close the same instalment twice. Free entry stays on the repayment
    /// endpoint.
    /// </summary>
    public Task<Result<LoanRepaymentDto>> PayInstallmentAsync(Guid loanId, PayInstallment input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token =>
            Idempotency.IdempotentAsync(_db, input.ClientRef, "capital.loan-installment",
                t => PayInstallmentCoreAsync(loanId, input, t), token), ct);

    private async Task<Result<LoanRepaymentDto>> PayInstallmentCoreAsync(Guid loanId, PayInstallment input, CancellationToken ct)
    {
        await UnitOfWork.LockDocumentAsync(_db, "loan", loanId, ct);
        var loan = await _db.Loans.FirstOrDefaultAsync(l => l.Id == loanId, ct);
        if (loan is null) return Error.NotFound("Loan not found.");
        if (loan.Status == LoanStatus.Cancelled) return Error.Conflict("This loan was cancelled.");
        if (loan.Status == LoanStatus.Closed) return Error.Conflict("This loan is already fully repaid.");

        // the earliest instalment still pending
        var inst = await _db.LoanInstallments
            .Where(i => i.LoanId == loanId && i.Status == LoanInstallmentStatus.Pending)
            .OrderBy(i => i.SeqNo).FirstOrDefaultAsync(ct);
        if (inst is null) return Error.Conflict("No pending instalment to pay.");

        var account = await ThroughAsync(input.FinancialAccountId, ct);
        if (account.IsFailure) return account.Error!;
        var acct = account.Value!;

        // an instalment larger than the balance only pays off what's left
        var principal = Math.Min(inst.PrincipalDue, loan.OutstandingPrincipal);
        // With no date supplied, the business's own today is used instead of the server's UTC
        // date.
        var date = input.Date ?? (await BusinessClock.TodayAsync(_db, ct)).Date;

        var result = await PostRepaymentAsync(loan, acct, date, principal, inst.InterestDue,
            input.Note ?? $"EMI #{inst.SeqNo}", ct);
        if (result.IsFailure) return result.Error!;

        // The instalment is marked paid only after the repayment posted, so a failed posting
        // leaves it pending.
        inst.Status = LoanInstallmentStatus.Paid;
        inst.PaidDate = date;
        inst.RepaymentId = result.Value!.Id;

        // once this payment settles the loan, the instalments still pending go; the one
        // just paid is left out of that
        if (loan.Status == LoanStatus.Closed)
            await ResyncScheduleAsync(loan, inst.Id, ct);
        await _db.SaveChangesAsync(ct);
        return result;
    }

    /// <summary>After a repayment, rebuild what is left of the loan's unpaid instalments so
    /// the balance and the schedule stop disagreeing. The count and due dates are
    /// kept; only the amounts change.
    /// <para><paramref name="justPaidId"/>: the instalment the caller has just closed
    /// but not yet written. Leaving it in the lot would rebuild it as unpaid.</para></summary>
    private async Task ResyncScheduleAsync(Loan loan, Guid? justPaidId, CancellationToken ct)
    {
        // The just-paid instalment is still Pending in the database, so it is excluded by id.
        var pending = (await _db.LoanInstallments
            .Where(i => i.LoanId == loan.Id && i.Status == LoanInstallmentStatus.Pending && i.Id != justPaidId)
            .OrderBy(i => i.SeqNo)
            .ToListAsync(ct));
        if (pending.Count == 0) return;

        // no balance left to spread → the whole lot of unpaid instalments goes
        if (loan.OutstandingPrincipal <= 0.005m)
        {
            _db.LoanInstallments.RemoveRange(pending);
            return;
        }

        // The count and due dates stay the same, and the amounts are re-split from the new balance
        // starting at the first pending date.
        var rebuilt = BuildSchedule(loan.OutstandingPrincipal, loan.InterestRatePct, pending.Count, pending[0].DueDate);
        for (var i = 0; i < pending.Count; i++)
        {
            pending[i].PrincipalDue = rebuilt[i].PrincipalDue;
            pending[i].InterestDue = rebuilt[i].InterestDue;
        }
        // the EMI shown on the loan follows the rebuilt schedule
        loan.EmiAmount = rebuilt[0].PrincipalDue + rebuilt[0].InterestDue;
    }

    /// <summary>
    /// Posts a loan repayment: principal reduces the liability, interest is an expense.
    ///   Dr Loans Payable (principal) · Dr Interest Expense (interest)
    ///   Cr selected cash/bank account (principal + interest)
    /// </summary>
    private async Task<Result<LoanRepaymentDto>> PostRepaymentAsync(Loan loan, FinancialAccount account,
        DateOnly date, decimal principal, decimal interest, string? note, CancellationToken ct)
    {
        var repayment = new LoanRepayment
        {
            Number = await _numbering.NextAsync("LRP", date, ct),
            LoanId = loan.Id,
            Date = date,
            PrincipalAmount = principal,
            InterestAmount = interest,
            FinancialAccountId = account.Id,
            Note = note
        };
        _db.LoanRepayments.Add(repayment);

        // Outstanding within half a poisha of zero counts as paid off, and the loan is marked
        // Settled.
        loan.OutstandingPrincipal -= principal;
        if (loan.OutstandingPrincipal <= 0.005m)
        {
            loan.OutstandingPrincipal = decimal.Zero;
            loan.Status = LoanStatus.Closed;
        }

        // Repayments reduce the drawer without a below-zero check.
        account.CurrentBalance -= principal + interest;

        // Zero-amount lines are left out. The credit line is always added and equals the sum of
        // the debits, so the journal balances.
        var lines = new List<JournalLineInput>();
        if (principal > 0.0005m)
            lines.Add(new JournalLineInput(await LoanPayableAccountAsync(ct), principal, 0m, null, "Loan principal"));
        if (interest > 0.0005m)
            lines.Add(new JournalLineInput(await InterestExpenseAccountAsync(ct), interest, 0m, null, "Loan interest"));
        lines.Add(new JournalLineInput(account.LedgerAccountId, 0m, principal + interest, null, $"Repayment: {loan.Lender}"));

        // The repayment's id is the journal source, which keeps repayment journals apart from the
        // loan's own draw-down journal.
        var posted = await _journal.PostAsync(date, JournalSource.Auto, null, repayment.Id,
            $"Loan repayment {repayment.Number}", lines, ct);
        if (posted.IsFailure) return posted.Error!;

        return Result.Success(new LoanRepaymentDto(repayment.Id, repayment.Number, repayment.Date,
            principal, interest, account.Name));
    }
}
