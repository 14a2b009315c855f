using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Infrastructure.GoogleDrive;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// Background job — wakes every few minutes (or sooner via <see cref="DriveBackupWake"/>) and
/// backs up the links that are due via <see cref="GoogleDriveBackupService"/>, each in its own
/// DI scope. Does nothing on the desktop edition or without Google Drive configuration.
/// </summary>
public sealed class GoogleDriveBackupHostedService(
    IServiceScopeFactory scopes,
    IEditionInfo edition,
    GoogleDriveOptions options,
    DriveBackupWake wake,
    ILogger<GoogleDriveBackupHostedService> log) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Checked once at start; a later configuration change needs a restart to enable the job.
        if (edition.IsDesktop || !options.IsConfigured)
        {
            return;
        }

        // short delay before the first pass (restart does not wait for a full period)
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(2), ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await RunAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break; // host shutdown
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Google Drive backup pass failed; retrying next run.");
            }

            // Waits up to the interval, or less if the wake signal fires; cancellation here ends
            // ExecuteAsync with an exception rather than through the loop check.
            await wake.WaitAsync(Interval, ct);
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        IReadOnlyList<Guid> due;
        // The due-list scope is disposed before the backups start so it is not held open across
        // the whole pass.
        await using (var scope = scopes.CreateAsyncScope())
        {
            // At most 50 links per pass; any remainder is picked up on the next pass.
            due = await scope.ServiceProvider.GetRequiredService<GoogleDriveBackupService>()
                .DueAsync(DateTimeOffset.UtcNow, 50, ct);
        }

        foreach (var id in due)
        {
            try
            {
                // Each link gets its own scope so one failure or state left in a scope does not
                // affect the next link.
                await using var scope = scopes.CreateAsyncScope();
                await scope.ServiceProvider.GetRequiredService<GoogleDriveBackupService>().RunOneAsync(id, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw; // shutdown: leave the pass
            }
            catch (Exception ex)
            {
                // A failed link is logged and skipped; the rest of the pass continues.
                log.LogError(ex, "Google Drive backup failed for link {LinkId}.", id);
            }
        }
    }
}
