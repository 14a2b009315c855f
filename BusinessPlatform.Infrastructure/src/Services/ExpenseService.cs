/*
 * Records cash-out (expense) and cash-in (other income) cashbook entries against a financial
 * account and manages the categories they are filed under. Creating an entry checks its category,
 * account and party, then posts a two-line journal between the category's ledger and the account's
 * ledger and moves the account's running balance by amount plus tax. Cancelling reverses that
 * journal by its memo and date, and undoes the balance change. ScopeKindAsync ties listing,
 * creating, summarising and cancelling to the user's plan features. Create, cancel and correct
 * each run inside a transaction, and the shared _branch.PostingBranchId is set just before each
 * journal call.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Accounting;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Capital;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Operations;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ExpenseService : IExpenseService
{
    private readonly AppDbContext _db;
    private readonly INumberingService _numbering;
    private readonly IJournalService _journal;
    private readonly IEntitlementService _entitlements;
    private readonly ICurrentUser _user;
    private readonly BusinessPlatform.Application.Capital.ICapitalService _capital;

    /// <summary>
    /// Supplies the branch filter for summaries and the document and drawer guards on cancel, and
    /// carries PostingBranchId, which is assigned right before every journal post or reversal here.
    /// </summary>
    private readonly BusinessPlatform.Application.Branches.IBranchAccess _branch;

    public ExpenseService(AppDbContext db, INumberingService numbering, IJournalService journal,
        IEntitlementService entitlements, ICurrentUser user, BusinessPlatform.Application.Branches.IBranchAccess branch,
        BusinessPlatform.Application.Capital.ICapitalService capital)
    {
        _branch = branch;
        _db = db;
        _numbering = numbering;
        _journal = journal;
        _entitlements = entitlements;
        _user = user;
        _capital = capital;
    }

    /// <summary>
    /// Applies to the trimmed cancel reason and is checked before the entry is locked or read.
    /// </summary>
    private const int ReasonMax = 150;

    /// <summary>
    /// Runs CorrectCoreAsync inside one transaction, so its steps commit or roll back together.
    /// </summary>
    public Task<Result<CashbookEntryDto>> CorrectAsync(Guid id, CorrectCashbookEntry input,
        CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, token => CorrectCoreAsync(id, input, token), ct);

    /// <summary>
    /// Builds the DTO from an untracked read. A missing category gives an empty name, and the last
    /// five DTO fields are always left null here.
    /// </summary>
    private async Task<Result<CashbookEntryDto>> EntryDtoAsync(Guid id, CancellationToken ct)
    {
        var e = await _db.CashbookEntries.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (e is null) return Error.NotFound("Entry not found.");
        var catName = await _db.CashbookCategories.AsNoTracking()
            .Where(c => c.Id == e.CategoryId).Select(c => c.Name).FirstOrDefaultAsync(ct);
        return Result.Success(new CashbookEntryDto(e.Id, e.Number, e.Kind, e.CategoryId, catName ?? "", e.FinancialAccountId,
            e.Date, e.Amount, e.TaxAmount, e.Note, e.Status, null, null,
            null, null, null));
    }

    private Task<string?> NumberAsync(Guid id, CancellationToken ct)
        => _db.CashbookEntries.AsNoTracking().Where(e => e.Id == id).Select(e => e.Number).FirstOrDefaultAsync(ct);

    /// <summary>
    /// Returns whether the kind is allowed and which kind to filter by, where null means no filter.
    /// Examples: requested Income with only expenses enabled gives (false, Income); nothing
    /// requested with both enabled gives (true, null); only income enabled gives (true, Income);
    /// neither gives (false, null).
    /// </summary>
    private async Task<(bool Allowed, CashbookKind? Scope)> ScopeKindAsync(CashbookKind? requested, CancellationToken ct)
    {
        var (expenses, income) = await AllowedKindsAsync(ct);
        if (requested is not null)
            return ((requested == CashbookKind.Expense && expenses) || (requested == CashbookKind.Income && income), requested);
        if (expenses && income) return (true, null);
        return expenses ? (true, CashbookKind.Expense) : income ? (true, CashbookKind.Income) : (false, null);
    }

    /// <summary>
    /// With no subscription or no active access, both kinds are allowed. Otherwise each kind
    /// depends on its feature name being present in the plan.
    /// </summary>
    private async Task<(bool Expenses, bool Income)> AllowedKindsAsync(CancellationToken ct)
    {
        var e = await _entitlements.GetForUserAsync(_user.UserId, ct);
        if (!e.HasSubscription || !e.IsActiveAccess) return (true, true);
        return (e.Features.Contains("expenses"), e.Features.Contains("income"));
    }

    /// <summary>
    /// Returns an empty list rather than an error when the kind is not on the plan. Results are
    /// sorted by kind, then by name.
    /// </summary>
    public async Task<IReadOnlyList<CashbookCategoryDto>> ListCategoriesAsync(CashbookKind? kind, CancellationToken ct)
    {
        var scope = await ScopeKindAsync(kind, ct);
        if (!scope.Allowed) return [];
        return await _db.CashbookCategories.AsNoTracking()
            .Where(c => scope.Scope == null || c.Kind == scope.Scope)
            .OrderBy(c => c.Kind).ThenBy(c => c.Name)
            .Select(c => new CashbookCategoryDto(c.Id, c.Name, c.Kind, c.IsActive))
            .ToListAsync(ct);
    }

    /// <summary>
    /// A blank name is rejected before any entitlement lookup.
    /// </summary>
    public async Task<Result<CashbookCategoryDto>> CreateCategoryAsync(string name, CashbookKind kind,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(name)) return Error.Validation("Category name is required.");
        var scope = await ScopeKindAsync(kind, ct);
        if (!scope.Allowed) return Error.Forbidden(KindNotOnPlan(kind));
        // The category links to the account with this code if one exists. Otherwise
        // LedgerAccountId stays null, and CreateCoreAsync repeats the same code lookup when
        // posting.
        var defaultCode = kind == CashbookKind.Expense ? "6000" : "4900";
        var acct = await _db.Accounts
            .Where(a => a.Code == defaultCode).Select(a => (Guid?)a.Id)
            .FirstOrDefaultAsync(ct);
        var c = new CashbookCategory { Name = name.Trim(), Kind = kind, LedgerAccountId = acct, IsActive = true };
        _db.CashbookCategories.Add(c);
        await _db.SaveChangesAsync(ct);
        return Result.Success(new CashbookCategoryDto(c.Id, c.Name, c.Kind, c.IsActive));
    }

    /// <summary>
    /// Any kind other than Expense gets the income message.
    /// </summary>
    private static string KindNotOnPlan(CashbookKind kind)
        => kind != CashbookKind.Expense ? "Other income is not included in your current plan." : "Expense tracking is not included in your current plan.";

    /// <summary>
    /// Only the name and active flag change; the kind and ledger account stay as they are, and no
    /// plan check is made.
    /// </summary>
    public async Task<Result<CashbookCategoryDto>> UpdateCategoryAsync(Guid id, string name, bool isActive, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(name)) return Error.Validation("Category name is required.");
        var c = await _db.CashbookCategories.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (c is null) return Error.NotFound("Category not found.");
        c.Name = name.Trim(); c.IsActive = isActive;
        await _db.SaveChangesAsync(ct);
        return Result.Success(new CashbookCategoryDto(c.Id, c.Name, c.Kind, c.IsActive));
    }

    public async Task<Result> DeleteCategoryAsync(Guid id, CancellationToken ct)
    {
        var c = await _db.CashbookCategories.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (c is null) return Result.Failure(Error.NotFound("Category not found."));
        // Any entry counts, cancelled ones included, so a category that has ever been used can
        // only be retired through UpdateCategoryAsync.
        if (await _db.CashbookEntries.AnyAsync(e => e.CategoryId == id, ct))
            return Result.Failure(Error.Conflict("Category is in use by cashbook entries."));
        _db.CashbookCategories.Remove(c);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    public async Task<CashbookSummaryDto> SummaryAsync(CashbookKind? kind, CancellationToken ct)
    {
        // A null FilterBranchId means entries from every branch are counted.
        var branch = (await _branch.GetAsync(ct)).FilterBranchId;

        var scope = await ScopeKindAsync(kind, ct);
        // A kind outside the plan yields zeros instead of an error.
        if (!scope.Allowed) return new CashbookSummaryDto(0, 0, 0);
        var q = _db.CashbookEntries.AsNoTracking()
            .Where(e => (branch == null || e.BranchId == branch) && e.Status != DocumentStatus.Cancelled);
        if (scope.Scope is { } scoped) q = q.Where(e => e.Kind == scoped);
        var count = await q.CountAsync(ct);
        // Cancelled entries are excluded, and the nullable cast turns an empty sum into 0.
        // Example: entries of 100 with tax 15 and 50 with tax 0 give (2, 150, 15).
        var total = await q.SumAsync(e => (decimal?)(e.Amount), ct) ?? 0m;
        var tax = await q.SumAsync(e => (decimal?)(e.TaxAmount), ct) ?? 0m;
        return new CashbookSummaryDto(count, total, tax);
    }

    /// <summary>
    /// Runs the whole create in a transaction and retries it up to 3 times on a race. The ClientRef
    /// check inside lets a retried submission return the entry it already saved.
    /// </summary>
    public Task<Result<CashbookEntryDto>> CreateAsync(CreateCashbookEntry input, CancellationToken ct)
        => UnitOfWork.InTransactionWithRaceRetryAsync(
            _db, token => CreateCoreAsync(input, token), ct, 3);

    /// <summary>
    /// The checks run in this order: category exists, is active and matches the kind; the account
    /// exists and its ledger has no children; the party exists if one was given. Only after that is
    /// the ClientRef duplicate looked up.
    /// </summary>
    private async Task<Result<CashbookEntryDto>> CreateCoreAsync(CreateCashbookEntry input, CancellationToken ct)
    {
        var category = await _db.CashbookCategories.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == input.CategoryId, ct);
        if (category is null) return Error.Validation("Category not found.");
        if (!category.IsActive) return Error.Validation("That category is retired — pick another.");
        if (category.Kind != input.Kind) return Error.Conflict("The category must match the entry kind.");

        var account = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == input.FinancialAccountId, ct);
        if (account is null) return Error.Validation("Account not found.");
        // A ledger that has child accounts is a group, so posting to it is refused.
        if (await _db.Accounts.AnyAsync(a => a.Id == account.LedgerAccountId && a.Children.Any(), ct))
            return Error.Conflict("That account has group ledgers under it — pick one of those instead.");
        if (input.PartyId is { } partyId && !await _db.Parties.AnyAsync(p => p.Id == partyId, ct))
            return Error.Validation("Party not found.");
        // A retry of the same submission returns the entry it already recorded.
        if (input.ClientRef is { } clientRef
            && await _db.CashbookEntries.AsNoTracking().Where(x => x.ClientRef == clientRef)
                .Select(x => (Guid?)x.Id).FirstOrDefaultAsync(ct) is { } recorded)
            return await EntryDtoAsync(recorded, ct);
        // Both journal lines and the balance change use this gross figure. Example: amount 100
        // plus tax 15 posts 115.
        var total = input.Amount + input.TaxAmount;
        // The category's own ledger, else the general other-expense / other-income account.
        var ledgerId = category.LedgerAccountId
            ?? await _db.Accounts.Where(a => a.Code == (input.Kind == CashbookKind.Expense ? "6000" : "4900"))
                .Select(a => (Guid?)a.Id).FirstOrDefaultAsync(ct);
        if (ledgerId is null) return Error.Validation("This category has no ledger account to post to.");
        // Cash-out and cash-in vouchers number apart (CB-D-… and CB-…).
        var number = await _numbering.NextAsync(input.Kind == CashbookKind.Expense ? "CB-D" : "CB", input.Date, ct);
        var e = new CashbookEntry
        {
            Number = number,
            Kind = input.Kind,
            CategoryId = input.CategoryId,
            PartyId = input.PartyId,
            BranchId = input.BranchId,
            FinancialAccountId = input.FinancialAccountId,
            Date = input.Date,
            Amount = input.Amount,
            TaxAmount = input.TaxAmount,
            Reference = input.Reference,
            Note = input.Note,
            ClientRef = input.ClientRef,
            Status = DocumentStatus.Confirmed
        };
        // The entry is added before the top-up so that its number can go into the owner-capital
        // memo.
        _db.CashbookEntries.Add(e);
        // The owner's own money, put in first so the account can pay this expense.
        if (input.OwnerTopUp is { Amount: > 0 } topUp)
        {
            // With no top-up account, or the same one as the entry, the already tracked account is
            // reused. Its balance change from the capital posting and the one below then land on
            // one instance.
            var topUpAccount = topUp.FinancialAccountId is { } topUpId && topUpId != account.Id
                ? await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == topUpId, ct)
                : account;
            if (topUpAccount is null) return Error.Validation("Account not found.");
            var capitalIn = await _capital.PostOwnerCapitalInAsync(topUpAccount, topUp.Amount, e.Date, $"Owner's money — {e.Number}", ct);
            if (capitalIn.IsFailure) return capitalIn.Error;
        }
        // The voucher CancelAsync reverses: untagged, found by its memo and date.
        _branch.PostingBranchId = input.BranchId;
        var memo = input.Note;
        // For an expense, the category ledger is debited and the account ledger credited; for
        // income, the reverse. Example: expense 115 gives Dr ledger 115 and Cr account 115, and
        // the balance drops by 115.
        var posted = await _journal.PostAsync(e.Date, JournalSource.Manual, null, null, $"Cashbook {e.Number}",
            input.Kind == CashbookKind.Expense
                ? [new JournalLineInput(ledgerId.Value, total, 0m, null, memo), new JournalLineInput(account.LedgerAccountId, 0m, total, null, memo)]
                : [new JournalLineInput(account.LedgerAccountId, total, 0m, null, memo), new JournalLineInput(ledgerId.Value, 0m, total, null, memo)], ct);
        // Returning here skips SaveChangesAsync, so the entry and the balance change are not
        // saved.
        if (posted.IsFailure) return posted.Error;
        account.CurrentBalance += input.Kind == CashbookKind.Expense ? -total : total;
        // A single save writes the entry and the balance change once the journal has posted.
        await _db.SaveChangesAsync(ct);
        return await EntryDtoAsync(e.Id, ct);
    }

    public Task<Result<CashbookEntryDto>> CancelAsync(Guid id, string? reason, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, token => CancelCoreAsync(id, reason, token), ct);

    private async Task<Result<CashbookEntryDto>> CancelCoreAsync(Guid id, string? reason, CancellationToken ct)
    {
        // A blank reason becomes null, so no suffix is added to the tag and no note is appended.
        reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        if (reason is not null && reason.Length > ReasonMax)
            return Error.Validation($"Keep the reason under {ReasonMax} characters.");
        // The lock comes before the entry is read, so two cancels of the same entry cannot both
        // see it as confirmed.
        await UnitOfWork.LockDocumentAsync(_db, "cashbook", id, ct);
        var entry = await _db.CashbookEntries.FirstOrDefaultAsync(e => e.Id == id, ct);
        if (entry is null) return Error.NotFound("Entry not found.");
        var isExpense = entry.Kind == CashbookKind.Expense;
        var what = isExpense ? "expense" : "income";
        var scope = await ScopeKindAsync(entry.Kind, ct);
        if (!scope.Allowed) return Error.Forbidden(KindNotOnPlan(entry.Kind));
        var denied = await _branch.GuardDocumentAsync(entry.BranchId, ct);
        if (denied is not null) return denied.Value;
        if (entry.Status == DocumentStatus.Cancelled)
            return Error.Conflict($"This {what} is already cancelled.");
        // A non-null result means the entry is outside the allowed change period, and that error
        // is returned.
        var window = await ChangeWindow.CheckAsync(_db, entry.Date, entry.CreatedAtUtc, $"{what} {entry.Number}", "cancelled", ct);
        if (window is not null) return window.Value;
        var account = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == entry.FinancialAccountId, ct);
        if (account is null) return Error.Validation("The account this money moved through no longer exists.");
        var drawerDenied = await _branch.GuardDrawerAsync(account.Id, ct);
        if (drawerDenied is not null) return drawerDenied.Value;
        var total = entry.Amount + entry.TaxAmount;
        // Undoing an income pulls the money back OUT (an expense pushes it back IN); for these
        // account types that must not take the account negative.
        if (!isExpense && (account.Type == Domain.Enums.FinancialAccountType.Bank
                        || account.Type == Domain.Enums.FinancialAccountType.Cash))
        {
            // The 0.0005 tolerance absorbs rounding. Example: a balance of 99.9996 still allows
            // cancelling an income of 100.
            if (total > account.CurrentBalance + 0.0005m)
                return Error.Validation($"{account.Name} only holds {account.CurrentBalance:0.##}, less than this income of {total:0.##}. " +
                    "Count the drawer or move money back into it first.");
        }
        // This is the opposite of the create step: an expense adds the total back, and an income
        // takes it out.
        account.CurrentBalance += isExpense ? total : -total;
        var issueDate = (await BusinessClock.TodayAsync(_db, ct)).Date;
        // Picks the date the reversal is booked on from the original date, the creation time and
        // today's business date. That date can differ from the entry's own date.
        var booksDate = await BooksLock.CancelDateAsync(_db, entry.BusinessId, entry.FinancialAccountId,
            entry.Date, entry.CreatedAtUtc, issueDate, ct);
        var tag = $"Cancelled {what} {entry.Number}{(reason is null ? "" : " — " + reason)}";
        // The tag is cut to 256 characters, so a long reason may be truncated.
        if (tag.Length > 256) tag = tag[..256];
        _branch.PostingBranchId = entry.BranchId;
        // Finds the original journal by its "Cashbook {number}" memo and original date, then posts
        // the reversal on booksDate.
        var reversed = await _journal.ReverseUntaggedAsync($"Cashbook {entry.Number}", entry.Date, booksDate, tag, ct);
        if (reversed.IsFailure) return reversed.Error;
        entry.Status = DocumentStatus.Cancelled;
        if (reason is not null)
        {
            // The reason is appended after any existing note with a "·" separator, and the result
            // is capped at 256 characters.
            var note = string.IsNullOrWhiteSpace(entry.Note) ? $"Cancelled: {reason}" : $"{entry.Note} · Cancelled: {reason}";
            entry.Note = note.Length > 256 ? note[..256] : note;
        }
        // Turns a concurrent change to the entry or account into a failure result instead of an
        // exception.
        var save = await ConcurrencySafeSave.SaveGuardedAsync(_db,
            "This entry or its account changed while saving. Open it again and retry.", ct);
        if (save.IsFailure) return save.Error;
        // Builds the same shape as EntryDtoAsync, but from the tracked entry, so it shows the new
        // status and note.
        var catName = await _db.CashbookCategories.AsNoTracking()
            .Where(c => c.Id == entry.CategoryId).Select(c => c.Name).FirstOrDefaultAsync(ct);
        return Result.Success(new CashbookEntryDto(entry.Id, entry.Number, entry.Kind, entry.CategoryId, catName ?? "", entry.FinancialAccountId,
            entry.Date, entry.Amount, entry.TaxAmount, entry.Note, entry.Status, null, null,
            null, null, null));
    }
}
