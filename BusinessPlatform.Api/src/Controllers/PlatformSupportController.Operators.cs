using BusinessPlatform.Application.Security;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Controllers;

public sealed partial class PlatformSupportController
{
    /// <summary>
    /// The accounts among <paramref name="userIds"/> that are platform operators, by the same
    /// test support sessions apply (<see cref="PlatformPermissions.IsOperatorAccount"/>): their
    /// role names and effective permissions. Operators are never offered as support targets.
    /// </summary>
    private async Task<HashSet<Guid>> OperatorUserIdsAsync(IReadOnlyCollection<Guid> userIds, CancellationToken ct)
    {
        var roleRows = await _aegis.UserRoles.AsNoTracking()
            .Where(ur => userIds.Contains(ur.UserId))
            .Join(_aegis.Roles.AsNoTracking(), ur => ur.RoleId, r => r.Id, (ur, r) => new { ur.UserId, r.Name })
            .ToListAsync(ct);
        var rolesByUser = roleRows
            .Where(x => !string.IsNullOrEmpty(x.Name))
            .ToLookup(x => x.UserId, x => x.Name);

        var operators = new HashSet<Guid>();
        foreach (var id in userIds)
        {
            var permissions = await _permissions.GetEffectiveStringsAsync(id, ct);
            if (PlatformPermissions.IsOperatorAccount(rolesByUser[id], permissions))
                operators.Add(id);
        }
        return operators;
    }
}
