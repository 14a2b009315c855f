using System.Data;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Accounting;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Capital;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Customers;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Payments;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Customers;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Finance;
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

    private const int ReasonMax = 150;

    public Task<Result<CashbookEntryDto>> CorrectAsync(Guid id, CorrectCashbookEntry input,
        CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, token => CorrectCoreAsync(id, input, token), ct);

    private async Task<Result<CashbookEntryDto>> CorrectCoreAsync(Guid id, CorrectCashbookEntry input,
        CancellationToken ct)
    {
        await UnitOfWork.LockDocumentAsync(_db, "cashbook", id, ct);
        var entry = await _db.CashbookEntries.FirstOrDefaultAsync(e => e.Id == id, ct);
        if (entry is null) return Error.NotFound("Entry not found.");
        var scope = await ScopeKindAsync(entry.Kind, ct);
        if (!scope.Allowed) return Error.Forbidden(KindNotOnPlan(entry.Kind));
        var branchGuard = await _branch.GuardDocumentAsync(entry.BranchId, ct);
        if (branchGuard is not null) return branchGuard.Value;
        var statusNow = entry.Status;
        if (statusNow == DocumentStatus.Cancelled)
            return Error.Conflict("This entry is already cancelled and cannot be corrected.");
        var windowGuard = await ChangeWindow.CheckAsync(_db, entry.Date, entry.CreatedAtUtc,
            $"{(entry.Kind == CashbookKind.Expense ? "expense" : "income")} {entry.Number}", "corrected", ct);
        if (windowGuard is not null) return windowGuard.Value;

        var to = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == input.FinancialAccountId, ct);
        if (to is null) return Error.Validation("Account not found.");
        var branchDrawGuard = await _branch.GuardDrawerAsync(to.Id, ct);
        if (branchDrawGuard is not null) return branchDrawGuard.Value;
        if (await _db.Accounts.AnyAsync(a => a.Id == to.LedgerAccountId && a.IsGroup, ct))
            return Error.Conflict("That account has group ledgers under it — pick one of those instead.");
        if (input.CategoryId is not null)
        {
            var category = await _db.CashbookCategories.AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == input.CategoryId, ct);
            if (category is null) return Error.Validation("Category not found.");
            if (!category.IsActive) return Error.Validation("That category is retired — pick another.");
            if (category.Kind != entry.Kind) return Error.Conflict("The category must match the entry kind.");
        }

        var reason = string.IsNullOrWhiteSpace(input.Reason) ? null : input.Reason.Trim();
        if (reason is not null && reason.Length > ReasonMax)
            return Error.Validation($"Keep the reason under {ReasonMax} characters.");
        var metaOnly = input.CategoryId == entry.CategoryId && input.Amount == entry.Amount
            && input.TaxAmount == entry.TaxAmount && input.FinancialAccountId == entry.FinancialAccountId;
        if (statusNow == DocumentStatus.Posted && !metaOnly)
            return Error.Conflict("This entry is posted to the books — cancel and redo is the way to change amounts or the account (the posted-entry editing screen is coming).");

        var account   = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == entry.FinancialAccountId, ct);
        if (account is null) return Error.Validation("The account this entry moved money through no longer exists.");
        to    = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == input.FinancialAccountId, ct);
        if (to is null) return Error.Validation("Account not found.");
        if (entry.Kind == CashbookKind.Expense && account.Type == FinancialAccountType.Bank && !to.IsLiability
            && to.Id != account.Id
            && (account.OpeningBalanceDate is null || entry.Date < account.OpeningBalanceDate.Value))
            return Error.Validation($"Bank accounts take expenses on or after their opening-balance date ({account.OpeningBalanceDate:d MMM yyyy}) — credit card purchases may be backdated.");

        decimal newTotal         = input.Amount + input.TaxAmount;
        if (statusNow == DocumentStatus.Posted)
        {
            var oldTotal = entry.Amount + entry.TaxAmount;
            var source   = entry.Kind == CashbookKind.Expense ? account : to;
            var target   = entry.Kind == CashbookKind.Expense ? to : account;
            if (source.Type != FinancialAccountType.CreditCard && source.CurrentBalance + oldTotal < newTotal)
                return Error.Validation($"{source.Name} only has {source.CurrentBalance + oldTotal:0.##} available, less than {newTotal:0.##}.");
            source.CurrentBalance += oldTotal - newTotal;
            target.CurrentBalance += newTotal - oldTotal;
            var postedRun = (await BusinessClock.TodayAsync(_db, ct)).Local;
            var postedBooksDate = await BooksLock.PostingDateAsync(_db, entry.BusinessId,
                entry.FinancialAccountId, today: postedRun);
            var who = BusinessPlatform.Application.Accounting.OperationCtx.Who();
            var reversed = await _journal.ReverseUntaggedAsync($"Cashbook {entry.Number}",
                entry.Date, postedBooksDate, $"Edited — {entry.Number}{(reason is null ? "" : " · " + reason)}"
                    + (who is null ? "" : " · by " + who), ct);
            if (reversed.IsFailure) return reversed.Error;
            var newLegs = entry.Kind == CashbookKind.Expense
                ? Tx([
                    Post(JournalSide.Debit, entry.LedgerAccountId, newTotal, $"Edited — {entry.Number}"),
                    Post(JournalSide.Credit, to.LedgerAccountId, newTotal, $"Edited — {entry.Number}")
                ])
                : Tx([
                    Post(JournalSide.Debit, to.LedgerAccountId, newTotal, $"Edited — {entry.Number}"),
                    Post(JournalSide.Credit, entry.LedgerAccountId, newTotal, $"Edited — {entry.Number}")
                ]);
            var reposted = await _journal.PostAsync(DocumentKind.Cashbook, entry.Number,
                entry.Date, newLegs, $"Edited — {entry.Number}", ct);
            if (reposted.IsFailure) return reposted.Error;
        }
        entry.CategoryId = input.CategoryId;
        entry.BeneficiaryId = input.BeneficiaryId;
        entry.Amount = input.Amount;
        entry.TaxAmount = input.TaxAmount;
        entry.FinancialAccountId = input.FinancialAccountId;
        entry.Note = input.Note;
        var save = await ConcurrencySafeSave.SaveGuardedAsync(_db,
            "Another user changed this entry while you were editing. Reload and try again.", ct);
        if (save.IsFailure) return BalanceRules.Ensure(save.Error);
        return await EntryDtoAsync(id, ct);
    }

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

    private async Task<(bool Allowed, CashbookKind? Scope)> ScopeKindAsync(CashbookKind? requested, CancellationToken ct)
    {
        var (expenses, income) = await AllowedKindsAsync(ct);
        if (requested is not null)
            return ((requested == CashbookKind.Expense && expenses) || (requested == CashbookKind.Income && income), requested);
        if (expenses && income) return (true, null);
        return expenses ? (true, CashbookKind.Expense) : income ? (true, CashbookKind.Income) : (false, null);
    }

    private async Task<(bool Expenses, bool Income)> AllowedKindsAsync(CancellationToken ct)
    {
        var e = await _entitlements.GetForUserAsync(_user.UserId, ct);
        if (!e.HasSubscription || !e.IsActiveAccess) return (true, true);
        return (e.Features.Contains("expenses"), e.Features.Contains("income"));
    }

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

    public async Task<Result<CashbookCategoryDto>> CreateCategoryAsync(string name, CashbookKind kind,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(name)) return Error.Validation("Category name is required.");
        var scope = await ScopeKindAsync(kind, ct);
        if (!scope.Allowed) return Error.Forbidden(KindNotOnPlan(kind));
        var defaultCode = kind == CashbookKind.Expense ? "6000" : "4900";
        var acct = await _db.Accounts
            .Where(a => a.Code == defaultCode).Select(a => (Guid?)a.Id)
            .FirstOrDefaultAsync(ct);
        var c = new CashbookCategory { Name = name.Trim(), Kind = kind, LedgerAccountId = acct, IsActive = true };
        _db.CashbookCategories.Add(c);
        await _db.SaveChangesAsync(ct);
        return Result.Success(new CashbookCategoryDto(c.Id, c.Name, c.Kind, c.IsActive));
    }

    private static string KindNotOnPlan(CashbookKind kind)
        => kind != CashbookKind.Expense ? "Other income is not included in your current plan." : "Expense tracking is not included in your current plan.";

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
        if (await _db.CashbookEntries.AnyAsync(e => e.CategoryId == id, ct))
            return Result.Failure(Error.Conflict("Category is in use by cashbook entries."));
        _db.CashbookCategories.Remove(c);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    public async Task<CashbookSummaryDto> SummaryAsync(CashbookKind? kind, CancellationToken ct)
    {
        var branch = (await _branch.GetAsync(ct)).FilterBranchId;

        var scope = await ScopeKindAsync(kind, ct);
        if (!scope.Allowed) return new CashbookSummaryDto(0, 0, 0);
        var q = _db.CashbookEntries.AsNoTracking()
            .Where(e => (branch == null || e.BranchId == branch) && e.Status != DocumentStatus.Cancelled);
        if (scope.Scope is { } scoped) q = q.Where(e => e.Kind == scoped);
        var count = await q.CountAsync(ct);
        var total = await q.SumAsync(e => (decimal?)(e.Amount), ct) ?? 0m;
        var tax = await q.SumAsync(e => (decimal?)(e.TaxAmount), ct) ?? 0m;
        return new CashbookSummaryDto(count, total, tax);
    }

    public async Task<PagedResult<CashbookEntryDto>> ListAsync(PageRequest page, CashbookKind? kind, CancellationToken ct)
    {
        var query = _db.CashbookEntries.AsNoTracking();
        var branch = (await _branch.GetAsync(ct)).FilterBranchId;
        if (branch != null) query = query.Where(e => e.BranchId == branch);
        var scope = await ScopeKindAsync(kind, ct);
        if (!scope.Allowed)
            return new PagedResult<CashbookEntryDto>([], 0, Math.Clamp(page.Page < 1 ? 1 : page.Page, 1, int.MaxValue), 20);
        if (scope.Scope is { } scoped)
        {
            query = query.Where(e => e.Kind == scoped);
        }

        var total = await query.CountAsync(ct);
        var safePage = page.Page < 1 ? 1 : page.Page;
        var pageSize = Math.Clamp(page.PageSize < 1 ? 20 : page.PageSize, 1, 100);
        var rows = await query.OrderByDescending(e => e.Date).ThenByDescending(e => e.CreatedAtUtc)
            .Skip((safePage - 1) * pageSize).Take(pageSize)
            .Join(_db.CashbookCategories, e => e.CategoryId, c => c.Id,
                (e, c) => new { e, CategoryName = c.Name }).ToListAsync(ct);
        return new PagedResult<CashbookEntryDto>(rows.Select(r => new CashbookEntryDto(r.e.Id, r.e.Number,
             r.e.Kind, r.e.CategoryId, r.CategoryName, r.e.FinancialAccountId,
             r.e.Date, r.e.Amount, r.e.TaxAmount, r.e.Note, r.e.Status, null, null,
            null, null, null)).ToList(), total, safePage, pageSize);
    }

    public async Task<Result<CashbookEntryDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var e = await _db.CashbookEntries.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (e is null) return Error.NotFound("Entry not found.");
        var denied = await _branch.GuardDocumentAsync(e.BranchId, ct);
        if (denied is not null) return denied.Value;
        var scope = await ScopeKindAsync(e.Kind, ct);
        if (!scope.Allowed) return Error.Forbidden(KindNotOnPlan(e.Kind));
        var catName = await _db.CashbookCategories.AsNoTracking()
            .Where(c => c.Id == e.CategoryId).Select(c => c.Name).FirstOrDefaultAsync(ct);
        return Result.Success(new CashbookEntryDto(e.Id, e.Number, e.Kind, e.CategoryId, catName ?? "", e.FinancialAccountId,
            e.Date, e.Amount, e.TaxAmount, e.Note, e.Status, null, null,
            null, null, null));
    }

    public Task<Result<CashbookEntryDto>> CreateAsync(CreateCashbookEntry input, CancellationToken ct)
        => UnitOfWork.InTransactionWithRaceRetryAsync(
            _db, token => CreateCoreAsync(input, token), ct, 3);

    private async Task<Result<CashbookEntryDto>> CreateCoreAsync(CreateCashbookEntry input, CancellationToken ct)
    {
        if (input.CategoryId is not null)
        {
            var category = await _db.CashbookCategories.AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == input.CategoryId, ct);
            if (category is null) return Error.Validation("Category not found.");
            if (!category.IsActive) return Error.Validation("That category is retired — pick another.");
            if (category.Kind != input.Kind) return Error.Conflict("The category must match the entry kind.");
        }

        var account = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == input.FinancialAccountId, ct);
        if (account is null) return Error.Validation("Account not found.");
        if (await _db.Accounts.AnyAsync(a => a.Id == account.LedgerAccountId && a.IsGroup, ct))
            return Error.Conflict("That account has group ledgers under it — pick one of those instead.");
        var beneficiary = await CounterpartyResolver.ResolveAsync(_db, input.CustomerId, input.BeneficiaryId,
            input.Kind == CashbookKind.Expense ? BusinessPlatform.Application.Customers.CounterpartyNature.PaidTo
                : BusinessPlatform.Application.Customers.CounterpartyNature.ReceivedFrom, ct);
        if (beneficiary is not null) return Error.Validation(beneficiary);
        var total = input.Amount + input.TaxAmount;
        if (input.Kind == CashbookKind.Expense && account.Type == FinancialAccountType.Bank)
        {
            if (account.OpeningBalanceDate is null)
                return Error.Conflict("Set this account's opening-balance date before posting expenses — otherwise they would land in the opening balance.");
            if (input.Date < account.OpeningBalanceDate.Value)
                return Error.Validation($"Bank accounts take expenses on or after their opening-balance date ({account.OpeningBalanceDate:d MMM yyyy}) — credit card purchases may be backdated.");
        }
        var balanceDate = (await BusinessClock.TodayAsync(_db, ct)).Local;
        var bookBalance = await BalanceRules.GuardForwardAsync(_db, account, input.Kind == CashbookKind.Income, total, input.Date, balanceDate, "This account", ct);
        if (bookBalance is not null) return bookBalance.Value;
        string number;
        var reserved = await _numbering.TryReserveAsync("cashbook", null, DateTime.UtcNow, ct);
        if (reserved.IsFailure) return reserved.Error;
        number = reserved.Value!;
        var e = new CashbookEntry
        {
            Number = number,
            Kind = input.Kind,
            CategoryId = input.CategoryId,
            BeneficiaryId = input.BeneficiaryId,
            FinancialAccountId = input.FinancialAccountId,
            Date = input.Date,
            Amount = input.Amount,
            TaxAmount = input.TaxAmount,
            Note = input.Note,
            Status = DocumentStatus.Draft
        };
        _db.CashbookEntries.Add(e);
        var capitalProject = await _capital.ProjectFundingAsync(CapitalSource.Cashbook,
            BusinessPlatform.Application.Capital.CapitalType.LeadPartner, e.Date, input.Amount,
            input.FundingLedgerId, $"Lead partner — {e.Number}", DocumentKind.Cashbook, e.Number ?? "", ct);
        if (capitalProject.IsFailure) return BalanceRules.Ensure(capitalProject.Error);
        account.CurrentBalance += input.Kind == CashbookKind.Expense ? -total : total;
        await _db.SaveChangesAsync(ct);
        return await EntryDtoAsync(e.Id, ct);
    }

    public Task<Result<CashbookEntryDto>> CancelAsync(Guid id, string? reason, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, token => CancelCoreAsync(id, reason, token), ct);

    private async Task<Result<CashbookEntryDto>> CancelCoreAsync(Guid id, string? reason, CancellationToken ct)
    {
        reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        if (reason is not null && reason.Length > ReasonMax)
            return Error.Validation($"Keep the reason under {ReasonMax} characters.");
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
            if (total > account.CurrentBalance + 0.0005m)
                return Error.Validation($"{account.Name} only holds {account.CurrentBalance:0.##}, less than this income of {total:0.##}. " +
                    "Count the drawer or move money back into it first.");
        }
        account.CurrentBalance += isExpense ? total : -total;
        var issueDate = (await BusinessClock.TodayAsync(_db, ct)).Local;
        var booksDate = await BooksLock.CancelDateAsync(_db, entry.BusinessId, entry.FinancialAccountId,
            entry.Date, entry.CreatedAtUtc, issueDate, ct);
        var tag = $"Cancelled {what} {entry.Number}{(reason is null ? "" : " — " + reason)}";
        if (tag.Length > 256) tag = tag[..256];
        _branch.PostingBranchId = entry.BranchId;
        var reversed = await _journal.ReverseUntaggedAsync($"Cashbook {entry.Number}", entry.Date, booksDate, tag, ct);
        if (reversed.IsFailure) return reversed.Error;
        entry.Status = DocumentStatus.Cancelled;
        if (reason is not null)
        {
            var note = string.IsNullOrWhiteSpace(entry.Note) ? $"Cancelled: {reason}" : $"{entry.Note} · Cancelled: {reason}";
            entry.Note = note.Length > 256 ? note[..256] : note;
        }
        var save = await ConcurrencySafeSave.SaveGuardedAsync(_db,
            "This entry or its account changed while saving. Open it again and retry.", ct);
        if (save.IsFailure) return save.Error;
        var catName = await _db.CashbookCategories.AsNoTracking()
            .Where(c => c.Id == entry.CategoryId).Select(c => c.Name).FirstOrDefaultAsync(ct);
        return Result.Success(new CashbookEntryDto(entry.Id, entry.Number, entry.Kind, entry.CategoryId, catName ?? "", entry.FinancialAccountId,
            entry.Date, entry.Amount, entry.TaxAmount, entry.Note, entry.Status, null, null,
            null, null, null));
    }
}
