/*
 * Makes an operation replay its recorded outcome when a client repeats a request key. A call with
 * a key first takes a document lock on that key through UnitOfWork, then looks for a record. On a
 * hit it returns the stored result; on a miss it runs the work. Only a successful result is saved,
 * so a failed attempt leaves no record and a retry runs again. A null key skips all of this.
 */
namespace BusinessPlatform.Infrastructure.Persistence;

using System.Text.Json;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Common;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Client-supplied request keys as server-side dedup records. A retry with the
/// same key returns the recorded outcome instead of acting again.
/// </summary>
public static class Idempotency
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reads, and the same options serve both
    /// writing and reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task<Result<T>> IdempotentAsync<T>(
        this AppDbContext db, Guid? key, string operation,
        Func<CancellationToken, Task<Result<T>>> work, CancellationToken ct)
    {
        if (key is null)
        {
            return await work(ct);
        }

        var existing = await LockAndFindAsync(db, key.Value, ct);
        if (existing is not null)
        {
            // A key reused under a different operation name is a conflict. Otherwise the stored
            // JSON is deserialized, and a missing payload is read as JSON null.
            return existing.Operation != operation
                ? Error.Conflict(ReusedKey)
                : Result.Success(JsonSerializer.Deserialize<T>(existing.ResponseJson ?? "null", Json)!);
        }

        var result = await work(ct);
        if (result.IsSuccess)
        {
            await RecordAsync(db, key.Value, operation, JsonSerializer.Serialize(result.Value, Json), ct);
        }
        return result;
    }

    public static async Task<Result> IdempotentAsync(
        this AppDbContext db, Guid? key, string operation,
        Func<CancellationToken, Task<Result>> work, CancellationToken ct)
    {
        if (key is null)
        {
            return await work(ct);
        }

        var existing = await LockAndFindAsync(db, key.Value, ct);
        if (existing is not null)
        {
            return existing.Operation == operation
                ? Result.Success()
                : Result.Failure(Error.Conflict(ReusedKey));
        }

        var result = await work(ct);
        if (result.IsSuccess)
        {
            await RecordAsync(db, key.Value, operation, null, ct);
        }
        return result;
    }

    private static async Task<IdempotencyRecord?> LockAndFindAsync(AppDbContext db, Guid key, CancellationToken ct)
    {
        await UnitOfWork.LockDocumentAsync(db, "idempotency", key, ct);
        return await db.IdempotencyRecords.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Key == key, ct);
    }

    private static async Task RecordAsync(AppDbContext db, Guid key, string operation, string? json, CancellationToken ct)
    {
        db.IdempotencyRecords.Add(new IdempotencyRecord { Key = key, Operation = operation, ResponseJson = json });
        // SaveChangesAsync also writes any other changes still tracked on this context, not only
        // the new record.
        await db.SaveChangesAsync(ct);
    }

    private const string ReusedKey = "This request key was already used for a different action.";
}
