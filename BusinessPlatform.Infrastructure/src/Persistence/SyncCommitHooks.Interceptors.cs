/*
 * Ties the current sync hook to database commits. When a hook is current, the command interceptor
 * gives a non-query command that has no transaction one of its own and records it per command.
 * After the command succeeds it runs the hook on that transaction and commits; if the command
 * fails or is canceled it rolls back. The transaction interceptor runs the hook just before an
 * existing transaction commits, so in both paths the hook's work shares the commit.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace BusinessPlatform.Infrastructure.Persistence;

/// <summary>
/// 同期フックが有効なとき、トランザクション外で実行される非クエリコマンドにトランザクションを開いて紐付ける。
/// <para>
/// 実行後にフックをそのトランザクション上で走らせてからコミットし、失敗・キャンセル時はロールバックする。
/// 開始時点でコマンドにトランザクションが無かったときだけ開くので、既存のトランザクションには関与しない。
/// </para>
/// </summary>
public sealed class SyncUntransactedWriteInterceptor : DbCommandInterceptor
{
    /// <summary>コマンドごとに開いたトランザクションを追跡する。</summary>
    private static readonly ConditionalWeakTable<DbCommand, DbTransaction> Opened = new();

    public override InterceptionResult<int> NonQueryExecuting(
        DbCommand command, CommandEventData eventData, InterceptionResult<int> result)
    {
        // A transaction is opened only when a hook is current, the command has no transaction and
        // it has a connection. Commands already inside a caller's transaction pass through
        // untouched.
        if (SyncCommitHooks.Current is not null && command.Transaction is null
            && command.Connection is { } conn)
        {
            var tx = conn.BeginTransaction();
            command.Transaction = tx;
            // The weak table does not keep the command alive, and AddOrUpdate replaces any entry
            // left for the same command object.
            Opened.AddOrUpdate(command, tx);
        }
        return result;
    }

    public override async ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(
        DbCommand command,
        CommandEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        if (SyncCommitHooks.Current is not null && command.Transaction is null
            && command.Connection is { } conn)
        {
            var tx = await conn.BeginTransactionAsync(cancellationToken);
            command.Transaction = tx;
            Opened.AddOrUpdate(command, tx);
        }
        return result;
    }

    public override int NonQueryExecuted(
        DbCommand command, CommandExecutedEventData eventData, int result)
    {
        if (Take(command) is { } tx)
        {
            try
            {
                // The synchronous path blocks on the async hook with CancellationToken.None. If
                // the hook throws, Commit is skipped and the finally block disposes the
                // transaction uncommitted.
                SyncCommitHooks.Current?.OnCommittingAsync(tx, CancellationToken.None)
                    .GetAwaiter().GetResult();
                tx.Commit();
            }
            finally { tx.Dispose(); }
        }
        return result;
    }

    public override async ValueTask<int> NonQueryExecutedAsync(
        DbCommand command, CommandExecutedEventData eventData, int result,
        CancellationToken cancellationToken = default)
    {
        // Same order as the synchronous path: the hook runs first on the opened transaction, then
        // the commit, and disposal happens even when either step throws.
        if (Take(command) is { } tx)
        {
            try
            {
                if (SyncCommitHooks.Current is { } hook)
                { await hook.OnCommittingAsync(tx, cancellationToken); }
                await tx.CommitAsync(cancellationToken);
            }
            finally { await tx.DisposeAsync(); }
        }
        return result;
    }

    public override void CommandFailed(DbCommand command, CommandErrorEventData eventData)
        => Rollback(command);

    public override Task CommandFailedAsync(DbCommand command, CommandErrorEventData eventData,
        CancellationToken cancellationToken = default)
    {
        Rollback(command);
        return Task.CompletedTask;
    }

    public override void CommandCanceled(DbCommand command, CommandEndEventData eventData)
        => Rollback(command);

    public override Task CommandCanceledAsync(DbCommand command, CommandEndEventData eventData,
        CancellationToken cancellationToken = default)
    {
        Rollback(command);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Removing the entry and clearing command.Transaction hands out each opened transaction once,
    /// so a second Take returns null. A reused command then starts its next execution with no
    /// transaction and gets a fresh one.
    /// </summary>
    private static DbTransaction? Take(DbCommand command)
    {
        if (!Opened.TryGetValue(command, out var tx)) { return null; }
        Opened.Remove(command);
        // コマンドからトランザクションを切り離す。
        command.Transaction = null;
        return tx;
    }

    /// <summary>失敗経路: 開いたトランザクションをロールバックする。
    /// ロールバック自体が InvalidOperationException で失敗しても握りつぶす。</summary>
    private static void Rollback(DbCommand command)
    {
        // Returns early when this class opened no transaction for the command, leaving failures in
        // caller-managed transactions to their owner.
        if (Take(command) is not { } tx) { return; }
        try { tx.Rollback(); }
        catch (InvalidOperationException) { }
        finally { tx.Dispose(); }
    }
}

/// <summary>
/// トランザクションのコミット直前に、現在有効な同期フックを同じトランザクション上で実行する。
/// </summary>
public sealed class SyncTransactionInterceptor : DbTransactionInterceptor
{
    public override InterceptionResult TransactionCommitting(
        DbTransaction transaction, TransactionEventData eventData, InterceptionResult result)
    {
        // Runs for each commit passing through this interceptor while a hook is current; if the
        // hook throws, the exception surfaces before the commit happens.
        SyncCommitHooks.Current?.OnCommittingAsync(transaction, CancellationToken.None)
            .GetAwaiter().GetResult();
        return result;
    }

    public override async ValueTask<InterceptionResult> TransactionCommittingAsync(
        DbTransaction transaction, TransactionEventData eventData, InterceptionResult result,
        CancellationToken cancellationToken = default)
    {
        if (SyncCommitHooks.Current is { } hook)
        {
            await hook.OnCommittingAsync(transaction, cancellationToken);
        }
        return result;
    }
}
