using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Accounting;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// VAT settlement. A company settles input against output with the State once
/// a month, and the filing exists only to support that number.
/// </summary>
/// <remarks>
///   <para>
///   <b>Each settlement carries the movement up to the close of its month.</b> The lines a
///   month's settlement is computed from are dated no later than that month's own end, and
///   the payments counted against it are those filed for that month or an earlier one.
///   </para>
///   <para>
///   <b>A cancelled payment is reversed, not deleted.</b> The date of the reversal is
///   worked out from the payment's own date and today, so that it respects the books lock.
///   </para>
///   <para>
///   <b>Both clocks are the business's, not the host's.</b> Every "today" this class
///   consults — the one the reversal is dated from and the one a books lock is checked
///   against — comes from the single business-local clock, so the books close on the
///   trade-day in each business's own timezone.
///   </para>
/// </remarks>
public sealed partial class VatService : IVatService
{
    private readonly AppDbContext _db;
    private readonly IJournalService _journal;
    private readonly INumberingService _numbering;
    private readonly BusinessPlatform.Domain.Common.ICurrentUser _user;
    private readonly IBranchAccess _branch;

    public VatService(AppDbContext db, IJournalService journal, INumberingService numbering,
                      BusinessPlatform.Domain.Common.ICurrentUser user, IBranchAccess branch)
    { _db = db; _journal = journal; _numbering = numbering; _user = user; _branch = branch; }

    /// <summary>
    /// The filing deadline: the 15th of the month after the period.
    /// </summary>
    private static DateOnly DueDate(int year, int month)
    {
        // Working from the first of the month avoids day-overflow clamping: December 2024 gives 1
        // January 2025, plus 14 days is 15 January.
        var next = new DateOnly(year, month, 1).AddMonths(1);
        return next.AddDays(14);
    }

    /// <summary>
    /// The journal entries of VAT payments, together with the reversals of them.
    /// </summary>
    internal static IQueryable<JournalEntry> Settlements(AppDbContext db) =>
        db.JournalEntries.Where(je =>
            je.SourceDocumentType == AllocationTargetType.VatPayment
            || (je.IsReversal
                && db.JournalEntries.Any(o => o.Id == je.ReversesJournalEntryId
                                           && o.SourceDocumentType == AllocationTargetType.VatPayment)));

    /// <summary>
    /// The fiscal year containing <paramref name="anyDay"/>, and the day the books are
    /// locked up to. The start month is the business's own; a business without a valid
    /// one starts its year in July.
    /// </summary>
    private async Task<(DateOnly Start, DateOnly? LockedUpTo)> FiscalYearAsync(DateOnly anyDay, CancellationToken ct)
    {
        var business = await _db.Businesses.AsNoTracking().IgnoreQueryFilters()
            .Where(x => x.Id == _db.CurrentBusinessId)
            .Select(x => new { x.FiscalYearStartMonth, x.BooksLockedUpTo })
            .FirstAsync(ct);

        // Any start month outside 1..12, including 0, falls back to July.
        var startMonth = business.FiscalYearStartMonth is >= 1 and <= 12 ? business.FiscalYearStartMonth : 7;
        // With a July start, a day in March 2025 belongs to the year beginning 1 July 2024.
        var startYear = anyDay.Month >= startMonth ? anyDay.Year : anyDay.Year - 1;
        return (new DateOnly(startYear, startMonth, 1), business.BooksLockedUpTo);
    }

    /// <summary>
    /// Net movement on a VAT control account, signed so that output and input each come
    /// out positive in their usual balance. A <c>Year</c> of 0 counts towards every
    /// month's running total.
    /// </summary>
    private sealed record Movement(ControlAccountType Control, int Year, int Month, decimal Amount);

    /// <summary>
    /// All twelve months of the fiscal year containing <paramref name="fiscalYearStart"/>,
    /// or of the current one when none is given.
    /// </summary>
    public async Task<VatOverviewDto> OverviewAsync(DateOnly? fiscalYearStart, CancellationToken ct)
    {
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        var (start, locked) = await FiscalYearAsync(fiscalYearStart ?? today, ct);
        // This is the day before the next year's start. With a July start, that is 30 June.
        var end = start.AddYears(1).AddDays(-1);

        var movements = await MovementsAsync(start, end, ct);
        var payments = await PaymentsAsync(ct);

        var months = new List<VatMonthDto>(12);
        for (var i = 0; i < 12; i++)
        {
            var monthStart = start.AddMonths(i);
            months.Add(Month(monthStart.Year, monthStart.Month, movements, payments, locked));
        }

        // These are all-time balances over every line, not limited to the fiscal year, so they
        // match the running totals rather than the twelve months shown.
        var balances = await (
            from jl in _db.JournalLines.AsNoTracking()
            join a in _db.Accounts.AsNoTracking() on jl.AccountId equals a.Id
            where a.ControlType == ControlAccountType.OutputTax
               || a.ControlType == ControlAccountType.InputTax
            group jl by a.ControlType into g
            select new { Control = g.Key, Net = g.Sum(x => x.Debit - x.Credit) })
            .ToListAsync(ct);

        // Output VAT is normally credit-balanced (liability).
        var outputBalance = -(balances.FirstOrDefault(b => b.Control == ControlAccountType.OutputTax)?.Net ?? 0m);
        // Input VAT is normally debit-balanced (an asset), so it keeps its sign.
        var inputBalance = balances.FirstOrDefault(b => b.Control == ControlAccountType.InputTax)?.Net ?? 0m;

        // History is filtered by the period the payment was filed for, not by its payment date, so
        // a July payment for June stays in June's year.
        var history = payments
            .Where(p => new DateOnly(p.PeriodYear, p.PeriodMonth, 1) >= start
                     && new DateOnly(p.PeriodYear, p.PeriodMonth, 1) <= end)
            .OrderByDescending(p => p.Date)
            .ThenByDescending(p => p.CreatedAtUtc)
            .ToList();

        return new VatOverviewDto(start, months, history, outputBalance, inputBalance,
                                  outputBalance - inputBalance, locked);
    }

    public async Task<VatMonthDto> MonthAsync(int year, int month, CancellationToken ct)
    {
        var first = new DateOnly(year, month, 1);
        var (_, locked) = await FiscalYearAsync(first, ct);
        // Only this month's lines are loaded, so the month's own output and input are exact. Its
        // running totals rely on MovementsAsync bringing earlier movement in under Year 0.
        var movements = await MovementsAsync(first, first.AddMonths(1).AddDays(-1), ct);
        var payments = await PaymentsAsync(ct);
        return Month(year, month, movements, payments, locked);
    }

    /// <summary>
    /// Shared by the overview and every single-month call, so the two can never
    /// disagree about what was paid or what is left.
    /// </summary>
    private static VatMonthDto Month(int year, int month, List<Movement> movements,
                                     List<VatPaymentDto> payments, DateOnly? locked)
    {
        var first = new DateOnly(year, month, 1);
        var last = first.AddMonths(1).AddDays(-1);

        bool InMonth(Movement m) => m.Year == year && m.Month == month;
        // A Year of 0 marks movement from before the loaded range, so it counts towards every
        // month's running total.
        bool UpToMonth(Movement m) => m.Year == 0 || new DateOnly(m.Year, m.Month, 1) <= first;

        var output = movements.Where(m => m.Control == ControlAccountType.OutputTax && InMonth(m)).Sum(m => m.Amount);
        var input = movements.Where(m => m.Control == ControlAccountType.InputTax && InMonth(m)).Sum(m => m.Amount);
        var outputToDate = movements.Where(m => m.Control == ControlAccountType.OutputTax && UpToMonth(m)).Sum(m => m.Amount);
        var inputToDate = movements.Where(m => m.Control == ControlAccountType.InputTax && UpToMonth(m)).Sum(m => m.Amount);

        // Cancelled payments stay listed in history but never reduce what is owed.
        var live = payments.Where(p => p.Status != DocumentStatus.Cancelled).ToList();
        // Payments filed for any earlier period count against this month's running total, so an
        // overpayment in March shows up as credit in April.
        var paidToDate = live.Where(p => new DateOnly(p.PeriodYear, p.PeriodMonth, 1) <= first).Sum(p => p.Amount);
        var thisMonth = live.Where(p => p.PeriodYear == year && p.PeriodMonth == month).ToList();

        // Positive means still owed and negative means carried forward. For example, output to
        // date 1,000, input 300 and paid 800 give -100: nothing owed and 100 carried forward.
        var outstanding = outputToDate - inputToDate - paidToDate;

        return new VatMonthDto(
            year,
            month,
            first,
            last,
            DueDate(year, month),
            Round(output),
            Round(input),
            Round(output - input),
            Round(thisMonth.Sum(p => p.Amount)),
            Round(thisMonth.Sum(p => p.InputCredit)),
            Round(Math.Max(0m, outstanding)),
            Round(Math.Max(0m, -outstanding)),
            locked is { } lockedUpTo && last <= lockedUpTo);
    }

    /// <summary>
    /// The VAT control accounts' movement from <paramref name="from"/> to <paramref name="to"/>,
    /// one row per account and month, plus everything before <paramref name="from"/> under Year 0.
    /// The payments' own entries (and their reversals) are left out: they are counted as payments.
    /// </summary>
    private async Task<List<Movement>> MovementsAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        var settlements = Settlements(_db).Select(je => je.Id);
        var since = from;
        var rows = await (
            from jl in _db.JournalLines.AsNoTracking()
            join je in _db.JournalEntries.AsNoTracking() on jl.JournalEntryId equals je.Id
            join a in _db.Accounts.AsNoTracking() on jl.AccountId equals a.Id
            where (a.ControlType == ControlAccountType.OutputTax || a.ControlType == ControlAccountType.InputTax)
                  && je.Date <= to && !settlements.Contains(je.Id)
            group jl by new { a.ControlType, Before = (je.Date < since), je.Date.Year, je.Date.Month } into g
            select new { g.Key.ControlType, g.Key.Before, g.Key.Year, g.Key.Month, Net = g.Sum(x => x.Debit - x.Credit) })
            .ToListAsync(ct);
        // Output is credit-balanced and input debit-balanced, so each comes out positive.
        return rows.Select(r => new Movement(r.ControlType, r.Before ? 0 : r.Year, r.Before ? 0 : r.Month,
                                             r.ControlType == ControlAccountType.OutputTax ? -r.Net : r.Net)).ToList();
    }

    private static decimal Round(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    private async Task<List<VatPaymentDto>> PaymentsAsync(CancellationToken ct)
    {
        var rows = await _db.VatPayments.AsNoTracking().ToListAsync(ct);

        var accountIds = rows
            .Where(r => r.FinancialAccountId.HasValue)
            .Select(r => r.FinancialAccountId!.Value)
            .Distinct()
            .ToList();

        // Skipping the query when no payment has an account avoids sending an empty IN list.
        var names = accountIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.FinancialAccounts.AsNoTracking().IgnoreQueryFilters()
                .Where(a => a.BusinessId == _db.CurrentBusinessId && accountIds.Contains(a.Id))
                .ToDictionaryAsync(a => a.Id, a => a.Name, ct);

        return rows.Select(r => new VatPaymentDto(
            r.Id,
            r.Number,
            r.PeriodYear,
            r.PeriodMonth,
            r.Date,
            r.InputCredit,
            r.Amount,
            r.FinancialAccountId,
            r.FinancialAccountId is { } accountId ? names.GetValueOrDefault(accountId) : null,
            r.ChallanNo,
            r.Note,
            r.Status,
            r.CreatedAtUtc)).ToList();
    }

    /// <summary>
    /// A payment posts a journal entry of its own, so the two records must stay
    /// attached to the same transaction — a payment is what settles the settlement.
    /// </summary>
    public Task<Result<VatPaymentDto>> PayAsync(PayVat input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync<Result<VatPaymentDto>>(_db, token => PayCoreAsync(input, token), ct);

    private async Task<Result<VatPaymentDto>> PayCoreAsync(PayVat input, CancellationToken ct)
    {
        if (input.PeriodMonth is < 1 or > 12 || input.PeriodYear is < 2000 or > 2100)
            return Error.Validation("Pick the month the payment is for.");
        var amount = Round(input.Amount);
        if (amount <= 0) return Error.Validation("Amount must be above zero.");
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        if (input.Date > today) return Error.Validation("The payment date can't be in the future.");
        if (await BooksLock.CheckAsync(_db, _db.CurrentBusinessId, input.Date, ct) is { } closed) return closed;
        if (input.FinancialAccountId is not { } accountId) return Error.Validation("Pick the account it is paid from.");
        if (await _branch.GuardDrawerAsync(accountId, ct) is { } denied) return denied;
        var account = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == accountId, ct);
        if (account is null) return Error.Validation("Pick the account it is paid from.");

        // Payments of one business queue on the same lock the cancellation takes.
        await UnitOfWork.LockDocumentAsync(_db, "vat-settlement", _db.CurrentBusinessId, ct);
        // A repeated submit with the same client reference gets the payment it already made.
        if (input.ClientRef is { } clientRef
            && await _db.VatPayments.AsNoTracking().FirstOrDefaultAsync(p => p.ClientRef == clientRef, ct) is { } same)
            return (await PaymentsAsync(ct)).First(p => p.Id == same.Id);

        // The input VAT up to the period's end that no earlier payment has set off yet.
        var first = new DateOnly(input.PeriodYear, input.PeriodMonth, 1);
        var movements = await MovementsAsync(first, first.AddMonths(1).AddDays(-1), ct);
        var inputToDate = movements.Where(m => m.Control == ControlAccountType.InputTax).Sum(m => m.Amount);
        var credited = await _db.VatPayments.AsNoTracking()
            .Where(p => p.Status != DocumentStatus.Cancelled
                        && (p.PeriodYear < input.PeriodYear || (p.PeriodYear == input.PeriodYear && p.PeriodMonth <= input.PeriodMonth)))
            .SumAsync(p => p.InputCredit, ct);
        var inputCredit = Round(Math.Max(0m, inputToDate - credited));

        var payment = new VatPayment
        {
            Number = await _numbering.NextAsync("VAT", input.Date, ct),
            PeriodYear = input.PeriodYear,
            PeriodMonth = input.PeriodMonth,
            Date = input.Date,
            InputCredit = inputCredit,
            Amount = amount,
            FinancialAccountId = accountId,
            ChallanNo = string.IsNullOrWhiteSpace(input.ChallanNo) ? null : input.ChallanNo.Trim(),
            Note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim(),
            ClientRef = input.ClientRef,
        };
        _db.VatPayments.Add(payment);
        await _db.SaveChangesAsync(ct);

        // Output VAT is cleared by the input set off against it and by the money paid.
        var output = await _journal.ResolveControlAccountAsync(ControlAccountType.OutputTax, ct);
        var lines = new List<JournalLineInput> { new(output, amount + inputCredit, 0m, null, "VAT payment " + payment.Number) };
        if (inputCredit > 0)
            lines.Add(new(await _journal.ResolveControlAccountAsync(ControlAccountType.InputTax, ct), 0m, inputCredit, null, "Input VAT set off"));
        lines.Add(new(account.LedgerAccountId, 0m, amount, null, "VAT payment " + payment.Number));
        var posted = await _journal.PostAsync(input.Date, JournalSource.Auto, AllocationTargetType.VatPayment, payment.Id,
                                              $"VAT payment {payment.Number} for {first:MMM yyyy}", lines, ct);
        if (posted.IsFailure) return posted.Error!;
        account.CurrentBalance -= amount;

        // Closing the books with the payment closes them up to the period's last day, once it has ended.
        var last = first.AddMonths(1).AddDays(-1);
        if (input.LockBooks && last < today)
        {
            var business = await _db.Businesses.IgnoreQueryFilters().FirstAsync(b => b.Id == _db.CurrentBusinessId, ct);
            if (business.BooksLockedUpTo is null || business.BooksLockedUpTo < last) business.BooksLockedUpTo = last;
        }
        var saved = await ConcurrencySafeSave.SaveGuardedAsync(
            _db, "The account changed while the payment was being saved. Try again.", ct);
        if (saved.IsFailure) return saved.Error!;
        if (input.LockBooks) BooksLock.Invalidate(_db);
        return (await PaymentsAsync(ct)).First(p => p.Id == payment.Id);
    }

    /// <summary>
    /// Cancels a VAT payment without removing it.
    ///
    /// A payment posted a real journal entry, and deleting the row would leave the
    /// ledger exactly as the payment wrote it, with no trace of why. So this is a
    /// cancellation: the payment stays, flagged <c>Cancelled</c>, its journal entry is
    /// reversed, and the amount goes back to the account it was paid from.
    /// </summary>
    public Task<Result> CancelPaymentAsync(Guid id, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync<Result>(_db, async token =>
        {
            // Every cancellation in a business queues on the same "vat-settlement" lock, so two
            // cancels of one payment cannot both see it live and both reverse the journal entry
            // and refund the account.
            await UnitOfWork.LockDocumentAsync(_db, "vat-settlement", _db.CurrentBusinessId, token);

            var payment = await _db.VatPayments.FirstOrDefaultAsync(p => p.Id == id, token);
            if (payment is null)
                return Result.Failure(Error.NotFound("VAT payment not found."));
            if (payment.Status == DocumentStatus.Cancelled)
                return Result.Failure(Error.Conflict("This VAT payment is already cancelled."));

            var blocked = await ChangeWindow.CheckAsync(_db, payment.Date, payment.CreatedAtUtc,
                                                        "VAT payment " + payment.Number, "cancelled", token);
            if (blocked is { } error)
                return Result.Failure(error);

            var (today, _) = await BusinessClock.TodayAsync(_db, token);
            // The reversal date depends on the payment's own date, today and the books lock, so a
            // payment dated inside a closed period is reversed on a date the lock still allows.
            var reversalDate = await BooksLock.ReversalDateAsync(_db, _db.CurrentBusinessId, payment.Date, today, token);

            // The reversal goes first, so if it fails, nothing else is changed: the status is
            // still live and the account balance is untouched.
            var reversed = await _journal.ReverseAsync(AllocationTargetType.VatPayment, payment.Id, reversalDate,
                                                       "Cancelled VAT payment " + payment.Number, null, token);
            if (reversed.IsFailure)
                return reversed;

            // A payment with no account, or whose account no longer loads, is still cancelled and
            // reversed. Only the cash refund is skipped.
            if (payment.FinancialAccountId is { } accountId
                && await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == accountId, token) is { } account)
            {
                account.CurrentBalance += payment.Amount;
            }

            payment.Status = DocumentStatus.Cancelled;

            // The guarded save rejects a concurrent change to the account balance, and the
            // transaction then discards the reversal together with the refund.
            var saved = await ConcurrencySafeSave.SaveGuardedAsync(
                _db, "The account changed while the payment was being cancelled. Try again.", token);
            return saved.IsFailure ? Result.Failure(saved.Error) : Result.Success();
        }, ct);

    /// <summary>
    /// Closes or reopens the books. The books can only be closed up to a day that has
    /// already ended; moving the lock back, or removing it, is for the owner alone.
    /// </summary>
    public async Task<Result> SetBooksLockAsync(SetBooksLock input, CancellationToken ct)
    {
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        // Today itself may not be closed yet. With today as 10 March, the latest allowed lock is 9
        // March, while a null lock removes it.
        if (input.LockedUpTo is { } requested && requested >= today)
            return Result.Failure(Error.Validation("The books can only be closed up to a day that has already ended."));

        var business = await _db.Businesses.IgnoreQueryFilters()
            .FirstOrDefaultAsync(b => b.Id == _db.CurrentBusinessId, ct);
        if (business is null)
            return Result.Failure(Error.NotFound("Business not found."));

        // Any move to an earlier date, or clearing the lock, counts as reopening. Extending or
        // keeping the same date is open to any caller.
        var reopening = business.BooksLockedUpTo is { } current
                        && (input.LockedUpTo is null || input.LockedUpTo < current);
        if (reopening && business.OwnerUserId != _user.UserId)
            return Result.Failure(Error.Forbidden("Only the owner can reopen closed books."));

        business.BooksLockedUpTo = input.LockedUpTo;
        await _db.SaveChangesAsync(ct);
        // The lock is read through BooksLock elsewhere, so it is invalidated after the save so
        // later checks see the new date.
        BooksLock.Invalidate(_db);
        return Result.Success();
    }
}
