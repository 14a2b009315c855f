/*
 * Both commit hooks, synchronous and asynchronous, run the same check before deferring to the base
 * interceptor, so a throw from it stops the commit from reaching the database.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace BusinessPlatform.Infrastructure.Persistence.Interceptors;

/// <summary>
/// Refuses to commit a transaction while <c>AppDbContext.PendingStockSettlements</c> still holds an entry,
/// that is while stock was settled but its settlement voucher was not posted.
/// </summary>
public sealed class StockSettlementGuardInterceptor : DbTransactionInterceptor
{
    public override InterceptionResult TransactionCommitting(DbTransaction transaction,
        TransactionEventData eventData, InterceptionResult result)
    {
        Guard(eventData.Context);
        return base.TransactionCommitting(transaction, eventData, result);
    }

    public override ValueTask<InterceptionResult> TransactionCommittingAsync(DbTransaction transaction,
        TransactionEventData eventData, InterceptionResult result, CancellationToken cancellationToken = default)
    {
        Guard(eventData.Context);
        return base.TransactionCommittingAsync(transaction, eventData, result, cancellationToken);
    }

    private static void Guard(DbContext? context)
    {
        // Any other context type is passed through unchecked, and so is a null context, since null
        // fails the type pattern.
        if (context is not AppDbContext app) return;
        // Zero pending entries is the only state in which an AppDbContext may commit.
        if (app.PendingStockSettlements.Count == 0) return;
        // The exception leaves the commit call, so the commit is not carried out.
        throw new InvalidOperationException(
            "Stock was settled but the settlement voucher was not posted — the transaction was not committed.");
    }
}
