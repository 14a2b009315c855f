using Aegis.Security.Core.Abstractions;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Api.Security;

/// <summary>
/// Permission checker backed by the Aegis permission evaluator. The
/// actual database / cache query happens inside Aegis (see
/// PermissionEvaluator); this adapter adds the "is the user even
/// signed in?" guard that every callsite would otherwise repeat.
/// </summary>
public sealed class AegisUserPermissions(
    ICurrentUser user,
    IPermissionEvaluator permissions) : IUserPermissions
{
    /// <summary>
    /// Returns true only when the user is signed in and the exact permission string is among their
    /// effective permissions. The match is whatever Contains on the evaluator's collection does.
    /// </summary>
    public async Task<bool> HasAsync(string permission, CancellationToken ct)
    {
        // Anonymous callers are refused before the evaluator runs, so it never gets the user id of
        // a caller who isn't signed in.
        if (!user.IsAuthenticated) return false;
        var perms = await permissions.GetEffectiveStringsAsync(user.UserId, ct);
        return perms.Contains(permission);
    }
}
