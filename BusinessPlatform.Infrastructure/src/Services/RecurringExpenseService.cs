using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Operations;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Standing monthly outgoings — the shop rent, staff wages, the monthly food budget.
/// A due row posts as ONE ordinary expense rather than a schedule to replay, so nothing is
/// ever rewritten.
///
/// Three things keep the cashbook true:
///
/// 1. **One reference per row per month.** The post's <c>ClientRef</c> is derived
///    deterministically from the row and month, so a month that is retried or double-clicked
///    carries the same reference, and a skip refuses a month that already has an entry.
/// 2. **The schedule only moves forward.** Advancing is conditional on the due date that was
///    read, so two writers can never move the schedule twice and skip a month.
/// 3. **The due date is read from the business clock**, the same day for every caller.
/// </summary>
public sealed class RecurringExpenseService : IRecurringExpenseService
{
    // Caps how many overdue months one run posts for a single row.
    const int MaxBackMonths = 12;

    readonly AppDbContext _db;
    readonly IExpenseService _expenses;
    readonly IBranchAccess _branch;

    public RecurringExpenseService(AppDbContext db, IExpenseService expenses, IBranchAccess branch)
    {
        _db = db;
        _expenses = expenses;
        _branch = branch;
    }

    // ── 1. The schedule ───────────────────────────────────────────────────
    public async Task<IReadOnlyList<RecurringExpenseDto>> ListAsync(CancellationToken ct)
    {
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        var scope = await _branch.GetAsync(ct);
        var q = _db.RecurringExpenses.AsNoTracking().Where(r => !r.IsDeleted);
        if (scope.FilterBranchId is Guid only)
        {
            // The soft-delete filter is skipped so rows without their own branch are still scoped by
            // their account's branch, even when the account itself is deleted. EF skips it for the
            // whole query, so q keeps to undeleted rows itself.
            var accounts = _db.FinancialAccounts.IgnoreQueryFilters(["SoftDelete"]).AsNoTracking();
            q = q.Where(r =>
                (r.BranchId != null && r.BranchId == only)
                || (r.BranchId == null
                    && accounts.Where(a => a.Id == r.FinancialAccountId)
                               .Select(a => a.BranchId)
                               .Any(b => b == only)));
        }
        var rows = await (
            from r in q
            join c in _db.CashbookCategories.AsNoTracking() on r.CategoryId equals c.Id
            join a in _db.FinancialAccounts.IgnoreQueryFilters(["SoftDelete"]).AsNoTracking() on r.FinancialAccountId equals a.Id
            join b in _db.Branches.AsNoTracking() on r.BranchId equals b.Id into bj
            from b in bj.DefaultIfEmpty()
            orderby r.IsActive descending, r.NextDueDate, r.Name
            select new { r, Category = c.Name, Account = a.Name, BranchId = r.BranchId ?? a.BranchId, BranchName = r.BranchId != null ? b!.Name : null })
            .ToListAsync(ct);
        // today decides the due flag in each DTO, so every caller sees the same rows as due.
        return rows.Select(x => ToDto(x.r, x.Category, x.Account, x.BranchId, x.BranchName, today)).ToList();
    }

    // ── 2. Managing ───────────────────────────────────────────────────────
    public async Task<Result<RecurringExpenseDto>> CreateAsync(SaveRecurringExpense input, CancellationToken ct)
    {
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        var valid = await ValidateAsync(input, today, ct);
        if (valid.IsFailure) return valid.Error;
        var (start, end) = valid.Value;

        // A new row is first due in its start month, on the chosen day clamped to that month.
        var row = new RecurringExpense { NextDueDate = DueDate(start, input.DayOfMonth) };
        Apply(row, input, start, end);
        _db.RecurringExpenses.Add(row);
        await _db.SaveChangesAsync(ct);
        return await OneAsync(row.Id, ct);
    }

    public async Task<Result<RecurringExpenseDto>> UpdateAsync(Guid id, SaveRecurringExpense input, CancellationToken ct)
    {
        var row = await _db.RecurringExpenses.FirstOrDefaultAsync(r => r.Id == id, ct);
        if (row is null) return Error.NotFound("That monthly expense was not found.");
        if (await GuardAsync(row, ct) is { } denied) return denied;

        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        var valid = await ValidateAsync(input, today, ct, keepStart: row.StartMonth);
        if (valid.IsFailure) return valid.Error;
        var (start, end) = valid.Value;

        // Only the month of the existing schedule is kept; the day is taken from the new input. If
        // the start moved later, the schedule jumps forward to it.
        var due = FirstOf(row.NextDueDate);
        if (due < start) due = start;          // never schedule before the first month

        Apply(row, input, start, end);
        row.NextDueDate = DueDate(due, input.DayOfMonth);
        await _db.SaveChangesAsync(ct);
        return await OneAsync(row.Id, ct);
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        var row = await _db.RecurringExpenses.FirstOrDefaultAsync(r => r.Id == id, ct);
        if (row is null) return Result.Failure(Error.NotFound("That monthly expense was not found."));
        if (await GuardAsync(row, ct) is { } denied) return Result.Failure(denied);
        // The history of what it posted is untouched — those are ordinary entries and stay.
        _db.RecurringExpenses.Remove(row);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    // ── 3. Acting on a month ──────────────────────────────────────────────
    public async Task<Result<CashbookEntryDto>> RecordAsync(Guid id, RecordRecurringExpense input, CancellationToken ct)
    {
        var row = await _db.RecurringExpenses.AsNoTracking().FirstOrDefaultAsync(r => r.Id == id, ct);
        if (row is null) return Error.NotFound("That monthly expense was not found.");
        if (await GuardAsync(row, ct) is { } denied) return denied;

        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        if (Finished(row))
            return Error.Conflict("This monthly expense has no month left to record.");
        // The caller's view of the due date must still hold. A second click after the first post
        // advanced the row is refused here, instead of posting the following month.
        if (input.ExpectedDue is { } expected && expected != row.NextDueDate)
            return Error.Conflict("This month was already recorded. Reload to see the next one. · এই মাসের খরচ আগেই লেখা হয়েছে। রিলোড করে পরেরটি দেখুন।");

        // A month ahead is enough for rent or wages paid early; further is a mistake, not a habit.
        if (row.NextDueDate > today.AddDays(31))
            return Error.Conflict("Next month's entry is not due yet.");

        // Rounding happens before the checks, so 0.004 becomes 0 and is refused, and 10.005
        // becomes 10.01.
        var amount = decimal.Round(input.Amount, 2, MidpointRounding.AwayFromZero);
        if (amount <= 0) return Error.Validation("Amount must be above zero.");
        if (amount > 1_000_000_000_000m) return Error.Validation("That amount is too large.");

        var note = string.IsNullOrWhiteSpace(input.Note) ? row.Note : input.Note.Trim();
        if (note is not null && note.Length > 500) return Error.Validation("Keep the note under 500 characters.");
        // The entry's date may be any day the caller gives, defaulting to today. The month it
        // counts for, and its reference, still come from NextDueDate.
        return await PostMonthAsync(row, amount, input.Date ?? today, note, ct);
    }

    public async Task<Result<RecurringExpenseDto>> SkipAsync(Guid id, CancellationToken ct)
    {
        var row = await _db.RecurringExpenses.AsNoTracking().FirstOrDefaultAsync(r => r.Id == id, ct);
        if (row is null) return Error.NotFound("That monthly expense was not found.");
        if (await GuardAsync(row, ct) is { } denied) return denied;
        if (Finished(row))
            return Error.Conflict("This monthly expense has no month left to skip.");
        // Skipping changes which month comes next, so it too must not race a post of this month.
        var posted = MonthKey(row.Id, FirstOf(row.NextDueDate));
        // The month's reference is the one PostMonthAsync would use. An entry already carrying it
        // means the month was posted, even if the schedule has not moved yet.
        if (await _db.CashbookEntries.AnyAsync(e => e.ClientRef == posted, ct))
            return Error.Conflict("That month is already recorded.");
        await AdvanceAsync(row, ct);
        return await OneAsync(row.Id, ct);
    }

    // ── 4. The consumer ───────────────────────────────────────────────────
    public async Task<int> PostDueAsync(CancellationToken ct)
    {
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        // Only due rows leave the database — pulling every row into memory to find the few
        // that are due is the wrong shape.
        var due = await _db.RecurringExpenses.AsNoTracking()
            .Where(r => r.AutoPost && r.IsActive && r.NextDueDate <= today)
            .ToListAsync(ct);
        var posted = 0;
        foreach (var template in due)
        {
            var row = template;
            // This runs at most MaxBackMonths + 1 times (guard 0..12), so a row a year overdue
            // catches up in one run. It stops early once the next due date passes today or the end
            // month is reached.
            for (var guard = 0; guard <= MaxBackMonths && row.NextDueDate <= today && !Finished(row); guard++)
            {
                // An automatic post is dated on the due date itself, not today, so a backfilled
                // month lands in the month it belongs to.
                var result = await PostMonthAsync(row, row.Amount, row.NextDueDate, row.Note, ct);
                if (result.IsFailure)
                {
                    // This drops whatever the failed post left tracked, so it is not saved along
                    // with the error note. The note is written directly and does not move the
                    // schedule; the row is tried again on the next run.
                    _db.ChangeTracker.Clear();
                    await _db.RecurringExpenses.Where(r => r.Id == row.Id)
                        .ExecuteUpdateAsync(s => s.SetProperty(r => r.LastError, Clip(result.Error.Message)), ct);
                    break;
                }
                posted++;
                // The row is read again because AdvanceAsync updates the database, not this copy.
                // If another writer moved it, the loop continues from its date. If the row was
                // deleted meanwhile, the loop stops.
                var after = await _db.RecurringExpenses.AsNoTracking().FirstOrDefaultAsync(r => r.Id == row.Id, ct);
                if (after is null) break;
                row = after;
            }
        }
        return posted;
    }

    // ── Posting one month ────────────────────────────────────────────────
    async Task<Result<CashbookEntryDto>> PostMonthAsync(RecurringExpense row, decimal amount, DateOnly date, string? note, CancellationToken ct)
    {
        var month = FirstOf(row.NextDueDate);
        var entry = await _expenses.CreateAsync(new CreateCashbookEntry(
            CashbookKind.Expense, row.CategoryId, row.FinancialAccountId, date, amount, 0,
            null, null,
            string.IsNullOrWhiteSpace(note) ? row.Name : $"{row.Name} · {note}",
            ClientRef: MonthKey(row.Id, month), row.BranchId), ct);
        if (entry.IsFailure) return entry;
        // Marks the entry as one the system wrote itself from the schedule.
        await _db.CashbookEntries.Where(e => e.Id == entry.Value.Id && !e.IsRecurring)
            .ExecuteUpdateAsync(s => s.SetProperty(e => e.IsRecurring, true), ct);
        await AdvanceAsync(row, ct);
        return entry;
    }

    async Task AdvanceAsync(RecurringExpense row, CancellationToken ct)
    {
        // The next month is counted from the first of the current month, and the stored DayOfMonth
        // is applied again. A day-31 schedule goes to 28 Feb 2025 and back to 31 Mar, instead of
        // drifting down to the 28th.
        var following = DueDate(FirstOf(row.NextDueDate).AddMonths(1), row.DayOfMonth);
        // The update below uses the due date this copy was read with. If another writer already
        // moved the row, it matches nothing and silently does nothing. It also clears LastError,
        // so a successful post wipes an earlier failure message.
        var was = row.NextDueDate;
        // Conditional on the due date we read, so two writers can never move the schedule twice
        // and skip a legitimate month.
        await _db.RecurringExpenses.Where(r => r.Id == row.Id && r.NextDueDate == was)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.NextDueDate, following).SetProperty(r => r.LastError, (string?)null), ct);
    }

    // ── Helpers ──────────────────────────────────────────────────────────

    /// <summary>
    /// A deterministic <c>ClientRef</c> for one template-month, so every attempt at the same
    /// month carries the same reference.
    /// </summary>
    public static Guid MonthKey(Guid templateId, DateOnly month)
    {
        var digest = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"recurring-expense:{templateId:N}:{month:yyyy-MM}"));
        // The first 16 of SHA-256's 32 bytes become the Guid. The same template and month always
        // give the same reference, e.g. any attempt at March 2026 hashes
        // "recurring-expense:<id>:2026-03". A different day in that month, or a retry, cannot
        // produce a second key.
        return new Guid(digest.AsSpan(0, 16));
    }

    /// <summary>
    /// The day is clamped to the month's length: day 31 gives 30 Apr, and 28 Feb or 29 Feb in a
    /// leap year. This is why ValidateAsync can accept any day from 1 to 31.
    /// </summary>
    public static DateOnly DueDate(DateOnly month, int day) =>
        new(month.Year, month.Month, Math.Min(day, DateTime.DaysInMonth(month.Year, month.Month)));

    /// <summary>
    /// EndMonth is stored as the first of a month, so the row is finished once the due month is
    /// past it. With end 2026-12, a due date of 5 Jan 2027 is finished.
    /// </summary>
    static bool Finished(RecurringExpense r) => r.EndMonth is { } end && FirstOf(r.NextDueDate) > end;

    async Task<Result<(DateOnly Start, DateOnly? End)>> ValidateAsync(SaveRecurringExpense input, DateOnly today, CancellationToken ct, DateOnly? keepStart = null)
    {
        if (string.IsNullOrWhiteSpace(input.Name)) return Error.Validation("Give the expense a name, e.g. Shop rent.");
        if (input.Name.Trim().Length > 120) return Error.Validation("Keep the name under 120 characters.");
        if (input.Note is not null && input.Note.Length > 500) return Error.Validation("Keep the note under 500 characters.");
        var amount = decimal.Round(input.Amount, 2, MidpointRounding.AwayFromZero);
        if (amount <= 0) return Error.Validation("Amount must be above zero.");
        if (amount > 1_000_000_000_000m) return Error.Validation("That amount is too large.");
        // Any day from 1 to 31 is valid for every month, because DueDate clamps it later.
        if (input.DayOfMonth is < 1 or > 31) return Error.Validation("The day must be between 1 and 31.");

        if (ParseMonth(input.StartMonth) is not { } start) return Error.Validation("Start month must look like 2026-10.");
        DateOnly? end = null;
        if (!string.IsNullOrWhiteSpace(input.EndMonth))
        {
            if (ParseMonth(input.EndMonth) is not { } e) return Error.Validation("End month must look like 2026-12.");
            if (e < start) return Error.Validation("The last month can't be before the first.");
            end = e;
        }
        // A year back is plenty — an expense older than that is history to key in by hand, and
        // letting it in would let one bad date start years of backfill.
        var thisMonth = FirstOf(today);
        // On update, an unchanged start older than a year is let through, so editing an old row
        // does not fail on its own start month.
        if (start < thisMonth.AddMonths(-12) && start != keepStart)
            return Error.Validation("Start no more than a year back; record older months as ordinary expenses.");

        if (!await _db.CashbookCategories.AnyAsync(c => c.Id == input.CategoryId && c.Kind == CashbookKind.Expense, ct))
            return Error.Validation("Pick an expense category.");
        var account = await _db.FinancialAccounts.AsNoTracking()
            .Where(a => a.Id == input.FinancialAccountId)
            .Select(a => new { a.BranchId })
            .FirstOrDefaultAsync(ct);
        if (account is null) return Error.Validation("Pick the account it is paid from.");
        // The account it is paid through belongs to a register too — the guard has to see that,
        // or a branch-scoped user could pay through an account they cannot even read.
        if (await _branch.GuardDocumentAsync(account.BranchId, ct) is { } denied) return denied;
        if (input.BranchId is { } branch)
        {
            if (!await _db.Branches.AsNoTracking().AnyAsync(x => x.Id == branch, ct))
                return Error.Validation("That branch was not found.");
            if (await _branch.GuardDocumentAsync(branch, ct) is { } branchDenied) return branchDenied;
        }
        return Result.Success<(DateOnly Start, DateOnly? End)>((start, end));
    }

    static void Apply(RecurringExpense row, SaveRecurringExpense input, DateOnly start, DateOnly? end)
    {
        row.Name = input.Name.Trim();
        row.CategoryId = input.CategoryId;
        row.FinancialAccountId = input.FinancialAccountId;
        row.BranchId = input.BranchId;
        // This uses the same rounding as validation, so the stored amount is the one that was
        // checked.
        row.Amount = Math.Round(input.Amount, 2, MidpointRounding.AwayFromZero);
        row.DayOfMonth = input.DayOfMonth;
        row.StartMonth = start;
        row.EndMonth = end;
        row.AutoPost = input.AutoPost;
        row.IsActive = input.IsActive;
        row.Note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim();
        row.LastError = null;
    }

    async Task<Error?> GuardAsync(RecurringExpense row, CancellationToken ct)
    {
        // The soft-delete filter is skipped so a row whose account was deleted still resolves that
        // account's branch for the access check.
        var owner = await _db.FinancialAccounts.IgnoreQueryFilters(["SoftDelete"]).AsNoTracking()
            .Where(a => a.Id == row.FinancialAccountId).Select(a => a.BranchId).FirstOrDefaultAsync(ct);
        return await _branch.GuardDocumentAsync(row.BranchId ?? owner, ct);
    }

    async Task<Result<RecurringExpenseDto>> OneAsync(Guid id, CancellationToken ct)
    {
        // This reuses the scoped list, so a row the caller may no longer see comes back as
        // NotFound.
        var dto = (await ListAsync(ct)).FirstOrDefault(r => r.Id == id);
        return dto is not null ? Result.Success(dto) : Error.NotFound("That monthly expense was not found.");
    }

    static RecurringExpenseDto ToDto(RecurringExpense r, string category, string account, Guid? branchId, string? branchName, DateOnly today) =>
        new(r.Id, r.Name, r.CategoryId, category, r.FinancialAccountId, account, branchId, branchName,
            r.Amount, r.DayOfMonth, Key(r.StartMonth), r.EndMonth is { } end ? Key(end) : null,
            r.AutoPost, r.IsActive, Finished(r) ? null : r.NextDueDate,
            r.IsActive && !Finished(r) && r.NextDueDate <= today, r.Note, r.LastError);

    /// <summary>
    /// Error messages are capped at 300 characters before being stored in LastError.
    /// </summary>
    static string? Clip(string? message) => message is { Length: > 300 } ? message[..300] : message;

    static DateOnly FirstOf(DateOnly d) => new(d.Year, d.Month, 1);
    static string Key(DateOnly d) => d.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// "-01" is appended, so only "yyyy-MM" parses: "2026-10" gives 1 Oct 2026, while "2026-10-05"
    /// fails.
    /// </summary>
    static DateOnly? ParseMonth(string? s) =>
        DateOnly.TryParseExact(s + "-01", "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? d : null;
}
