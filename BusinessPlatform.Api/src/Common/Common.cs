/*
 * Runs three separate pieces of API plumbing. A hosted loop waits 90 seconds and then, once a
 * minute, claims due storage-purge rows from the outbox table in batches. It deletes the objects
 * each row names and records success, or the failure with a backoff time, back on that row. An
 * in-memory guard tracks sliding windows of send calls per user, reserved SMS counts per owner,
 * and a set of in-flight keys; its counts cover only what passes through that instance.
 * Controllers derived from the tenant base pass through the membership filter and then a
 * subscription filter before the action runs.
 */
using System.Text.Json;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using Npgsql;
using NpgsqlTypes;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// The database context and storage service are resolved from a new scope on each drain, because a
/// hosted service is a singleton and cannot hold scoped services.
/// </summary>
public sealed class StoragePurgeHostedService(
    IServiceScopeFactory scopes,
    ILogger<StoragePurgeHostedService> log) : BackgroundService
{
    /// <summary>
    /// Cancellation during this first delay ends the service before any drain runs.
    /// </summary>
    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
    private const int BatchSize = 10;
    /// <summary>
    /// Each drain runs at most 20 rounds of 10 jobs, so it handles up to 200 jobs; anything left
    /// waits for the next tick.
    /// </summary>
    private const int MaxRoundsPerTick = 20;
    /// <summary>
    /// Attempts is incremented when a row is claimed, and the claim query skips rows that have
    /// reached 6, so the sixth failed run is the last.
    /// </summary>
    private const int MaxAttempts = 6;
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(InitialDelay, ct);
        }
        catch (OperationCanceledException)
        { /* shutting down */
            return;
        }
        // The do-while drains once straight after the delay, then once per tick; a cancelled wait
        // throws out of the loop and ends the service.
        using var timer = new PeriodicTimer(Interval);
        do
        {
            try
            {
                await DrainAsync(ct);
                // One tick wedged on a long purge must never kill the host; the next run drains.
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of the host token stops the loop; any other cancellation falls
                // to the general handler below and is logged.
                break;
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Storage purge drain failed; next run in {Interval}.", Interval);
            }
        }
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
    }

    /// <summary>Claims and runs up to <see cref="MaxRoundsPerTick"/> batches in one invocation. Queued
    /// purges must execute without a request arriving: with no further events the old single-shot
    /// design stopped at one batch and left the rest of the queue stuck.</summary>
    internal async Task DrainAsync(CancellationToken ct)
    {
        // One scope, and therefore one context, serves every round of this drain and is disposed
        // when the drain returns.
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var storage = scope.ServiceProvider.GetRequiredService<BusinessPlatform.Storage.IStorageService>();

        for (var round = 0; round < MaxRoundsPerTick && !ct.IsCancellationRequested; round++)
        {
            var claimed = await ClaimAsync(db, ct);
            // An empty claim ends the drain early; for example, 23 due jobs are taken as 10, 10
            // and 3, and the fourth round finds none.
            if (claimed.Count == 0)
                break;

            foreach (var job in claimed)
            {
                // Rows claimed but not yet run already have Attempts incremented, so later claims
                // retry them only while they stay under the limit.
                if (ct.IsCancellationRequested)
                    return;
                await RunJobAsync(db, storage, job, ct);
            }
        }
    }

    /// <summary>
    /// Attempts holds the value after this claim's increment.
    /// </summary>
    private sealed record ClaimedJob(Guid Id, string Payload, int Attempts);

    /// <summary>One statement claims up to <see cref="BatchSize"/> due jobs: replicas take disjoint rows
    /// (SKIP LOCKED) and the RETURNING row already carries the incremented Attempts we compare against
    /// MaxAttempts below.</summary>
    private static async Task<List<ClaimedJob>> ClaimAsync(AppDbContext db, CancellationToken ct)
    {
        // Raw ADO: one round trip instead of change tracking a row and saving it separately. The command
        // joins the context's current transaction when there is one.
        var connection = db.Database.GetDbConnection();
        // The raw command needs an open connection, and the context may not have opened it yet.
        if (connection.State != System.Data.ConnectionState.Open)
            await connection.OpenAsync(ct);

        await using var command = (NpgsqlCommand)connection.CreateCommand();
        // The inner select takes unprocessed purge rows that are under the attempt limit and due,
        // oldest first, and skips rows another transaction has locked. The outer update bumps
        // Attempts and returns the changed rows. For example, a row at 5 is returned as 6 and is
        // never selected again.
        command.CommandText = """
            UPDATE outbox_messages SET "Attempts" = "Attempts" + 1
            WHERE "Id" IN (
                SELECT "Id" FROM outbox_messages
                WHERE "ProcessedAtUtc" IS NULL
                  AND "Type" = @type
                  AND "Attempts" < @maxAttempts
                  AND ("NextAttemptAtUtc" IS NULL OR "NextAttemptAtUtc" <= @now)
                ORDER BY "OccurredAtUtc"
                FOR UPDATE SKIP LOCKED
                LIMIT @batch
            )
            RETURNING "Id", "Payload", "Attempts"
            """;
        if (db.Database.CurrentTransaction is { } transaction)
            command.Transaction = (NpgsqlTransaction)transaction.GetDbTransaction();

        command.Parameters.Add(new NpgsqlParameter("type", NpgsqlDbType.Varchar) { Value = "Storage.Purge" });
        command.Parameters.Add(new NpgsqlParameter("maxAttempts", NpgsqlDbType.Integer) { Value = MaxAttempts });
        // Compared with NextAttemptAtUtc, which MarkAsync also sets from UtcNow.
        command.Parameters.Add(new NpgsqlParameter("now", NpgsqlDbType.TimestampTz) { Value = DateTimeOffset.UtcNow });
        command.Parameters.Add(new NpgsqlParameter("batch", NpgsqlDbType.Integer) { Value = BatchSize });

        var jobs = new List<ClaimedJob>(BatchSize);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            jobs.Add(new ClaimedJob(reader.GetGuid(0), reader.GetString(1), reader.GetInt32(2)));
        return jobs;
    }

    private async Task RunJobAsync(
        AppDbContext db, BusinessPlatform.Storage.IStorageService storage, ClaimedJob job, CancellationToken ct)
    {
        try
        {
            // A null payload throws into the failure path, so it is counted and backed off like
            // any other failure.
            var payload = JsonSerializer.Deserialize<StoragePurgePayload>(job.Payload)
                ?? throw new InvalidOperationException("Empty purge payload.");

            // Prefix takes precedence over Keys; a payload with neither deletes nothing but is
            // still marked processed.
            if (!string.IsNullOrWhiteSpace(payload.Prefix))
            {
                var removed = await storage.DeleteByPrefixAsync(payload.Prefix, ct);
                log.LogInformation("Purged {Count} object(s) under '{Prefix}' ({Reason}).",
                    removed, payload.Prefix, payload.Reason);
            }
            else if (payload.Keys is { Length: > 0 })
            {
                await storage.DeleteAsync(payload.Keys, ct);
                log.LogInformation("Purged {Count} object(s) by key ({Reason}).",
                    payload.Keys.Length, payload.Reason);
            }

            // If shutdown cancels this update, the row stays unprocessed and a later claim repeats
            // the deletion.
            await MarkAsync(db, job.Id, processed: true, error: null, job.Attempts, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Host shutdown mid-flight: the job stays unprocessed and a later run picks it up.
            throw;
        }
        catch (Exception ex)
        {
            // Attempts already includes this run, so the sixth failure logs at Error level; the
            // claim query never selects the row after that.
            var exhausted = job.Attempts >= MaxAttempts;
            log.Log(exhausted ? LogLevel.Error : LogLevel.Warning, ex,
                "Storage purge job {JobId} failed on attempt {Attempt}/{Max}.",
                job.Id, job.Attempts, MaxAttempts);
            // The row stays unprocessed with a retry time taken from Backoff; if this update
            // itself throws, the exception ends the drain and is logged by ExecuteAsync.
            await MarkAsync(db, job.Id, processed: false, error: Truncate(ex.Message), job.Attempts, ct);
        }
    }

    /// <summary>Bulk update, id-guarded, without loading or tracking the row.</summary>
    private static Task MarkAsync(
        AppDbContext db, Guid id, bool processed, string? error, int attempts, CancellationToken ct)
    {
        // Both branches match on Id with global query filters removed, so the row is updated even
        // when those filters would hide it.
        var now = DateTimeOffset.UtcNow;
        if (processed)
            return db.OutboxMessages.IgnoreQueryFilters()
                .Where(m => m.Id == id)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(m => m.ProcessedAtUtc, now)
                    .SetProperty(m => m.Error, (string?)null)
                    .SetProperty(m => m.NextAttemptAtUtc, (DateTimeOffset?)null), ct);
        // Backoff while retryable, so a failing purge doesn't re-hit the object store every minute.
        var next = now + Backoff(attempts);
        return db.OutboxMessages.IgnoreQueryFilters()
            .Where(m => m.Id == id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(m => m.Error, error)
                .SetProperty(m => m.NextAttemptAtUtc, (DateTimeOffset?)next), ct);
    }

    /// <summary>
    /// Sets the delay by the attempt that just failed: 1 minute after the first, 5 after the
    /// second, 15 after the third, an hour after the fourth, and 6 hours after that. For example, a
    /// third failure schedules the next claim at now plus 15 minutes.
    /// </summary>
    private static TimeSpan Backoff(int attempts) => attempts switch
    {
        <= 1 => TimeSpan.FromMinutes(1),
        2 => TimeSpan.FromMinutes(5),
        3 => TimeSpan.FromMinutes(15),
        4 => TimeSpan.FromHours(1),
        _ => TimeSpan.FromHours(6),
    };

    private static string Truncate(string value) => value.Length <= 2048 ? value : value[..2048];
}

/// <summary>
/// Each check runs under a lock on that id's own collection, so calls for the same id are
/// serialized while different ids proceed in parallel.
/// </summary>
public sealed class SmsRelayGuard
{
    public const int CallsPerMinute = 30;
    public const int MessagesPerHour = 1_500;
    public const int MessagesPerDay = 5_000;
    public const int TrialMessagesPerDay = 100;

    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, System.Collections.Generic.Queue<DateTimeOffset>> _calls = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, System.Collections.Generic.List<(DateTimeOffset At, int Count)>> _sent = new();
    /// <summary>
    /// Only the keys matter here; the dictionary serves as a concurrent set.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _inFlight = new();

    public string? TryCall(Guid userId, DateTimeOffset now)
    {
        var q = _calls.GetOrAdd(userId, _ => new Queue<DateTimeOffset>());
        lock (q)
        {
            // Timestamps older than a minute are dropped before counting, giving a sliding window:
            // with 30 calls in the last 60 seconds, the 31st gets the message and is not recorded.
            while (q.Count > 0 && now - q.Peek() > TimeSpan.FromMinutes(1))
                q.Dequeue();
            if (q.Count >= CallsPerMinute)
                return "Too many sends in a minute. Wait a moment and try again.";
            q.Enqueue(now);
            return null;
        }
    }

    /// <summary>
    /// Returns null and records the reservation when it fits; otherwise it returns a user-facing
    /// message and records nothing.
    /// </summary>
    public string? TryReserve(Guid ownerId, int count, bool trial, DateTimeOffset now)
    {
        var q = _sent.GetOrAdd(ownerId, _ => new List<(DateTimeOffset At, int Count)>());
        lock (q)
        {
            // After pruning, the day total is the sum of what remains and the hour total counts
            // only the last hour. For example, a non-trial owner with 4,950 sent who asks for 100
            // gets 5,050 > 5,000 and is refused with 50 left.
            q.RemoveAll(e => now - e.At > TimeSpan.FromDays(1));
            var day = q.Sum(e => e.Count);
            var hour = q.Where(e => now - e.At <= TimeSpan.FromHours(1)).Sum(e => e.Count);
            var perDay = trial ? TrialMessagesPerDay : MessagesPerDay;
            if (day + count > perDay)
                return $"This account can send {perDay:N0} SMS a day from a device; {Math.Max(0, perDay - day):N0} left today.";
            if (hour + count > MessagesPerHour)
                return $"This account can send {MessagesPerHour:N0} SMS an hour from a device; try the rest later.";
            q.Add((now, count));
            return null;
        }
    }

    /// <summary>
    /// Finds the reservation by exact timestamp, so the caller must pass the same now it gave
    /// TryReserve. A reservation of 10 released by 3 keeps 7; released by 10 or more, it is
    /// removed. Entries already pruned are ignored.
    /// </summary>
    public void Release(Guid ownerId, int count, DateTimeOffset reservedAt)
    {
        if (count <= 0 || !_sent.TryGetValue(ownerId, out var q)) return;
        lock (q)
        {
            var i = q.FindIndex(e => e.At == reservedAt);
            if (i < 0) return;
            var remaining = q[i].Count - count;
            if (remaining > 0) q[i] = (reservedAt, remaining);
            else q.RemoveAt(i);
        }
    }

    /// <summary>
    /// Returns false while the key is in flight; the key is free again only after End is called
    /// with it.
    /// </summary>
    public bool Begin(string key) => _inFlight.TryAdd(key, 0);

    public void End(string key) => _inFlight.TryRemove(key, out _);
}

/// <summary>
/// The membership filter keeps the default order 0, so it runs before the subscription filter at
/// order 1.
/// </summary>
[Authorize]
[ServiceFilter(typeof(BusinessMembershipFilter))]
[ServiceFilter(typeof(ActiveSubscriptionFilter), Order = 1)]
public abstract class TenantControllerBase : ControllerBase;

public sealed class BusinessMembershipFilter(ICurrentUser user, ITenantContext tenant, BusinessPlatform.Application.Tenancy.IBusinessService businesses, ActivityRecorder activity) : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // Unauthenticated requests get a 401 before any tenant check runs.
        if (!user.IsAuthenticated)
        {
            context.Result = new UnauthorizedResult();
            return;
        }

        if (!tenant.HasTenant)
        {
            context.Result = ApiResults.Problem(Error.Validation("The 'X-Business-Id' header is required for this endpoint."));
            return;
        }

        var isMember = await businesses.IsMemberAsync(user.UserId, tenant.BusinessId, context.HttpContext.RequestAborted);
        if (!isMember)
        {
            context.Result = ApiResults.Problem(Error.Forbidden("You are not a member of the selected business."));
            return;
        }

        // Only requests that passed every check reach the action, and the executed context is then
        // handed to the activity recorder.
        var executed = await next();
        activity.RecordIfChange(executed, user.UserId, tenant.BusinessId);
    }
}
