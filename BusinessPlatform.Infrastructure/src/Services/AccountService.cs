/*
 * Manages the chart of ledger accounts held in AppDbContext: it lists them by code, creates,
 * updates and deletes them, and returns AccountDto values or an Error wrapped in Result. Each
 * write method runs its validation and reference checks first and calls SaveChangesAsync once,
 * only at the end of a successful path. The normal balance is never taken from input; create and
 * update both derive it from the account type through NormalFor.
 */
using BusinessPlatform.Application.Accounting;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class AccountService : IAccountService
{
    private readonly AppDbContext _db;

    public AccountService(AppDbContext db) => _db = db;

    private static AccountDto Map(Account a) => new(
        a.Id, a.Code, a.Name, a.Type, a.NormalBalance, a.ParentId, a.IsControl, a.ControlType, a.IsSystem, a.IsActive);

    /// <summary>
    /// Asset and Expense accounts carry a debit normal balance, and every other AccountType value
    /// falls through to Credit.
    /// </summary>
    private static NormalBalance NormalFor(AccountType type) => type switch
    {
        AccountType.Asset or AccountType.Expense => NormalBalance.Debit,
        _ => NormalBalance.Credit
    };

    /// <summary>
    /// This is a read-only listing, so rows are loaded without change tracking and mapped to DTOs
    /// after ordering by code.
    /// </summary>
    public async Task<IReadOnlyList<AccountDto>> ListAsync(CancellationToken ct) =>
        await _db.Accounts.AsNoTracking().OrderBy(a => a.Code).Select(a => Map(a)).ToListAsync(ct);

    public async Task<Result<AccountDto>> CreateAsync(SaveAccount input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Code)) return Error.Validation("Account code is required.");
        if (string.IsNullOrWhiteSpace(input.Name)) return Error.Validation("Account name is required.");
        // The trimmed code is used both for the duplicate check and for storage, so " 1000 " is
        // refused if "1000" already exists.
        var code = input.Code.Trim();
        if (await _db.Accounts.AnyAsync(a => a.Code == code, ct))
            return Error.Conflict($"An account with code '{code}' already exists.");
        // Only existence is checked here, because a brand-new account has no descendants and
        // cannot close a cycle.
        if (input.ParentId is { } pid && !await _db.Accounts.AnyAsync(a => a.Id == pid, ct))
            return Error.Validation("Parent account not found.");

        // Accounts created here are never control or system accounts, whatever the input holds.
        var account = new Account
        {
            Code = code,
            Name = input.Name.Trim(),
            Type = input.Type,
            NormalBalance = NormalFor(input.Type),
            ParentId = input.ParentId,
            IsControl = false,
            ControlType = ControlAccountType.None,
            IsSystem = false,
            IsActive = input.IsActive
        };
        _db.Accounts.Add(account);
        await _db.SaveChangesAsync(ct);
        return Result.Success(Map(account));
    }

    public async Task<Result<AccountDto>> UpdateAsync(Guid id, SaveAccount input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name)) return Error.Validation("Account name is required.");
        var account = await _db.Accounts.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (account is null) return Error.NotFound("Account not found.");
        // A parent that is this account or one of its descendants is refused, so no cycle can form.
        if (input.ParentId == id) return Error.Validation("An account cannot be its own parent.");
        if (input.ParentId is { } pid && !await _db.Accounts.AnyAsync(a => a.Id == pid, ct))
            return Error.Validation("Parent account not found.");
        // This walks upward from the proposed parent through each ParentId. For example, if C's
        // parent is B and B's parent is A, moving A under C reads B, then A, and refuses the move.
        // The walk stops at a root (null), and the seen set stops it if the stored data already
        // loops.
        var seen = new HashSet<Guid>();
        for (var cursor = input.ParentId; cursor is { } cid && seen.Add(cid);)
        {
            cursor = await _db.Accounts.Where(a => a.Id == cid).Select(a => a.ParentId).FirstOrDefaultAsync(ct);
            if (cursor == id) return Error.Validation("An account cannot be placed under one of its own sub-accounts.");
        }

        // Name, active flag and parent are applied even to system accounts; only the type is
        // guarded below.
        account.Name = input.Name.Trim();
        account.IsActive = input.IsActive;
        account.ParentId = input.ParentId;

        // For system accounts, the incoming Type is ignored, so their type and normal balance stay
        // fixed.
        if (!account.IsSystem)
        {
            // An account already used on a journal line can't change type — that
            // would silently restate P&L/balance-sheet classification without
            // changing any posted document.
            if (input.Type != account.Type &&
                await _db.JournalLines.AnyAsync(l => l.AccountId == id, ct))
            {
                return Error.Conflict(
                    "This account already has transactions, so its type can't be " +
                    "changed — that would restate profit without changing any " +
                    "document. Create a new account and move the amount with a " +
                    "journal entry instead.");
            }

            // With no journal lines, changing the type also re-derives the balance, so moving an
            // Asset account to a non-Expense type flips it from Debit to Credit.
            account.Type = input.Type;
            account.NormalBalance = NormalFor(input.Type);
        }

        await _db.SaveChangesAsync(ct);
        return Result.Success(Map(account));
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        var account = await _db.Accounts.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (account is null) return Result.Failure(Error.NotFound("Account not found."));
        if (account.IsSystem) return Result.Failure(Error.Conflict("System accounts cannot be deleted."));
        // The checks run in a fixed order, and the first one that fails supplies the returned
        // message; system status is refused before any reference lookup.
        if (await _db.JournalLines.AnyAsync(l => l.AccountId == id, ct))
            return Result.Failure(Error.Conflict("Account has journal entries and cannot be deleted."));
        if (await _db.Accounts.AnyAsync(x => x.ParentId == id, ct))
            return Result.Failure(Error.Conflict("Account has child accounts; remove them first."));
        if (await _db.FinancialAccounts.AnyAsync(f => f.LedgerAccountId == id, ct))
            return Result.Failure(Error.Conflict(
                "A cash, bank or wallet account posts to this ledger account. Remove that account from Manage Accounts first."));
        if (await _db.CashbookCategories.AnyAsync(c => c.LedgerAccountId == id, ct))
            return Result.Failure(Error.Conflict(
                "An expense or income category posts to this ledger account. Point that category at another account first."));

        // Removal happens only after no journal line, child account, financial account or cashbook
        // category refers to this id.
        _db.Accounts.Remove(account);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }
}
