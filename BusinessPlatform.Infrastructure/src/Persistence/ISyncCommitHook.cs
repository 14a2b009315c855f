using System.Data.Common;

namespace BusinessPlatform.Infrastructure.Persistence;

/// <summary>
/// Commit hook — receives the transaction being committed, so implementations
/// can write rows on the same connection in the same transaction.
/// </summary>
public interface ISyncCommitHook
{
    /// <summary>
    /// Rows written here on the transaction's connection commit or roll back together with the rest
    /// of that transaction.
    /// </summary>
    Task OnCommittingAsync(DbTransaction transaction, CancellationToken ct);
}
