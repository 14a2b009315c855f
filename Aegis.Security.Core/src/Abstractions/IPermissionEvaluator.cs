/*
 * Declares lookup of a user's effective permissions, either as a PermissionSet or as plain
 * strings, along with per-user and global invalidation and an index that maps each permission
 * string to an int.
 */
using Aegis.Security.Core.Models;

namespace Aegis.Security.Core.Abstractions;

public interface IPermissionEvaluator
{
    Task<PermissionSet> GetEffectiveAsync(Guid userId, CancellationToken ct = default);
    Task<IReadOnlySet<string>> GetEffectiveStringsAsync(Guid userId, CancellationToken ct = default);
    Task InvalidateAsync(Guid userId, CancellationToken ct = default);
    Task InvalidateAllAsync(CancellationToken ct = default);
    Task<IReadOnlyDictionary<string, int>> GetPermissionIndexAsync(CancellationToken ct = default);
}
