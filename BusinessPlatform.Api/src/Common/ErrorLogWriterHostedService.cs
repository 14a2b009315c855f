namespace BusinessPlatform.Api.Common;

using BusinessPlatform.Domain.Support;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Drains the error queue into the database.
/// </summary>
/// <remarks>
/// This is the only place the error log is written. Everything that can fail does so
/// while a request is being answered, and none of it waits for that request to end.
/// </remarks>
public sealed class ErrorLogWriterHostedService(
    ErrorLogRecorder recorder, IServiceScopeFactory scopes, ILogger<ErrorLogWriterHostedService> log)
    : BackgroundService
{
    // At most this many queued lines go into one save.
    private const int BatchSize = 100;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Set at the start of ExecuteAsync so every await continuation in this loop inherits the
        // suppression.
        ErrorLogRecorder.SuppressOnThisFlow();
        var reader = recorder.Reader;
        var batch = new List<ErrorLog>(BatchSize);

        // What is still queued when the host stops gets one last attempt below.
        try
        {
            // Returns false once the channel is completed, which ends the loop without
            // cancellation.
            while (await reader.WaitToReadAsync(stoppingToken))
            {
                // Let a burst of failures collect rather than paying one database
                // round-trip per line while the system is already under load.
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);

                // At most 100 lines per save; the rest stay queued and WaitToReadAsync returns at
                // once next time.
                while (batch.Count < BatchSize && reader.TryRead(out var next)) { batch.Add(next); }
                await SaveAsync(batch, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // The host is stopping: one short-lived save for whatever is still queued.
            while (batch.Count < BatchSize && reader.TryRead(out var rest)) { batch.Add(rest); }
            // A fresh token, because stoppingToken is already cancelled; five seconds bounds
            // shutdown.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await SaveAsync(batch, cts.Token);
        }
    }

    private async Task SaveAsync(List<ErrorLog> batch, CancellationToken ct)
    {
        if (batch.Count == 0)
        {
            return;
        }

        try
        {
            // Lines that could not be queued are not silently lost: the writer says so
            // the next time it gets a chance.
            var dropped = recorder.TakeDropped();
            if (dropped > 0)
            {
                // The drop report is added after the 100-line cap, so a batch can hold 101 lines.
                batch.Add(ErrorDescriber.Build(
                    ErrorLevel.Warning, "server", nameof(ErrorLogRecorder),
                    $"The error queue was full; {dropped} line(s) were dropped.",
                    null,
                    "errorlog:dropped"));
            }

            // Merge repeats within the batch: identical lines in a batch are one
            // INSERT with a count, not many rows the centre then has to group back up.
            // Cross-batch repeats are what the throttle is for.
            var merged = batch
                .GroupBy(e => e.Fingerprint)
                .Select(g =>
                {
                    var first = g.First();
                    // The kept row carries the sum, e.g. three lines counting 1, 1 and 4 give one
                    // row of 6.
                    first.Occurrences = g.Sum(e => e.Occurrences);
                    return first;
                })
                .ToList();

            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            db.ErrorLogs.AddRange(merged);
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Visible rather than silent: this flow is suppressed from the error log, so
            // this line never goes back into the table and cannot loop.
            log.LogWarning(ex, "Could not save {Count} error log line(s); they are dropped", batch.Count);
        }
        finally
        {
            // Cleared whether the save worked or not, so failed lines are never retried and the
            // list is ready to reuse.
            batch.Clear();
        }
    }
}
