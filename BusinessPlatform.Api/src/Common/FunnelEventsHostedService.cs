/*
 * Runs funnel-event recording in the background: after a 3-minute wait it runs once, then again on
 * each 30-minute timer tick, with each run resolving the scoped recorder from a fresh DI scope. A
 * failed run only logs a warning and the loop goes on, while shutdown ends it.
 */
using BusinessPlatform.Application.Marketing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
namespace BusinessPlatform.Api.Common;
/// <summary>
/// Background job: after a short start delay, every 30 min records new funnel events
/// via <see cref="IFunnelEventRecorder"/>.
/// Per-tick DI scope: the recorder is scoped.
/// Degradation: run failure → one Warning, next run as usual.
/// </summary>
public sealed class FunnelEventsHostedService : BackgroundService
{
    private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(30);

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<FunnelEventsHostedService> _log;

    public FunnelEventsHostedService(IServiceScopeFactory scopes, ILogger<FunnelEventsHostedService> log)
    {
        _scopes = scopes;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Shutdown during this wait returns before any run happens.
        try { await Task.Delay(InitialDelay, ct); }
        catch (OperationCanceledException) { return; }

        using var timer = new PeriodicTimer(Interval);
        // With do-while, the first run comes right after the initial delay instead of waiting a
        // full 30-minute tick.
        do
        {
            try
            {
                // Disposing the scope after each run keeps the scoped recorder from outliving one
                // run.
                using var scope = _scopes.CreateScope();
                var recorder = scope.ServiceProvider.GetRequiredService<IFunnelEventRecorder>();
                var n = await recorder.RecordAsync(DateTimeOffset.UtcNow, ct);
                // Runs that find nothing new log nothing.
                if (n > 0) _log.LogInformation("Funnel events: {Count} new.", n);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Funnel events run failed; next run in {Interval}.", Interval);
            }
        }
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
    }
}
