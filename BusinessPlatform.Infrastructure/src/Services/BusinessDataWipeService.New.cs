/*
 * Loads a business by id for the owner-checked preview and wipe, bypassing query filters but
 * skipping soft-deleted rows.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class BusinessDataWipeService
{
    /// <summary>
    /// Null for a missing or soft-deleted row, which the callers turn into NotFound.
    /// </summary>
    private Task<Business?> FindAsync(Guid businessId, CancellationToken ct)
        => _db.Businesses.IgnoreQueryFilters().FirstOrDefaultAsync(b => b.Id == businessId && !b.IsDeleted, ct);
}
