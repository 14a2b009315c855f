/*
 * Combines two commit hooks into one, so both act on the same transaction.
 */
namespace BusinessPlatform.Infrastructure.Persistence;

using System.Data.Common;

/// <summary>
/// Chains two hooks.
/// </summary>
public sealed class CompositeCommitHook(ISyncCommitHook first, ISyncCommitHook second)
    : ISyncCommitHook
{
    public async Task OnCommittingAsync(DbTransaction transaction, CancellationToken ct)
    {
        await first.OnCommittingAsync(transaction, ct);
        // The second hook runs only after the first finishes and is skipped if the first throws.
        await second.OnCommittingAsync(transaction, ct);
    }
}
