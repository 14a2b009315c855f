using BusinessPlatform.Application.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace BusinessPlatform.Infrastructure.Persistence;

public static class UnitOfWork
{
    /// <summary>文書ごとのトランザクションスコープのアドバイザリロックを取り、
    /// 同一文書への並行処理を直列化する。</summary>
    public static Task LockDocumentAsync(this AppDbContext db, string kind, Guid id, CancellationToken ct)
        => db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT pg_advisory_xact_lock(hashtextextended({kind + ':' + id.ToString("N")}, 0))", ct);

    /// <summary>
    /// <see cref="InTransactionAsync{T}"/> で作業を実行し、競合(Conflict の失敗結果または同時実行例外)のときは
    /// 変更追跡をクリアして短い待機の後に再試行する。既存トランザクション内ではそのまま実行する。
    /// </summary>
    public static async Task<T> InTransactionWithRaceRetryAsync<T>(
        this AppDbContext db, Func<CancellationToken, Task<T>> work, CancellationToken ct,
        int attempts = 3) where T : Result
    {
        if (db.Database.CurrentTransaction is not null) { return await work(ct); }

        var attempt = 1;
        while (true)
        {
            try
            {
                var result = await db.InTransactionAsync(work, ct);
                if (result.IsFailure && result.Error.Kind == ErrorKind.Conflict && attempt < attempts)
                {
                    db.ChangeTracker.Clear();
                    db.ResetUnitOfWorkState();
                    await Task.Delay(Random.Shared.Next(10, 40) * attempt, ct);
                    attempt++;
                    continue;
                }
                return result;
            }
            catch (DbUpdateConcurrencyException) when (attempt < attempts)
            {
                db.ChangeTracker.Clear();
                db.ResetUnitOfWorkState();
                await Task.Delay(Random.Shared.Next(10, 40) * attempt, ct);
                attempt++;
            }
        }
    }

    /// <summary>
    /// 実行ストラテジの下で作業を1つのトランザクションで実行する。失敗結果ならロールバックし、
    /// そうでなければコミット前処理と保存の後にコミットする。既存トランザクション内ではそのまま実行する。
    /// </summary>
    public static async Task<T> InTransactionAsync<T>(this AppDbContext db, Func<CancellationToken, Task<T>> work, CancellationToken ct)
    {
        if (db.Database.CurrentTransaction is not null) { return await work(ct); }

        var attempt = 0;
        var strategy = db.Database.CreateExecutionStrategy();
        return await strategy.ExecuteAsync(async () =>
        {
            if (attempt++ > 0)
            {
                db.ChangeTracker.Clear();
                db.ResetUnitOfWorkState();
            }

            await using var tx = await db.Database.BeginTransactionAsync(ct);
            try
            {
                var result = await work(ct);
                if (result is Result failed && failed.IsFailure)
                {
                    await tx.RollbackAsync(ct);
                    db.ResetUnitOfWorkState();
                    db.ChangeTracker.Clear();
                }
                else
                {
                    if (db.HasBeforeCommit)
                    { await db.RunBeforeCommitAsync(ct); }
                    await db.SaveChangesAsync(ct);
                    await tx.CommitAsync(ct);
                }
                return result;
            }
            catch
            {
                db.ResetUnitOfWorkState();
                db.ChangeTracker.Clear();
                throw;
            }
        });
    }
}
