using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Capital;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Capital;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// <para>Owner equity and loans. Loan edits, cancellation and repayments are in
/// <c>CapitalService.Loans.cs</c>.</para>
///
/// <para>Owner equity is plain double-entry bookkeeping: top-up = Dr cash /
/// Cr Owner's Capital, drawing = Dr Drawings / Cr cash. Contributed capital and
/// drawings are deliberately separate accounts (3000 and 3200) so the owner can
/// see what they put in and what they took out.</para>
///
/// <para>A loan draws down as Dr cash · Cr Loans Payable (2300). Repayments reduce
/// Loans Payable by the principal and post the interest to Interest Expense.</para>
/// </summary>
public sealed partial class CapitalService : ICapitalService
{
    private readonly AppDbContext _db;
    private readonly INumberingService _numbering;
    private readonly IJournalService _journal;
    private readonly Domain.Common.ICurrentUser _user;
    private readonly IUserPermissions _permissions;
    private readonly IBranchAccess _branch;

    /// <summary>The branch scope if any (see <see cref="IBranchAccess"/>), else the business-wide default — every capital/loan movement IS money through an account.</summary>
    private async Task<Result<FinancialAccount>> ThroughAsync(Guid? requested, CancellationToken ct)
    {
        // With a branch in scope the branch resolver chooses and checks the account; otherwise the
        // business-wide resolver is used and a missing account becomes a validation error rather
        // than a null.
        if (_branch is not null)
            return await FinancialAccountResolver.ResolveForPostingAsync(_db, _branch, requested, ct);
        var account = await FinancialAccountResolver.ResolveAsync(_db, requested, ct);
        return account is null
            ? Error.Validation("No financial account configured. Add one in Settings → Accounts.")
            : Result.Success(account);
    }

    /// <summary>Defense-in-depth guard: an explicit account supplied by the caller must itself be branch-visible, or the posting (and the money it moves) is BLOCKED. <c>null</c> when OK or when there is no branch (single-branch behaviour unchanged).</summary>
    private async Task<Error?> GuardAccountAsync(Guid accountId, CancellationToken ct)
    {
        if (_branch is null) return null;
        var posted = await _branch.PostThroughAccountAsync(accountId, ct);
        return posted.IsFailure ? posted.Error : null;
    }

    /// <summary>
    /// Only the database, numbering and journal are required. User, permissions and branch may be
    /// absent, and each check later treats a null as "no such check" rather than dereferencing it.
    /// </summary>
    public CapitalService(AppDbContext db, INumberingService numbering, IJournalService journal,
        Domain.Common.ICurrentUser? user = null, IUserPermissions? permissions = null, IBranchAccess? branch = null)
    {
        _db = db;
        _numbering = numbering;
        _journal = journal;
        _user = user!;
        _permissions = permissions!;
        _branch = branch!;
    }

    // ---- chart ---------------------------------------------------------------

    private Task<Guid> OwnerCapitalAccountAsync(CancellationToken ct) =>
        _journal.EnsureAccountByCodeAsync("3000", "Owner's Capital",
            AccountType.Equity, NormalBalance.Credit, ControlAccountType.OwnerCapital, ct);

    private Task<Guid> OwnerDrawingsAccountAsync(CancellationToken ct) =>
        _journal.EnsureAccountByCodeAsync("3200", "Owner's Drawings",
            AccountType.Equity, NormalBalance.Debit, ControlAccountType.OwnerDrawings, ct);

    private Task<Guid> LoanPayableAccountAsync(CancellationToken ct) =>
        _journal.EnsureAccountByCodeAsync("2300", "Loans Payable",
            AccountType.Liability, NormalBalance.Credit, ControlAccountType.LoanPayable, ct);

    private Task<Guid> InterestExpenseAccountAsync(CancellationToken ct) =>
        _journal.EnsureAccountByCodeAsync("6500", "Interest Expense",
            AccountType.Expense, NormalBalance.Debit, ControlAccountType.InterestExpense, ct);

    // ---- summary / lists -----------------------------------------------------

    public async Task<CapitalSummaryDto> SummaryAsync(CancellationToken ct)
    {
        // Only live entries count, so a cancelled top-up or drawing drops out of both totals.
        // Grouping by direction runs in the database and returns at most one row per direction.
        var active = await _db.OwnerEquityEntries.AsNoTracking()
            .Where(e => e.CancelledAtUtc == null)
            .GroupBy(e => e.Direction)
            .Select(g => new { Key = g.Key, Amount = g.Sum(x => x.Amount) })
            .ToListAsync(ct);

        var contributed = active.Where(x => x.Key == OwnerEquityDirection.In).Sum(x => x.Amount);
        var drawings = active.Where(x => x.Key == OwnerEquityDirection.Out).Sum(x => x.Amount);

        // The nullable cast lets an empty set sum to null, which becomes zero. Settled and
        // cancelled loans are left out of the outstanding figure.
        var loanOutstanding = await _db.Loans.AsNoTracking()
            .Where(l => l.Status == LoanStatus.Active)
            .SumAsync(l => (decimal?)l.OutstandingPrincipal, ct) ?? 0m;

        return new CapitalSummaryDto(contributed, drawings, loanOutstanding);
    }

    /// <summary>
    /// An inner join, so an entry whose account row is not visible under the context's filters does
    /// not appear in the list.
    /// </summary>
    public async Task<IReadOnlyList<OwnerEquityDto>> ListOwnerEquityAsync(CancellationToken ct) =>
        await _db.OwnerEquityEntries.AsNoTracking()
            .Join(_db.FinancialAccounts.AsNoTracking(), e => e.FinancialAccountId, a => a.Id,
                (e, a) => new { e, a })
            .OrderByDescending(x => x.e.Date).ThenByDescending(x => x.e.Number)
            .Select(x => new OwnerEquityDto(
                x.e.Id, x.e.Number, x.e.Direction, x.e.Date, x.e.Amount, x.e.FinancialAccountId, x.a.Name,
                x.e.Note, x.e.CancelledAtUtc != null, x.e.CancelReason))
            .ToListAsync(ct);

    // ---- owner equity: create ------------------------------------------------

    /// <summary>
    /// Records a top-up (capital into the business) or a drawing (money taken out).
    /// Accepts an <c>Idempotency-Key</c>: a retried request
    /// returns the entry it already created rather than posting the money twice.
    /// </summary>
    public Task<Result<OwnerEquityDto>> CreateOwnerEquityAsync(CreateOwnerEquity input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token =>
            Idempotency.IdempotentAsync(_db, input.ClientRef, "capital.owner-equity",
                t => CreateOwnerEquityCoreAsync(input, t), token), ct);

    private async Task<Result<OwnerEquityDto>> CreateOwnerEquityCoreAsync(CreateOwnerEquity input, CancellationToken ct)
    {
        // The amount is rounded to poisha before the positivity check, so an input that rounds to
        // zero is refused as non-positive.
        input = input with { Amount = Money.ToPoisha(input.Amount) };
        if (input.Amount <= decimal.Zero)
            return Error.Validation("Amount must be positive.");

        var account = await ThroughAsync(input.FinancialAccountId, ct);
        if (account.IsFailure) return account.Error!;
        var acct = account.Value!;

        // Top-ups take their own permission check inside the posting helper, so the shared check
        // below applies only to drawings.
        if (input.Direction == OwnerEquityDirection.In)
        {
            var entry = await PostOwnerCapitalInAsync(acct, input.Amount, input.Date, input.Note, ct, standalone: true);
            if (entry.IsFailure) return entry.Error!;
            // The posting helper does not save, so the entry, the balance change and the journal
            // are written here in one save.
            await _db.SaveChangesAsync(ct);
            return Result.Success(new OwnerEquityDto(entry.Value!.Id, entry.Value!.Number, entry.Value!.Direction,
                entry.Value!.Date, entry.Value!.Amount, acct.Id, acct.Name, entry.Value!.Note, false, null));
        }

        if (await MayManageCapitalAsync(ct) is { } refused) return refused;

        var drawing = new OwnerEquityEntry
        {
            Number = await _numbering.NextAsync("DRW", input.Date, ct),
            Direction = OwnerEquityDirection.Out,
            Date = input.Date,
            Amount = input.Amount,
            FinancialAccountId = acct.Id,
            Note = input.Note
        };
        _db.OwnerEquityEntries.Add(drawing);

        // The drawer balance is lowered without a below-zero check, unlike edits and
        // cancellations, which do check.
        acct.CurrentBalance -= input.Amount;

        // Dr Owner's Drawings / Cr cash, both for the same amount, so the journal balances.
        var lines = new List<JournalLineInput>
        {
            new(await OwnerDrawingsAccountAsync(ct), input.Amount, 0m, null, "Owner's drawings"),
            new(acct.LedgerAccountId, 0m, input.Amount, null, "Owner drawings out")
        };
        // The drawing's id is the journal's source id, which lets an edit or cancel later reverse
        // it by source.
        var posted = await _journal.PostAsync(input.Date, JournalSource.Auto, null, drawing.Id,
            $"Owner equity {drawing.Number}", lines, ct);
        if (posted.IsFailure) return posted.Error!;
        await _db.SaveChangesAsync(ct);
        return Result.Success(new OwnerEquityDto(drawing.Id, drawing.Number, drawing.Direction, drawing.Date,
            drawing.Amount, acct.Id, acct.Name, drawing.Note, false, null));
    }

    /// <summary>
    /// Posts one owner top-up entry.
    /// <para>The journal narration normally carries the note and the entry's own number
    /// (<c>… (CAP-2026-000007)</c>), so every ledger line traces back to the
    /// entry that made it. <paramref name="standalone"/> is for the money-in endpoint,
    /// which posts THIS entry and nothing else — there the narration is just
    /// <c>Owner equity</c> and the number.</para>
    /// </summary>
    public async Task<Result<OwnerEquityEntry>> PostOwnerCapitalInAsync(FinancialAccount account,
        decimal amount, DateOnly date, string? note, CancellationToken ct, bool standalone = false)
    {
        // Repeated here because the helper is public and may be called with an amount that was
        // never validated.
        if (amount <= decimal.Zero)
            return Error.Validation("Top-up amount must be positive.");
        // Only the owner (or someone allowed to manage the accounts) moves the owner's
        // own money.
        if ((_user is null
             || !await _db.Businesses.AsNoTracking().AnyAsync(
                 b => b.Id == _db.CurrentBusinessId && b.OwnerUserId == _user.UserId, ct))
            && _permissions is not null && !await _permissions.HasAsync("Accounting.ManageAccounts", ct))
            return Error.Forbidden("শুধু মালিক বা হিসাব পরিচালনার অনুমতি থাকা কেউ মালিকের টাকা যোগ করতে পারেন। Only the owner (or someone allowed to manage the accounts) can add the owner's money.");

        // Top-ups take the "CAP" sequence and drawings take "DRW", so the two kinds are numbered
        // separately.
        var entry = new OwnerEquityEntry
        {
            Number = await _numbering.NextAsync("CAP", date, ct),
            Direction = OwnerEquityDirection.In,
            Date = date,
            Amount = amount,
            FinancialAccountId = account.Id,
            Note = note is null ? null : Clip(note)
        };
        _db.OwnerEquityEntries.Add(entry);

        // Unlike a drawing, a top-up only adds to the drawer, so there is no below-zero check.
        account.CurrentBalance += amount;

        var lines = new List<JournalLineInput>
        {
            new(account.LedgerAccountId, amount, 0m, null, "Owner capital in"),
            new(await OwnerCapitalAccountAsync(ct), 0m, amount, null, "Owner's capital")
        };
        // The note and number are clipped together to 256 characters, so a long note can cut off
        // the trailing entry number.
        var posted = await _journal.PostAsync(date, JournalSource.Auto, null, entry.Id,
            standalone || note is null ? $"Owner equity {entry.Number}" : Clip($"{note} ({entry.Number})"),
            lines, ct);
        if (posted.IsFailure) return posted.Error!;
        return Result.Success(entry);
    }

    // ---- owner equity: edit / cancel -----------------------------------------

    /// <summary>
    /// Corrects a top-up or drawing: the original journal is reversed and a new one
    /// posted from the same source. When the books lock moves the reversal off the
    /// original date, the new posting lands on that date too. The movement can land in
    /// a different cash/bank account than it was made in — then the old account is put
    /// back and the new one drawn down.
    /// <para>A top-up created alongside a purchase or a payment is managed
    /// from that purchase/payment and refuses here.</para>
    /// </summary>
    public Task<Result<OwnerEquityDto>> UpdateOwnerEquityAsync(Guid id, UpdateOwnerEquity input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, async token =>
        {
            // The lock comes before the read, so two concurrent edits or cancels of the same entry
            // are applied one after the other, never on the same stale row.
            await UnitOfWork.LockDocumentAsync(_db, "owner-equity", id, token);

            var entry = await _db.OwnerEquityEntries.FirstOrDefaultAsync(e => e.Id == id, token);
            if (entry is null) return Result.Failure<OwnerEquityDto>(Error.NotFound("Entry not found."));
            if (entry.CancelledAtUtc is not null)
                return Result.Failure<OwnerEquityDto>(Error.Conflict("This entry was cancelled and can't be changed."));

            input = input with { Amount = Money.ToPoisha(input.Amount) };
            if (input.Amount <= decimal.Zero)
                return Result.Failure<OwnerEquityDto>(Error.Validation("Amount must be positive."));

            if (await MayManageCapitalAsync(token) is { } refused) return Result.Failure<OwnerEquityDto>(refused);
            // A different account goes through the resolver. The current account is reloaded past
            // the query filters but kept to this business, so an entry can still be edited even if
            // its account is hidden by a filter.
            var newAccount = input.FinancialAccountId is Guid aid && aid != entry.FinancialAccountId
                ? await FinancialAccountResolver.ResolveAsync(_db, aid, token)
                : await _db.FinancialAccounts.IgnoreQueryFilters()
                    .FirstOrDefaultAsync(a => a.Id == entry.FinancialAccountId && a.BusinessId == _db.CurrentBusinessId, token);
            if (newAccount is null) return Result.Failure<OwnerEquityDto>(Error.Validation("Choose a cash or bank account."));

            // the account it currently posts through, and the new one if it changes —
            // moving it is how a draw is rehomed, so the new one has to be visible too
            if (await GuardAccountAsync(entry.FinancialAccountId, token) is { } otherBranch) return Result.Failure<OwnerEquityDto>(otherBranch);
            // The new account is checked only when it differs from the current one, which was
            // already checked the line before.
            if (newAccount.Id != entry.FinancialAccountId
                && await GuardAccountAsync(newAccount.Id, token) is { } otherBranch2) return Result.Failure<OwnerEquityDto>(otherBranch2);

            // Only amount, date or account changes require re-posting. A note-only edit just saves
            // the entry.
            var shape = input.Amount != entry.Amount || input.Date != entry.Date || newAccount.Id != entry.FinancialAccountId;

            // a top-up that paid a purchase or a payment shares one transaction with it.
            // Letting its money change on its own here would take the money out of the
            // bill without changing the postings that applied it to that bill.
            if (OwnerTopUps.Is(entry.Note))
            {
                // A note-only edit of a linked top-up is also ignored: its note carries the link
                // marker and must stay as it is.
                if (shape)
                    return Result.Failure<OwnerEquityDto>(TopUpLocked(entry.Note!));
            }
            else
            {
                entry.Note = input.Note is null ? null : Clip(input.Note);
            }

            if (shape)
            {
                // If the books lock pushes the reversal to a later date, the re-post uses that
                // same date instead of the requested one, so it never lands in a locked period.
                var cancelDate = await CancelDateAsync(entry, token);
                var newDate = cancelDate == entry.Date ? input.Date : cancelDate;

                var reversed = await _journal.ReverseBySourceIdAsync(entry.Id, "", cancelDate, $"Corrected {entry.Number}", token);
                if (reversed.IsFailure) return Result.Failure<OwnerEquityDto>(reversed.Error!);

                var oldAccount = await _db.FinancialAccounts.IgnoreQueryFilters()
                    .FirstAsync(a => a.Id == entry.FinancialAccountId && a.BusinessId == _db.CurrentBusinessId, token);
                var oldBefore = oldAccount.CurrentBalance;
                // The old movement is undone first. For example, a 500 drawing gives Signed of
                // -500, so the account gets 500 back before the new amount is applied.
                oldAccount.CurrentBalance -= Signed(entry.Direction, entry.Amount);

                entry.Amount = input.Amount;
                entry.Date = newDate;
                entry.FinancialAccountId = newAccount.Id;
                // When the account is unchanged, both steps hit the same row, so the "before"
                // figure is the balance from before the undo.
                var newBefore = oldAccount.Id == newAccount.Id ? oldBefore : newAccount.CurrentBalance;
                newAccount.CurrentBalance += Signed(entry.Direction, entry.Amount);

                // Balances are changed first and checked afterwards. Returning a failure here
                // relies on the surrounding transaction to throw the in-memory changes away.
                if (BelowZero(oldAccount, oldBefore) is { } oldLow) return Result.Failure<OwnerEquityDto>(oldLow);
                if (oldAccount.Id != newAccount.Id && BelowZero(newAccount, newBefore) is { } newLow)
                    return Result.Failure<OwnerEquityDto>(newLow);

                var posted = await _journal.PostAsync(entry.Date, JournalSource.Auto, null, entry.Id,
                    $"Owner equity {entry.Number}",
                    await EquityLinesAsync(entry.Direction, newAccount.LedgerAccountId, entry.Amount, token), token);
                if (posted.IsFailure) return Result.Failure<OwnerEquityDto>(posted.Error!);
            }

            await _db.SaveChangesAsync(token);
            return Result.Success(new OwnerEquityDto(entry.Id, entry.Number, entry.Direction, entry.Date, entry.Amount,
                newAccount.Id, newAccount.Name, entry.Note, false, null));
        }, ct);

    /// <summary>Cancels a top-up or drawing — cash drawer included. A top-up recorded
    /// with a purchase or a payment goes with it, and can't be cancelled on its own.</summary>
    public Task<Result<OwnerEquityDto>> CancelOwnerEquityAsync(Guid id, CancelRecord input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, async token =>
        {
            await UnitOfWork.LockDocumentAsync(_db, "owner-equity", id, token);

            var entry = await _db.OwnerEquityEntries.FirstOrDefaultAsync(e => e.Id == id, token);
            if (entry is null) return Result.Failure<OwnerEquityDto>(Error.NotFound("Entry not found."));
            if (entry.CancelledAtUtc is not null)
                return Result.Failure<OwnerEquityDto>(Error.Conflict("This entry is already cancelled."));

            if (await MayManageCapitalAsync(token) is { } refused) return Result.Failure<OwnerEquityDto>(refused);
            // A linked top-up is refused before any balance or journal is touched.
            if (OwnerTopUps.Is(entry.Note))
                return Result.Failure<OwnerEquityDto>(TopUpLocked(entry.Note!));

            if (await GuardAccountAsync(entry.FinancialAccountId, token) is { } otherBranch2) return Result.Failure<OwnerEquityDto>(otherBranch2);
            var account = await _db.FinancialAccounts.IgnoreQueryFilters()
                .FirstAsync(a => a.Id == entry.FinancialAccountId && a.BusinessId == _db.CurrentBusinessId, token);
            var before = account.CurrentBalance;
            // Cancelling a top-up removes its money from the drawer, and cancelling a drawing puts
            // it back. Only the first of these can push the drawer below zero.
            account.CurrentBalance -= Signed(entry.Direction, entry.Amount);
            if (BelowZero(account, before) is { } low) return Result.Failure<OwnerEquityDto>(low);

            var cancelDate = await CancelDateAsync(entry, token);
            var reversed = await _journal.ReverseBySourceIdAsync(entry.Id, "", cancelDate, $"Cancelled {entry.Number}", token);
            if (reversed.IsFailure) return Result.Failure<OwnerEquityDto>(reversed.Error!);

            entry.CancelledAtUtc = DateTimeOffset.UtcNow;
            entry.CancelReason = string.IsNullOrWhiteSpace(input.Reason) ? null : Clip(input.Reason.Trim());
            await _db.SaveChangesAsync(token);
            return Result.Success(new OwnerEquityDto(entry.Id, entry.Number, entry.Direction, entry.Date, entry.Amount,
                account.Id, account.Name, entry.Note, true, entry.CancelReason));
        }, ct);

    /// <summary>The lines for a standalone owner-equity entry (top-up or drawing).</summary>
    private async Task<List<JournalLineInput>> EquityLinesAsync(OwnerEquityDirection d, Guid cashLedger, decimal amount, CancellationToken ct) =>
        d == OwnerEquityDirection.In
            ? new List<JournalLineInput>(2)
            {
                new(cashLedger, amount, 0m, null, "Owner capital in"),
                new(await OwnerCapitalAccountAsync(ct), 0m, amount, null, "Owner's capital")
            }
            : new List<JournalLineInput>(2)
            {
                new(await OwnerDrawingsAccountAsync(ct), amount, 0m, null, "Owner's drawings"),
                new(cashLedger, 0m, amount, null, "Owner drawings out")
            };

    private async Task<Error?> MayManageCapitalAsync(CancellationToken ct)
    {
        // The owner always passes. When there is no permissions service, a non-owner also passes.
        var ownerSignedIn = _user is not null && await _db.Businesses.AsNoTracking()
            .AnyAsync(b => b.Id == _db.CurrentBusinessId && b.OwnerUserId == _user.UserId, ct);
        if (ownerSignedIn || _permissions is null) return null;
        return await _permissions.HasAsync("Accounting.ManageAccounts", ct) ? null
            : Error.Forbidden("শুধু মালিক বা হিসাব পরিচালনার অনুমতি থাকা কেউ এটি বদলাতে পারেন। Only the owner, or someone allowed to manage the accounts, can change this.");
    }

    /// <summary>
    /// This assumes the note starts with the "Owner top-up — " prefix and takes the text after it
    /// as the name of what was paid. A shorter note would throw here.
    /// </summary>
    private static Error TopUpLocked(string note) =>
        Error.Conflict(
            "এই টাকা দিয়ে \"" + note["Owner top-up — ".Length..] + "\" পরিশোধ হয়েছে, তাই বাতিল বা বদলানো যাবে না। " +
            "মালিক টাকা ফেরত নিলে \"উত্তোলন\" দিন। " +
            "This money paid " + note["Owner top-up — ".Length..] + " in the same save, so it can't be cancelled or changed. " +
            "If the owner takes it back, record a drawing.");

    private static decimal Signed(OwnerEquityDirection d, decimal amount) =>
        d == OwnerEquityDirection.In ? amount : -amount;

    /// <summary>
    /// Both cancel-date helpers pass the business's own "today" so the books lock can choose a date
    /// in an open period.
    /// </summary>
    private async Task<DateOnly> LoanCancelDateAsync(Loan loan, CancellationToken ct) =>
        await BooksLock.CancelDateAsync(_db, loan.BusinessId, loan.FinancialAccountId, loan.Date, loan.CreatedAtUtc,
            (await BusinessClock.TodayAsync(_db, ct)).Date, ct);

    private async Task<DateOnly> CancelDateAsync(OwnerEquityEntry entry, CancellationToken ct) =>
        await BooksLock.CancelDateAsync(_db, entry.BusinessId, entry.FinancialAccountId, entry.Date, entry.CreatedAtUtc,
            (await BusinessClock.TodayAsync(_db, ct)).Date, ct);

    /// <summary>Only cash and bank drawers are kept from going below zero; other accounts pass.</summary>
    private static Error? BelowZero(FinancialAccount account, decimal before) =>
        account.Type is not (FinancialAccountType.Cash or FinancialAccountType.Bank)
            || account.CurrentBalance >= before - 0.005m || account.CurrentBalance >= -0.005m
                ? null
                : Error.Validation($"{account.Name} only holds {before:0.##}, so this change would take it below zero. "
                    + "Count the drawer or move money back into it first.");

    private static string Clip(string text) =>
        text.Length > 256 ? text.Substring(0, 256) : text;

    // ---- loans: create -------------------------------------------------------

    public async Task<IReadOnlyList<LoanDto>> ListLoansAsync(CancellationToken ct)
    {
        // All instalments are grouped in a single query. A loan with no schedule has no entry and
        // defaults to zero counts and no next due date.
        var sched = await _db.LoanInstallments.AsNoTracking()
            .GroupBy(i => i.LoanId)
            .Select(g => new
            {
                LoanId = g.Key,
                Total = g.Count(),
                Paid = g.Count(i => i.Status == LoanInstallmentStatus.Paid),
                NextDue = g.Where(i => i.Status == LoanInstallmentStatus.Pending)
                    .OrderBy(i => i.SeqNo).Select(i => (DateOnly?)i.DueDate).FirstOrDefault(),
                Interest = g.Sum(i => (decimal?)i.InterestDue) ?? 0m
            })
            .ToDictionaryAsync(x => x.LoanId, ct);

        // The interest shown as paid comes from the actual repayments, not from instalment status,
        // so free-form repayments count too.
        var paidInterest = await _db.LoanRepayments.AsNoTracking()
            .GroupBy(r => r.LoanId)
            .Select(g => new { LoanId = g.Key, Interest = g.Sum(r => (decimal?)r.InterestAmount) ?? 0m })
            .ToDictionaryAsync(x => x.LoanId, x => x.Interest, ct);

        var rows = await _db.Loans.AsNoTracking()
            .Join(_db.FinancialAccounts.AsNoTracking(), l => l.FinancialAccountId, a => a.Id,
                (l, a) => new { l, a })
            .OrderByDescending(x => x.l.Date).ThenByDescending(x => x.l.Number)
            .Select(x => new { x.l, x.a.Name })
            .ToListAsync(ct);

        return rows.Select(x =>
        {
            sched.TryGetValue(x.l.Id, out var s);
            return new LoanDto(
                x.l.Id, x.l.Number, x.l.Lender, x.l.Kind, x.l.Date,
                x.l.PrincipalAmount, x.l.OutstandingPrincipal, x.l.InterestRatePct, x.l.TenureMonths,
                x.l.StartDate, x.l.EmiAmount, s?.Paid ?? 0, s?.Total ?? 0, s?.NextDue,
                x.l.FinancialAccountId, x.Name, x.l.Status, x.l.Note,
                s?.Interest ?? 0m, paidInterest.GetValueOrDefault(x.l.Id));
        }).ToList();
    }

    /// <summary>
    /// Records a loan and immediately draws the principal into a cash/bank account.
    /// Accepts an <c>Idempotency-Key</c>; a retried request returns the loan it
    /// already created, so a flaky connection can't post the same draw-down twice.
    /// </summary>
    public Task<Result<LoanDto>> CreateLoanAsync(CreateLoan input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token =>
            Idempotency.IdempotentAsync(_db, input.ClientRef, "capital.loan",
                t => CreateLoanCoreAsync(input, t), token), ct);

    private async Task<Result<LoanDto>> CreateLoanCoreAsync(CreateLoan input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Lender))
            return Error.Validation("Lender name is required.");
        input = input with { PrincipalAmount = Money.ToPoisha(input.PrincipalAmount) };
        if (input.PrincipalAmount <= decimal.Zero)
            return Error.Validation("Loan principal must be positive.");

        var account = await ThroughAsync(input.FinancialAccountId, ct);
        if (account.IsFailure) return account.Error!;
        var acct = account.Value!;

        // A negative rate or tenure is clamped to zero instead of refused. A tenure of zero gives
        // an empty schedule and an EMI of 0.
        var rate = input.InterestRatePct < decimal.Zero ? decimal.Zero : input.InterestRatePct;
        var tenure = input.TenureMonths < 0 ? 0 : input.TenureMonths;
        // With no start date, the first instalment falls one month after the loan date.
        var startDate = input.StartDate ?? input.Date.AddMonths(1);
        var schedule = BuildSchedule(input.PrincipalAmount, rate, tenure, startDate);
        // The EMI shown is the first instalment's total. Later instalments and the final true-up
        // can differ by a few poisha.
        var emi = schedule.Count > 0 ? Math.Round(schedule[0].PrincipalDue + schedule[0].InterestDue, 2, MidpointRounding.AwayFromZero) : 0m;

        var loan = new Loan
        {
            Number = await _numbering.NextAsync("LOAN", input.Date, ct),
            Lender = input.Lender.Trim(),
            Kind = input.Kind,
            Date = input.Date,
            PrincipalAmount = input.PrincipalAmount,
            OutstandingPrincipal = input.PrincipalAmount,
            InterestRatePct = rate,
            TenureMonths = tenure,
            StartDate = startDate,
            EmiAmount = emi,
            FinancialAccountId = acct.Id,
            Status = LoanStatus.Active,
            Note = input.Note
        };
        _db.Loans.Add(loan);

        foreach (var inst in schedule)
        {
            // The loan id is read before saving, so this assumes Id is set when the entity is
            // created and not by the database.
            inst.LoanId = loan.Id;
            _db.LoanInstallments.Add(inst);
        }

        // draw the principal into the chosen cash/bank account
        acct.CurrentBalance += input.PrincipalAmount;

        var lines = new List<JournalLineInput>
        {
            new(acct.LedgerAccountId, input.PrincipalAmount, 0m, null, "Loan received"),
            new(await LoanPayableAccountAsync(ct), 0m, input.PrincipalAmount, null, $"Loan: {loan.Lender}")
        };
        var posted = await _journal.PostAsync(input.Date, JournalSource.Auto, null, loan.Id,
            $"Loan {loan.Number}", lines, ct);
        if (posted.IsFailure) return posted.Error!;

        await _db.SaveChangesAsync(ct);
        var first = schedule.Count > 0 ? (DateOnly?)schedule[0].DueDate : null;
        return Result.Success(new LoanDto(
            loan.Id, loan.Number, loan.Lender, loan.Kind, loan.Date,
            loan.PrincipalAmount, loan.OutstandingPrincipal, loan.InterestRatePct, loan.TenureMonths,
            loan.StartDate, loan.EmiAmount, 0, schedule.Count, first,
            acct.Id, acct.Name, loan.Status, loan.Note,
            schedule.Sum(i => i.InterestDue), 0m));
    }

    /// <summary>
    /// Builds an installment schedule. With a positive rate it uses the standard
    /// reducing-balance EMI; at 0% it splits the principal evenly. The final
    /// installment trues up any rounding so the parts always sum to the principal.
    /// </summary>
    private static List<LoanInstallment> BuildSchedule(decimal principal, decimal annualRatePct, int months, DateOnly start)
    {
        var list = new List<LoanInstallment>();
        if (months <= 0 || principal <= decimal.Zero) return list;

        // For example, a 12% annual rate gives a monthly rate of 0.01.
        var monthly = annualRatePct / 12m / 100m;
        decimal emi;
        if (monthly <= decimal.Zero)
        {
            // For example, 1000 over 3 months gives 333.33 each, and the last instalment takes
            // 333.34.
            emi = Math.Round(principal / months, 2, MidpointRounding.AwayFromZero);
        }
        else
        {
            var growth = decimal.One;
            // This computes (1+r)^n by repeated multiplication in decimal, so the result stays
            // exact and does not go through double. For example, 0.01 over 12 months gives about
            // 1.126825.
            for (var i = 0; i < months; i++) growth *= 1m + monthly;
            // Standard EMI formula P·r·g/(g−1). For example, 100000 at 1% a month for 12 months
            // gives 8884.88.
            emi = Math.Round(principal * monthly * growth / (growth - decimal.One), 2, MidpointRounding.AwayFromZero);
        }

        var remaining = principal;
        for (var seq = 1; seq <= months; seq++)
        {
            var interest = monthly <= decimal.Zero ? 0m : Math.Round(remaining * monthly, 2, MidpointRounding.AwayFromZero);
            decimal princ;
            if (seq == months)
            {
                // The last instalment takes whatever principal is left, so all the parts add up
                // exactly to the principal.
                princ = remaining;
            }
            else
            {
                princ = Math.Round(emi - interest, 2, MidpointRounding.AwayFromZero);
                // These clamps keep a rounded split from paying more than is left or from going
                // negative when the interest exceeds the EMI.
                if (princ > remaining) princ = remaining;
                if (princ < decimal.Zero) princ = 0m;
            }
            remaining -= princ;
            list.Add(new LoanInstallment
            {
                SeqNo = seq,
                DueDate = start.AddMonths(seq - 1),
                PrincipalDue = princ,
                InterestDue = interest,
                Status = LoanInstallmentStatus.Pending
            });
        }
        return list;
    }
}
