namespace BusinessPlatform.Infrastructure.Persistence;

using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

/// <summary>
/// While a sync commit hook is active, every save runs inside a transaction.
/// Outside sync the hook is null and this returns the captured result untouched.
/// </summary>
public sealed class SyncSaveChangesInterceptor : SaveChangesInterceptor
{
    /// <summary>
    /// Returns the incoming result untouched and only switches the context's transaction behavior
    /// first.
    /// </summary>
    public override InterceptionResult<int> SavingChanges(
        DbContextEventData eventData, InterceptionResult<int> result)
    {
        Force(eventData.Context);
        return result;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        Force(eventData.Context);
        return ValueTask.FromResult(result);
    }

    private static void Force(DbContext? context)
    {
        if (SyncCommitHooks.Current is not null && context is not null)
        {
            // Set on the context itself, so the setting remains after the hook scope ends.
            context.Database.AutoTransactionBehavior = AutoTransactionBehavior.Always;
        }
    }
}
