using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Desktop.Licensing;

/// <summary>
/// Keeps the locally cached licence fresh while the app runs. Two jobs on one
/// loop: pull the current certificate from the server, and advance the clock
/// guard every hour so it has something to compare against the next time the
/// app starts.
/// </summary>
public sealed class DesktopLicenseRefresher : BackgroundService
{
    private static readonly TimeSpan Every = TimeSpan.FromHours(6);
    private DesktopLicenseManager licenses;
    private ILogger<DesktopLicenseRefresher> log;


    public DesktopLicenseRefresher(DesktopLicenseManager licenses, ILogger<DesktopLicenseRefresher> log)
    {
        this.licenses = licenses; this.log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Let startup settle and let the cached copy be loaded before the first check.
        await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);

        // True only for the first pass, so a refresh runs once right after startup even if the
        // last one was recent.
        var started = true;
        while (!stoppingToken.IsCancellationRequested)
        {
            var snapshot = licenses.Current;
            // No refresh is attempted without claims; a missing last-refresh time counts as due,
            // otherwise only after six hours.
            var due = snapshot.Claims is not null
                && (started || snapshot.LastRefreshUtc is null
                    || DateTimeOffset.UtcNow - snapshot.LastRefreshUtc > Every);

            started = false;

            if (due)
            {
                try
                {
                    await licenses.RefreshAsync(stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    log.LogWarning(ex, "License refresh failed.");
                }
            }

            // Runs every hour whether or not a refresh was due or succeeded.
            licenses.Tick();
            await Task.Delay(TimeSpan.FromHours(1), stoppingToken);
        }
    }
}
