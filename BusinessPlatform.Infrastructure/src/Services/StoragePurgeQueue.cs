using System.Text.Json;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Domain.Audit;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Durable blob cleanup: enqueues Storage.Purge OutboxMessages in the caller's DB
/// transaction, so the DeleteSet row and its cleanup job commit/roll back together.
/// Touches NO object storage here.
/// </summary>
public sealed class StoragePurgeQueue : IStoragePurgeQueue
{
    public const string JobType = "Storage.Purge";
    private const int KeysPerJob = 500;

    private readonly AppDbContext _db;

    public StoragePurgeQueue(AppDbContext db) => _db = db;

    public void EnqueuePrefix(string prefix, Guid? businessId, string reason)
    {
        // A blank prefix is ignored instead of queued, so an empty prefix can never reach the
        // purge job.
        if (string.IsNullOrWhiteSpace(prefix)) return;
        Add(new StoragePurgePayload(prefix.Trim(), null, reason), businessId);
    }

    public void EnqueueKeys(IEnumerable<string> keys, Guid? businessId, string reason)
    {
        // Blank and whitespace-only keys are dropped and duplicates removed before chunking. Each
        // chunk of up to 500 keys becomes its own job, so 1,200 keys give jobs of 500, 500 and
        // 200. An empty or all-blank sequence enqueues nothing.
        foreach (var chunk in keys.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct().Chunk(KeysPerJob))
            Add(new StoragePurgePayload(null, chunk, reason), businessId);
    }

    /// <summary>
    /// Only stages the row on the context. Nothing is written until the caller saves, which keeps
    /// the job inside the caller's transaction.
    /// </summary>
    private void Add(StoragePurgePayload payload, Guid? businessId) => _db.OutboxMessages.Add(new OutboxMessage
    {
        BusinessId = businessId,
        Type = JobType,
        Payload = JsonSerializer.Serialize(payload),
        OccurredAtUtc = DateTimeOffset.UtcNow,
    });
}

/// <summary>Storage.Purge payload. Exactly one of Prefix / Keys is set.</summary>
public sealed record StoragePurgePayload(string? Prefix, string[]? Keys, string Reason);
