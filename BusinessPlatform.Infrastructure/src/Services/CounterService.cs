using System.Text.RegularExpressions;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Branches;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Counter registry and the per-cashier shift.
///
/// A counter owns a drawer: CashAccountId is the FinancialAccount holding the cash. Opening a shift
/// records the drawer's balance as OpeningBook and the cashier's count as OpeningFloat; closing records
/// ClosingBook and the counted cash. A gap at either end is posted as cash over or short, so the
/// drawer's balance matches what was last counted.
/// </summary>
public sealed partial class CounterService : ICounterService
{
    // Ledger code of the expense account that carries cash over and short.
    private const string ShortOverCode = "6960";

    private static readonly string[] SoftDeleteOnly = ["SoftDelete"];

    private readonly AppDbContext _db;
    private readonly IEntitlementService _entitlements;
    private readonly ICurrentUser _user;
    private readonly IPaymentService _payments;
    private readonly IJournalService _journal;
    private readonly INumberingService _numbering;
    private readonly IUserDirectory _users;
    private readonly IBranchAccess _branch;

    /// <summary>A counter code is short and upper-case — C1, TILL-2, FE03.</summary>
    [GeneratedRegex("^[A-Z0-9-]{1,10}$")]
    private static partial Regex CodePattern();

    public CounterService(
        AppDbContext db,
        IEntitlementService entitlements,
        ICurrentUser user,
        IPaymentService payments,
        IJournalService journal,
        INumberingService numbering,
        IUserDirectory users,
        IBranchAccess branch)
    {
        _db = db;
        _entitlements = entitlements;
        _user = user;
        _payments = payments;
        _journal = journal;
        _numbering = numbering;
        _users = users;
        _branch = branch;
    }

    // ---------------------------------------------------------------------
    // Plan gate
    //
    // Counters are a plan feature, and each active counter takes a seat counted by PlanCaps. Creating a
    // counter and opening a shift re-check the feature, so a caller that bypasses the controllers still
    // can't run a counter.
    // ---------------------------------------------------------------------
    private async Task<Result> EnsureFeatureAsync(CancellationToken ct) =>
        await _entitlements.HasFeatureAsync(_user.UserId, "counters", ct)
            ? Result.Success()
            : Result.Failure(Error.Forbidden(
                "Counters and shifts are not included in your current plan."));

    public Task<Result<CounterDto>> CreateAsync(SaveCounter input, CancellationToken ct) =>
        _db.InTransactionAsync<Result<CounterDto>>(async token =>
        {
            if (await EnsureFeatureAsync(token) is { IsFailure: true } featureGate)
                return Result.Failure<CounterDto>(featureGate.Error);

            if (await ValidateAsync(null, input, token) is { IsFailure: true } invalid)
                return Result.Failure<CounterDto>(invalid.Error);

            // An inactive counter takes no seat, so the cap is checked only when the counter is
            // created active.
            if (input.IsActive &&
                await PlanCaps.CheckAsync(_db, _entitlements, _user.UserId,
                    PlanCaps.Kind.Counter, 1, token) is { } seatCap)
                return Result.Failure<CounterDto>(seatCap);

            var counter = new Counter
            {
                BranchId = input.BranchId,
                Name = input.Name.Trim(),
                Code = input.Code.Trim().ToUpperInvariant(),
                WarehouseId = input.WarehouseId,
                RequireShift = input.RequireShift,
                IsActive = input.IsActive,
            };
            // The drawer is attached before the counter is added, so CashAccountId is set by the
            // time it is saved. On failure nothing has been saved, and the transaction discards a
            // freshly created account.
            if (await AttachDrawerAsync(counter, input.CashAccountId, token) is { IsFailure: true } drawer)
                return Result.Failure<CounterDto>(drawer.Error);

            _db.Counters.Add(counter);
            await _db.SaveChangesAsync(token);

            // This re-reads through ListAsync so the returned DTO is built the same way as listed
            // counters. First throws if the new counter is filtered out of the list.
            var dto = (await ListAsync(token)).First(c => c.Id == counter.Id);
            return Result.Success(dto);
        }, ct);

    /// <summary>
    /// Rename, re-code, move, reassign its drawer. The counter can't move and the drawer can't be
    /// swapped while a shift is open on it — that balance is someone's cash.
    /// </summary>
    public Task<Result<CounterDto>> UpdateAsync(Guid id, SaveCounter input, CancellationToken ct) =>
        _db.InTransactionAsync<Result<CounterDto>>(async token =>
        {
            // OpenShiftAsync locks the same row, so a shift can't open while the counter is being changed.
            await _db.LockDocumentAsync("counter", id, token);

            var counter = await _db.Counters.FirstOrDefaultAsync(c => c.Id == id, token);
            if (counter is null) return Result.Failure<CounterDto>(Error.NotFound("Counter not found."));

            if (await ValidateAsync(id, input, token) is { IsFailure: true } invalid)
                return Result.Failure<CounterDto>(invalid.Error);

            // A previously-off counter being turned back on is a seat gate, same as Create; an
            // already-on counter being renamed or re-drawered is not a new seat.
            if (!counter.IsActive && input.IsActive &&
                await PlanCaps.CheckAsync(_db, _entitlements, _user.UserId,
                    PlanCaps.Kind.Counter, 1, token) is { } seatCap)
                return Result.Failure<CounterDto>(seatCap);

            var moving = counter.BranchId != input.BranchId;
            // A null CashAccountId means the drawer is kept. Only a different id counts as a swap.
            var drawerChanging = input.CashAccountId is { } swap && swap != counter.CashAccountId;
            // Changing only the name, code, warehouse or flags is allowed while a shift is open.
            // Only moving branch or swapping the drawer is refused.
            if ((moving || drawerChanging) &&
                await _db.CounterShifts.AnyAsync(
                    s => s.CounterId == id && s.Status == ShiftStatus.Open, token))
                return Result.Failure<CounterDto>(
                    Error.Conflict("Close this counter's shift before moving it or changing its drawer."));

            counter.BranchId = input.BranchId;
            counter.Name = input.Name.Trim();
            counter.Code = input.Code.Trim().ToUpperInvariant();
            counter.WarehouseId = input.WarehouseId;
            counter.RequireShift = input.RequireShift;
            counter.IsActive = input.IsActive;

            // The old account is not detached. It keeps its balance and whatever branch it had.
            if (input.CashAccountId is { } accountId && accountId != counter.CashAccountId)
            {
                if (await AttachDrawerAsync(counter, accountId, token) is { IsFailure: true } drawer)
                    return Result.Failure<CounterDto>(drawer.Error);
            }
            else
            {
                // Same drawer: keep it on the counter's branch.
                var account = await _db.FinancialAccounts.FirstAsync(a => a.Id == counter.CashAccountId, token);
                account.BranchId = counter.BranchId;
            }

            await _db.SaveChangesAsync(token);

            // This has the same re-read and the same throw-if-absent behaviour as in CreateAsync.
            var dto = (await ListAsync(token)).First(c => c.Id == id);
            return Result.Success(dto);
        }, ct);

    /// <summary>
    /// This is not wrapped in a transaction or lock, unlike Update and OpenShift, so the open-shift
    /// check and the removal are not atomic with a concurrent open.
    /// </summary>
    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        var counter = await _db.Counters.FirstOrDefaultAsync(c => c.Id == id, ct);
        if (counter is null) return Result.Failure(Error.NotFound("Counter not found."));

        // The drawer account is left standing: closed shifts on this counter still point at it.
        if (await _db.CounterShifts.AnyAsync(s => s.CounterId == id && s.Status == ShiftStatus.Open, ct))
            return Result.Failure(Error.Conflict("Close this counter's shift first."));

        _db.Counters.Remove(counter);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    // ---------------------------------------------------------------------
    // Validation
    // ---------------------------------------------------------------------
    private async Task<Result> ValidateAsync(Guid? id, SaveCounter input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
            return Result.Failure(Error.Validation("Counter name is required."));

        // The code is normalised exactly as it will be stored, so the pattern and uniqueness
        // checks see the saved value. A null code becomes empty and fails the pattern.
        var code = input.Code?.Trim().ToUpperInvariant() ?? "";
        if (!CodePattern().IsMatch(code))
            return Result.Failure(Error.Validation("Code: 1–10 letters, digits or dashes, e.g. C1."));

        // Excluding the counter's own id lets an update keep its code. With a null id, as on
        // create, every counter is compared.
        if (await _db.Counters.AnyAsync(c => c.Code == code && c.Id != id, ct))
            return Result.Failure(Error.Validation($"Another counter already uses the code {code}."));

        if (!await _db.Branches.AnyAsync(b => b.Id == input.BranchId && b.IsActive, ct))
            return Result.Failure(Error.Validation("Pick an active branch."));

        if (input.WarehouseId is { } wid)
        {
            // The register sells out of this warehouse, so the link has to be sensible: the warehouse
            // must be active, and it must belong to the same branch as the counter — unless it's shared
            // (BranchId null), in which case it's free to draw from any counter.
            var warehouse = await _db.Warehouses.AsNoTracking()
                .Where(w => w.Id == wid && w.IsActive)
                .Select(w => new { w.BranchId })
                .FirstOrDefaultAsync(ct);
            if (warehouse is null)
                return Result.Failure(Error.Validation("Warehouse not found."));
            // A warehouse with a null BranchId is shared and passes for any branch.
            if (warehouse.BranchId is { } whBranch && whBranch != input.BranchId)
                return Result.Failure(Error.Validation(
                    "The counter's warehouse must belong to the same branch, or be shared."));
        }

        return Result.Success();
    }

    /// <summary>
    /// Gives a counter its drawer account, or re-homes an existing one onto this branch.
    ///
    /// Without an account given, the drawer is a new cash FinancialAccount named after the counter and
    /// opened at zero, so its book can only be what its own cashiers did.
    /// </summary>
    private async Task<Result> AttachDrawerAsync(Counter counter, Guid? accountId, CancellationToken ct)
    {
        FinancialAccount drawer;
        if (accountId is { } existing)
        {
            var found = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == existing && a.IsActive, ct);
            if (found is null) return Result.Failure(Error.Validation("Drawer account not found."));

            // One drawer per counter: two counters on the same account would close on the same balance.
            if (await _db.Counters.AnyAsync(c => c.CashAccountId == existing && c.Id != counter.Id, ct))
                return Result.Failure(Error.Validation("That account is already another counter's drawer."));

            drawer = found;
        }
        else
        {
            // The account opens at zero. Its book then starts from the first opening count, which
            // posts the whole float as cash over.
            var created = await _payments.CreateAccountAsync(new SaveFinancialAccount(
                counter.Name + " Drawer",
                FinancialAccountType.Cash,
                null,
                0,
                false,
                true,
                null,
                false,
                null,
                null), ct);
            if (created.IsFailure) return Result.Failure(created.Error);

            // Load the tracked entity so the branch stamp below is saved.
            drawer = await _db.FinancialAccounts.FirstAsync(a => a.Id == created.Value!.Id, ct);
        }

        // A drawer belongs to the counter's branch.
        drawer.BranchId = counter.BranchId;
        counter.CashAccountId = drawer.Id;
        return Result.Success();
    }

    // ---------------------------------------------------------------------
    // Shifts
    // ---------------------------------------------------------------------
    public Task<Result<ShiftSummaryDto>> OpenShiftAsync(Guid counterId, OpenShift input, CancellationToken ct) =>
        _db.InTransactionAsync<Result<ShiftSummaryDto>>(async token =>
        {
            if (await EnsureFeatureAsync(token) is { IsFailure: true } featureGate)
                return Result.Failure<ShiftSummaryDto>(featureGate.Error);

            if (input.OpeningFloat < 0)
                return Result.Failure<ShiftSummaryDto>(Error.Validation("The opening cash can't be negative."));

            // One shift per counter at a time. UpdateAsync locks the same row, and two registers being
            // opened at once can't both pass the open-check.
            await _db.LockDocumentAsync("counter", counterId, token);

            var counter = await _db.Counters.FirstOrDefaultAsync(c => c.Id == counterId, token);
            if (counter is null || !counter.IsActive)
                return Result.Failure<ShiftSummaryDto>(Error.NotFound("Counter not found."));

            var access = await _branch.GetAsync(token);
            if (access.PinnedBranchId is { } pinned && pinned != counter.BranchId)
                return Result.Failure<ShiftSummaryDto>(
                    Error.Forbidden("That counter belongs to another branch."));

            if (await _db.CounterShifts.AnyAsync(s => s.CounterId == counterId && s.Status == ShiftStatus.Open, token))
                return Result.Failure<ShiftSummaryDto>(
                    Error.Conflict($"{counter.Name} already has an open shift."));

            // A cashier can have one register at a time. Acting on behalf of someone opens the shift in
            // their name.
            var opener = OnBehalfOf.Requester ?? _user.UserId;
            // Only the first open shift is read. The counter lock does not cover this user-level
            // check, so it relies on this query at open time.
            var existingOwn = await _db.CounterShifts.AsNoTracking()
                .Where(s => s.OpenedByUserId == opener && s.Status == ShiftStatus.Open)
                .Join(_db.Counters.IgnoreQueryFilters(SoftDeleteOnly),
                    s => s.CounterId, c => c.Id,
                    (s, c) => c.Name)
                .FirstOrDefaultAsync(token);
            if (existingOwn is not null)
                return Result.Failure<ShiftSummaryDto>(Error.Conflict(
                    $"You already have a shift open on {existingOwn}. Close it first."));

            if (await _branch.GuardDrawerAsync(counter.CashAccountId, token) is { } drawerError)
                return Result.Failure<ShiftSummaryDto>(drawerError);
            // GuardDrawerAsync runs before the account is loaded, so a drawer outside the caller's
            // scope is refused before anything is read from it.
            var drawer = await _db.FinancialAccounts.FirstAsync(a => a.Id == counter.CashAccountId, token);

            var today = (await BusinessClock.TodayAsync(_db, token)).Date;
            var counted = Money(input.OpeningFloat);

            var shift = new CounterShift
            {
                Number = await _numbering.NextAsync("SHF", today, token),
                CounterId = counter.Id,
                BranchId = counter.BranchId,
                CashAccountId = drawer.Id,
                Status = ShiftStatus.Open,
                OpenedByUserId = opener,
                OpenedAtUtc = DateTimeOffset.UtcNow,
                OpeningBook = drawer.CurrentBalance,
                OpeningFloat = counted,
                Note = Clip(input.Note),
            };
            _db.CounterShifts.Add(shift);

            // What the cashier found when they sat down differs from the book: post the gap as cash over
            // or short, so the drawer starts the shift at the counted figure.
            var variance = counted - drawer.CurrentBalance;
            // The cut-off is half a cent, so a gap of 0.004 is treated as zero and posts nothing.
            // Both amounts have already been rounded to two places, so any real gap is at least
            // 0.01.
            if (Math.Abs(variance) >= 0.005m)
            {
                if (await PostVarianceAsync(drawer, counter.BranchId, variance, today,
                        "Opening count " + shift.Number, token) is { IsFailure: true } opening)
                    return Result.Failure<ShiftSummaryDto>(opening.Error);
            }

            await _db.SaveChangesAsync(token);
            return Result.Success(await SummaryAsync(shift, counter.Name, token));
        }, ct);

    /// <summary>
    /// Posts the gap between the counted drawer and its book.
    ///
    /// The drawer's balance moves by the variance through a cash payment, and the journal carries the
    /// same amount between the drawer's ledger account and the cash short and over account.
    /// </summary>
    private async Task<Result> PostVarianceAsync(FinancialAccount drawer, Guid branchId, decimal variance,
        DateOnly date, string memo, CancellationToken ct)
    {
        // The drawer is guarded again here because this is also reached from close, which does not
        // check it itself.
        if (await _branch.GuardDrawerAsync(drawer.Id, ct) is { } scoped) return Result.Failure(scoped);

        var amount = Math.Abs(variance);
        var over = variance > 0;
        var reference = over ? "Cash over" : "Cash short";

        _db.Payments.Add(new Payment
        {
            BranchId = branchId,
            Number = await _numbering.NextAsync(over ? "RCV" : "PAY", date, ct),
            Direction = over ? PaymentDirection.In : PaymentDirection.Out,
            FinancialAccountId = drawer.Id,
            Method = PaymentMethod.Cash,
            Date = date,
            Amount = amount,
            AllocatedAmount = 0,
            Reference = reference,
            Note = memo,
            Status = DocumentStatus.Posted,
        });
        // The balance is moved by the signed variance rather than the absolute amount, so a
        // shortage lowers it. Afterwards the drawer's balance equals the counted figure.
        drawer.CurrentBalance += variance;

        var shortOver = await _journal.EnsureAccountByCodeAsync(ShortOverCode, "Cash Short & Over",
            AccountType.Expense, NormalBalance.Debit, ControlAccountType.None, ct);

        // An over debits the drawer's ledger account and credits short and over. A short debits
        // short and over and credits the drawer. Either way each side carries the same amount, so
        // the entry balances.
        List<JournalLineInput> lines = over
            ? [new(drawer.LedgerAccountId, amount, 0, null, reference),
               new(shortOver, 0, amount, null, reference)]
            : [new(shortOver, amount, 0, null, reference),
               new(drawer.LedgerAccountId, 0, amount, null, reference)];

        // This is set before PostAsync, so the journal entry lands on the counter's branch and not
        // on whatever branch the caller is scoped to.
        _branch.PostingBranchId = branchId;
        return await _journal.PostAsync(date, JournalSource.Manual, null, null, memo, lines, ct);
    }

    /// <summary>
    /// Closes a shift by counting the drawer.
    ///
    /// The counted figure is reconciled against the book balance — that's the whole point of a count. A
    /// surplus is posted as cash over, a shortage as cash short, each at ≥ 0.005 (a smaller gap is a
    /// rounding error, not a shift).
    /// </summary>
    public Task<Result<ShiftReportDto>> CloseShiftAsync(Guid shiftId, CloseShift input, bool canManage, CancellationToken ct) =>
        _db.InTransactionAsync<Result<ShiftReportDto>>(async token =>
        {
            if (input.CountedCash < 0)
                return Result.Failure<ShiftReportDto>(Error.Validation("The counted cash can't be negative."));

            // The lock is taken before the status read, so two concurrent closes cannot both see
            // Open and post the variance twice.
            await _db.LockDocumentAsync("shift", shiftId, token);

            var shift = await _db.CounterShifts.FirstOrDefaultAsync(s => s.Id == shiftId, token);
            if (shift is null) return Result.Failure<ShiftReportDto>(Error.NotFound("Shift not found."));
            if (shift.Status != ShiftStatus.Open)
                return Result.Failure<ShiftReportDto>(Error.Conflict("This shift is already closed."));

            // A cashier closes their own shift; a manager clears one that was left open. The check sits
            // behind the lock so it reads the row as it stands.
            if (shift.OpenedByUserId != _user.UserId && !canManage)
                return Result.Failure<ShiftReportDto>(
                    Error.Forbidden("Only the cashier who opened this shift, or a manager, can close it."));

            var access = await _branch.GetAsync(token);
            if (access.PinnedBranchId is { } pinned && pinned != shift.BranchId)
                return Result.Failure<ShiftReportDto>(Error.Forbidden("That shift belongs to another branch."));

            // This loads the drawer recorded on the shift, not the counter's current drawer.
            // Update refuses a drawer swap while a shift is open, so the two should agree.
            var drawer = await _db.FinancialAccounts.FirstAsync(a => a.Id == shift.CashAccountId, token);
            var today = (await BusinessClock.TodayAsync(_db, token)).Date;
            var counted = Money(input.CountedCash);

            var closedAt = DateTimeOffset.UtcNow;
            shift.Status = ShiftStatus.Closed;
            shift.ClosedAtUtc = closedAt;
            // Acting on behalf of someone closes the shift in their name.
            shift.ClosedByUserId = OnBehalfOf.Requester ?? _user.UserId;
            // This is read before PostVarianceAsync moves the balance, so it records the book as
            // it stood at the close.
            shift.ClosingBook = drawer.CurrentBalance;
            shift.CountedCash = counted;
            // This is computed before any variance is posted, while CurrentBalance is still the
            // book figure. Once PostVarianceAsync runs, the balance equals the counted figure, and
            // the difference would read as zero.
            shift.Difference = counted - drawer.CurrentBalance;
            shift.Denominations = Clip(input.Denominations);
            var note = Clip(input.Note);
            // A closing note is appended to the opening note with a separator rather than
            // replacing it.
            if (note is not null) shift.Note = shift.Note is null ? note : $"{shift.Note} · {note}";

            _db.CashCounts.Add(new CashCount
            {
                FinancialAccountId = drawer.Id,
                Date = today,
                BookBalance = drawer.CurrentBalance,
                Counted = counted,
                Difference = shift.Difference,
                Denominations = shift.Denominations,
                Note = "Shift " + shift.Number + " close",
            });

            // The same half-cent cut-off as at opening applies here. A smaller difference is still
            // recorded on the shift and the count, but nothing is posted.
            if (Math.Abs(shift.Difference) >= 0.005m)
            {
                if (await PostVarianceAsync(drawer, shift.BranchId, shift.Difference, today,
                        "Closing count " + shift.Number, token) is { IsFailure: true } variance)
                    return Result.Failure<ShiftReportDto>(variance.Error);
            }

            // This runs inside the transaction under the shift lock. A failed guarded save returns
            // a conflict rather than throwing, and the earlier changes are discarded with the
            // transaction.
            var save = await _db.SaveGuardedAsync(
                "This shift changed while it was being closed. Open it again.", token);
            if (save.IsFailure) return Result.Failure<ShiftReportDto>(save.Error);

            return await BuildReportAsync(shift, token);
        }, ct);

    /// <summary>The report for a shift: a cashier sees their own, a manager any.</summary>
    public async Task<Result<ShiftReportDto>> ReportAsync(Guid shiftId, bool canManage, CancellationToken ct)
    {
        var shift = await _db.CounterShifts.AsNoTracking().FirstOrDefaultAsync(s => s.Id == shiftId, ct);
        if (shift is null) return Error.NotFound("Shift not found.");

        if (shift.OpenedByUserId != _user.UserId && !canManage)
            return Error.Forbidden("You can only see your own shifts.");

        var access = await _branch.GetAsync(ct);
        if (access.PinnedBranchId is { } pinned && pinned != shift.BranchId)
            return Error.Forbidden("That shift belongs to another branch.");

        return await BuildReportAsync(shift, ct);
    }

    public async Task<PagedResult<ShiftSummaryDto>> ListShiftsAsync(Guid? counterId, bool canManage,
        PageRequest page, CancellationToken ct)
    {
        var access = await _branch.GetAsync(ct);

        var query = _db.CounterShifts.AsNoTracking();
        // Without manage rights a caller lists only shifts they opened themselves. This uses their
        // own id, not the on-behalf-of requester.
        if (!canManage) query = query.Where(s => s.OpenedByUserId == _user.UserId);
        if (access.FilterBranchId is { } branchId) query = query.Where(s => s.BranchId == branchId);
        if (counterId is { } cid) query = query.Where(s => s.CounterId == cid);
        if (page.IsFilter("open")) query = query.Where(s => s.Status == ShiftStatus.Open);

        // The total is counted before paging, so it reflects all matching shifts.
        var total = await query.CountAsync(ct);
        var rows = await query.OrderByDescending(s => s.OpenedAtUtc)
            .Skip(page.Skip).Take(page.NormalizedSize).ToListAsync(ct);

        return new PagedResult<ShiftSummaryDto>(
            await SummariesAsync(rows, ct), total, page.NormalizedPage, page.NormalizedSize);
    }

    public async Task<ShiftSummaryDto?> MyOpenShiftAsync(CancellationToken ct)
    {
        // Acting on behalf of someone shows that person's open shift.
        var view = OnBehalfOf.Requester ?? _user.UserId;
        var shift = await _db.CounterShifts.AsNoTracking()
            .FirstOrDefaultAsync(s => s.OpenedByUserId == view && s.Status == ShiftStatus.Open, ct);
        return shift is null ? null : (await SummariesAsync([shift], ct))[0];
    }

    /// <summary>The counters the caller's branch scope shows, each with its open shift if any.</summary>
    public async Task<IReadOnlyList<CounterDto>> ListAsync(CancellationToken ct)
    {
        var access = await _branch.GetAsync(ct);
        var query = _db.Counters.AsNoTracking();
        if (access.FilterBranchId is { } branchId) query = query.Where(c => c.BranchId == branchId);
        var rows = await (
            from c in query
            join b in _db.Branches.AsNoTracking() on c.BranchId equals b.Id
            join a in _db.FinancialAccounts.AsNoTracking() on c.CashAccountId equals a.Id into accounts
            from a in accounts.DefaultIfEmpty()
            join w in _db.Warehouses.AsNoTracking() on c.WarehouseId equals w.Id into warehouses
            from w in warehouses.DefaultIfEmpty()
            orderby b.Name, c.Code
            select new { c, BranchName = b.Name, AccountName = a != null ? a.Name : "", WarehouseName = w != null ? w.Name : null })
            .ToListAsync(ct);
        var open = await OpenShiftsAsync(rows.Select(r => r.c.Id).ToList(), ct);
        return rows.Select(r => new CounterDto(r.c.Id, r.c.BranchId, r.BranchName, r.c.Name, r.c.Code,
            r.c.CashAccountId, r.AccountName, r.c.WarehouseId, r.WarehouseName, r.c.RequireShift, r.c.IsActive,
            open.GetValueOrDefault(r.c.Id))).ToList();
    }

    /// <summary>
    /// The X/Z report of a shift: the bills and returns rung up on it, the tenders taken against
    /// those bills, and the drawer from the opening count to the expected and counted cash. An open
    /// shift reads the drawer's live book; a closed one the book recorded at its close.
    /// </summary>
    private async Task<Result<ShiftReportDto>> BuildReportAsync(CounterShift shift, CancellationToken ct)
    {
        var counterName = await _db.Counters.AsNoTracking().IgnoreQueryFilters()
            .Where(c => c.Id == shift.CounterId).Select(c => c.Name).FirstOrDefaultAsync(ct) ?? "";
        var branchName = await _db.Branches.AsNoTracking().IgnoreQueryFilters()
            .Where(b => b.Id == shift.BranchId).Select(b => b.Name).FirstOrDefaultAsync(ct) ?? "";
        var drawer = await _db.FinancialAccounts.AsNoTracking()
            .Where(a => a.Id == shift.CashAccountId)
            .Select(a => new { a.Name, a.CurrentBalance }).FirstOrDefaultAsync(ct);

        var invoices = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.ShiftId == shift.Id && i.Status != DocumentStatus.Draft)
            .Select(i => new { i.Id, i.Status, i.GrandTotal, i.PaidAmount, i.RewardRedeemed, i.ReturnSettled })
            .ToListAsync(ct);
        var active = invoices.Where(i => i.Status != DocumentStatus.Cancelled).ToList();
        var activeIds = active.Select(i => i.Id).ToList();

        var returns = await _db.SalesReturns.AsNoTracking()
            .Where(r => r.ShiftId == shift.Id && r.Status != DocumentStatus.Draft && r.Status != DocumentStatus.Cancelled)
            .Select(r => new { r.GrandTotal, r.CashRefunded })
            .ToListAsync(ct);

        var tenders = await (
            from al in _db.PaymentAllocations.AsNoTracking()
            join p in _db.Payments.AsNoTracking() on al.PaymentId equals p.Id
            join a in _db.FinancialAccounts.AsNoTracking() on p.FinancialAccountId equals a.Id
            where al.TargetType == AllocationTargetType.SalesInvoice && activeIds.Contains(al.TargetDocumentId)
                  && p.Status != DocumentStatus.Cancelled
            group al by a.Name into g
            select new ShiftTenderLine(g.Key, g.Sum(x => x.AllocatedAmount), g.Count()))
            .ToListAsync(ct);

        var expected = shift.Status == ShiftStatus.Open ? drawer?.CurrentBalance ?? 0m : shift.ClosingBook;
        return Result.Success(new ShiftReportDto(
            await SummaryAsync(shift, counterName, ct), branchName, drawer?.Name,
            active.Count, active.Sum(i => i.GrandTotal), active.Sum(i => i.PaidAmount),
            active.Sum(i => Math.Max(0m, i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled)),
            invoices.Count - active.Count,
            returns.Count, returns.Sum(r => r.GrandTotal), returns.Sum(r => r.CashRefunded ?? 0m),
            tenders.OrderByDescending(t => t.Amount).ToList(),
            shift.OpeningBook, shift.OpeningFloat, shift.OpeningFloat - shift.OpeningBook,
            expected - shift.OpeningFloat, expected, shift.CountedCash, shift.Difference));
    }

    // ---------------------------------------------------------------------
    // Shared mapping
    // ---------------------------------------------------------------------
    /// <summary>
    /// Which counters currently have a shift open, as a summary each.
    ///
    /// At most one open shift per counter is the invariant (OpenShiftAsync refuses to add a second), so
    /// keying by counter never collides.
    /// </summary>
    private async Task<Dictionary<Guid, ShiftSummaryDto>> OpenShiftsAsync(
        IReadOnlyCollection<Guid> counterIds, CancellationToken ct)
    {
        if (counterIds.Count == 0) return new Dictionary<Guid, ShiftSummaryDto>();

        var rows = await _db.CounterShifts.AsNoTracking()
            .Where(s => counterIds.Contains(s.CounterId) && s.Status == ShiftStatus.Open).ToListAsync(ct);

        // ToDictionary throws on a duplicate key, so two open shifts on one counter would fail
        // here.
        return (await SummariesAsync(rows, ct)).ToDictionary(s => s.CounterId);
    }

    /// <summary>Shifts → DTOs, with names resolved in two queries rather than two per row.</summary>
    private async Task<IReadOnlyList<ShiftSummaryDto>> SummariesAsync(IReadOnlyList<CounterShift> rows, CancellationToken ct)
    {
        if (rows.Count == 0) return [];

        var counterIds = rows.Select(r => r.CounterId).Distinct().ToList();
        // All query filters are lifted so deleted counters still resolve to a name. The business
        // filter is therefore reapplied by hand.
        var counters = await _db.Counters.AsNoTracking().IgnoreQueryFilters()
            .Where(c => c.BusinessId == _db.CurrentBusinessId && counterIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        // An open shift has no closer. Guid.Empty stands in for it and is dropped before the
        // lookup.
        var userIds = rows.SelectMany(r => new[] { r.OpenedByUserId, r.ClosedByUserId ?? Guid.Empty })
            .Where(id => id != Guid.Empty).Distinct().ToList();
        var names = await _users.GetDisplayNamesAsync(userIds, ct);

        return rows.Select(r => Map(r,
            counters.GetValueOrDefault(r.CounterId, ""), names)).ToList();
    }

    private async Task<ShiftSummaryDto> SummaryAsync(CounterShift shift, string counterName, CancellationToken ct)
    {
        var names = await _users.GetDisplayNamesAsync(
            new[] { shift.OpenedByUserId, shift.ClosedByUserId ?? Guid.Empty }
                .Where(id => id != Guid.Empty).Distinct().ToList(), ct);
        return Map(shift, counterName, names);
    }

    private static ShiftSummaryDto Map(CounterShift s, string counterName,
        IReadOnlyDictionary<Guid, string> names) =>
        new(s.Id, s.Number, s.CounterId, counterName, s.Status,
            s.OpenedByUserId, names.GetValueOrDefault(s.OpenedByUserId), s.OpenedAtUtc, s.OpeningFloat,
            s.ClosedAtUtc, s.ClosedByUserId is { } userId ? names.GetValueOrDefault(userId) : null,
            s.CountedCash, s.Difference);

    /// <summary>Round on write — a shift's figures are what the cashier saw on the counting screen.</summary>
    private static decimal Money(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>Free text is trimmed, blank becomes null, and anything past 300 characters is cut.</summary>
    private static string? Clip(string? v)
    {
        // A string of only whitespace is treated as blank.
        var trimmed = string.IsNullOrWhiteSpace(v) ? null : v.Trim();
        if (trimmed is null || trimmed.Length <= 300) return trimmed;
        return trimmed.Substring(0, 300);
    }
}
