/*
 * Loads one cashbook entry by id within the caller's branch scope, adds its category name,
 * resolves the entries it replaces or is replaced by, and returns it as a DTO. Access is checked
 * in two stages: the branch filter makes other branches' entries look not found, and a later kind
 * check turns a found entry into forbidden.
 */
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Operations;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ExpenseService : IExpenseService
{
    public async Task<Result<CashbookEntryDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var access = await _branch.GetAsync(ct);
        var branchFilter = access.FilterBranchId;   // null = all branches
        // The inner join on category means an entry without a matching category row also ends as
        // NotFound.
        var row = await _db.CashbookEntries.AsNoTracking()
            .Where(e => e.Id == id && (branchFilter == null || e.BranchId == branchFilter))
            .Join(_db.CashbookCategories.AsNoTracking(), e => e.CategoryId, c => c.Id,
                (e, c) => new
                {
                    e.Id, e.Number, e.Kind, e.CategoryId, CategoryName = c.Name, e.FinancialAccountId, e.Date, e.Amount, e.TaxAmount, e.Note, e.Status,
                    e.ReplacesEntryId, e.ReplacedByEntryId, e.CorrectedAtUtc, e.PartyId,
                })
            .FirstOrDefaultAsync(ct);

        if (row is null) return Error.NotFound("Entry not found.");

        // Both replacement ids go into one lookup, then each is read back with links.Of.
        var links = await DocumentLinks.ForCashbookAsync(_db, [row.ReplacesEntryId, row.ReplacedByEntryId], ct);
        var dto = new CashbookEntryDto(row.Id, row.Number, row.Kind, row.CategoryId, row.CategoryName, row.FinancialAccountId, row.Date, row.Amount, row.TaxAmount, row.Note, row.Status,
            links.Of(row.ReplacesEntryId), links.Of(row.ReplacedByEntryId), row.CorrectedAtUtc, row.PartyId, null);

        // This runs only after the entry is found, so a kind outside scope yields Forbidden rather
        // than NotFound.
        var (kindOk, _) = await ScopeKindAsync(dto.Kind, ct);
        return !kindOk ? Error.Forbidden(KindNotOnPlan(dto.Kind)) : Result.Success(dto);
    }
}
