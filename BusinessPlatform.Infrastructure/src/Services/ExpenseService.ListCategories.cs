/*
 * Reads cashbook categories as DTOs sorted by name, after ScopeKindAsync decides whether the
 * caller may list any and which kind to filter by; a refusal yields an empty list rather than an
 * error.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Operations;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ExpenseService : IExpenseService
{
    public async Task<IReadOnlyList<CashbookCategoryDto>> ListCategoriesAsync(CashbookKind? kind = null, CancellationToken ct = default)
    {
        var (ok, scopedKind) = await ScopeKindAsync(kind, ct);
        if (!ok)
            return Array.Empty<CashbookCategoryDto>();
        var query = _db.CashbookCategories.AsNoTracking();
        // A null scoped kind leaves the query unfiltered, so categories of every kind are
        // returned.
        if (scopedKind is { } actorKind)
            query = query.Where(c => (int)c.Kind == (int)actorKind);
        return await query.OrderBy(c => c.Name)
            .Select(c => new CashbookCategoryDto(c.Id, c.Name, c.Kind, c.IsActive))
            .ToListAsync(ct);
    }
}
