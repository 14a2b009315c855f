/*
 * Runs in the background to move queued audit entries into storage in batches of up to 100.
 * ExecuteAsync waits until the queue has entries, then FlushAvailableAsync empties whatever is
 * readable at that moment. Each batch gets its own repository from a new DI scope and is saved
 * with a single SaveAsync call. When shutdown is requested, one last flush runs without a
 * cancellation token. A batch that fails is logged and discarded, not retried.
 */
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Aegis.Security.AspNetCore.Auditing;

public sealed class AuditWriterHostedService : BackgroundService
{
    private const int MaxBatch = 100;

    private readonly IAuditQueue _queue;
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<AuditWriterHostedService> _log;

    public AuditWriterHostedService(IAuditQueue queue, IServiceScopeFactory scopes, ILogger<AuditWriterHostedService> log)
    {
        _queue = queue;
        _scopes = scopes;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var reader = _queue.Reader;
        try
        {
            // WaitToReadAsync returns false once the channel is completed, which ends the loop;
            // cancellation throws instead and leads to the final drain.
            while (await reader.WaitToReadAsync(stoppingToken))
            {
                await FlushAvailableAsync(reader, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // best-effort drain
            await FlushAvailableAsync(reader, CancellationToken.None);
        }
    }

    private async Task FlushAvailableAsync(System.Threading.Channels.ChannelReader<AuditLog> reader, CancellationToken ct)
    {
        while (reader.TryRead(out var first))
        {
            var batch = new List<AuditLog>(MaxBatch) { first };
            // With 250 readable entries, the outer loop yields batches of 100, 100 and 50.
            while (batch.Count < MaxBatch && reader.TryRead(out var next))
                batch.Add(next);

            try
            {
                // A fresh scope per batch releases the repository and its scoped dependencies
                // after each save.
                using var scope = _scopes.CreateScope();
                var repo = scope.ServiceProvider.GetRequiredService<IAegisRepo>();

                foreach (var log in batch)
                    await repo.AddAuditAsync(log, ct);

                await repo.SaveAsync(ct);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Audit batch write failed — {Count} row(s) dropped.", batch.Count);
            }
        }
    }
}
