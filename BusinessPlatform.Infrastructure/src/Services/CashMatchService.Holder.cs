using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class CashMatchService : ICashMatchService
{
    /// <summary>
    /// Who currently holds a cash account. When per-user drawers are on, this is the user the
    /// drawer setting maps the account to. Otherwise it is the employee on the most recent van
    /// trip that used the account. Non-cash accounts have no holder.
    /// </summary>
    private async Task<Holder> HolderAsync(FinancialAccount acc, CancellationToken ct)
    {
        if (acc.Type != FinancialAccountType.Cash)
            return new Holder(null, null, null);

        var settings = await _db.BusinessSettings.AsNoTracking()
            .Where(s => s.Key == "cash.perUserDrawers" || s.Key == "cash.userDrawers")
            .Select(s => new { s.Key, s.Value })
            .ToListAsync(ct);

        // Only a value of "true", in any letter case, turns per-user drawers on. A missing row or
        // any other value skips the drawer lookup.
        if (string.Equals(settings.FirstOrDefault(r => r.Key == "cash.perUserDrawers")?.Value, "true", StringComparison.OrdinalIgnoreCase))
        {
            // The first user whose drawer maps to this account wins. The cast to Guid? makes "no
            // match" come back as null rather than Guid.Empty.
            var drawerUserId = BranchAccess.ParseUserDrawers(settings.FirstOrDefault(r => r.Key == "cash.userDrawers")?.Value)
                .Where(kv => kv.Value == acc.Id)
                .Select(kv => (Guid?)kv.Key)
                .FirstOrDefault();
            if (drawerUserId is { } userId)
            {
                var names = await _users.GetDisplayNamesAsync([userId], ct);
                // The name is null when the user has no display name entry.
                return new Holder(userId, null, names.GetValueOrDefault(userId));
            }
        }

        // When per-user drawers are off, or no user maps to this account, the holder falls back to
        // the latest van trip that used it.
        var trip = await _db.VanTrips.AsNoTracking()
            .Where(t => t.CashAccountId == acc.Id)
            .OrderByDescending(t => t.CreatedAtUtc)
            .Select(t => new { t.VanWarehouseId, t.EmployeeId })
            .FirstOrDefaultAsync(ct);
        // A cash account no trip has used has no holder.
        if (trip is null)
            return new Holder(null, null, null);

        var employeeName = await _db.Employees.AsNoTracking()
            .Where(e => e.Id == trip.EmployeeId)
            .Select(e => e.FullName)
            .FirstOrDefaultAsync(ct);
        return new Holder(null, trip.VanWarehouseId, employeeName);
    }
}
