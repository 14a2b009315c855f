using BusinessPlatform.Application.Common;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Salesperson attribution rule for sales order creation:
///   1. explicit SalesPersonEmployeeId given → validate it's an active
///      Employee row, use it;
///   2. else → caller's Employee row if one is linked
///      (Employees.AegisUserId) and active;
///   3. else → null (nullable — not every SO has a resolvable salesperson).
/// </summary>
internal static class SalesPersonResolver
{
    public static async Task<Result<Guid?>> ResolveAsync(AppDbContext db, Guid? explicitEmployeeId, Guid currentUserId, CancellationToken ct)
    {
        // An explicit id, when present and non-empty, decides the outcome alone: an unknown or
        // inactive employee is a validation error, never a fallback to the caller.
        if (explicitEmployeeId is { } chosen && chosen != Guid.Empty)
        {
            var exists = await db.Employees.AsNoTracking().AnyAsync(e => e.Id == chosen && e.IsActive, ct);
            return exists
                ? Result.Success<Guid?>(chosen)
                : Error.Validation("Salesperson not found, or no longer active.");
        }

        // Without a current user there is no Employee link to match, so the result is success with
        // no salesperson.
        if (currentUserId == Guid.Empty) return Result.Success<Guid?>(null);

        // Success with null when no active linked Employee exists; with several matches, whichever
        // row comes back first is used.
        return Result.Success<Guid?>(await db.Employees.AsNoTracking()
            .Where(e => e.AegisUserId == currentUserId && e.IsActive)
            .Select(e => (Guid?)e.Id)
            .FirstOrDefaultAsync(ct));
    }
}
