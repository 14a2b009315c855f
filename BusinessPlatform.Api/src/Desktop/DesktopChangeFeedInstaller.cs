/*
 * Installs the desktop change-feed triggers once, when the host starts, through a
 * DesktopChangeFeedService taken from a scope made for that call and disposed after it.
 */
using BusinessPlatform.Infrastructure.Services;

namespace BusinessPlatform.Api.Desktop;

/// <summary>
/// Installs the desktop change-feed triggers at startup. A failure is logged and does not stop
/// the host.
/// </summary>
public sealed class DesktopChangeFeedInstaller : IHostedService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<DesktopChangeFeedInstaller> _log;
    public DesktopChangeFeedInstaller(IServiceScopeFactory scopes, ILogger<DesktopChangeFeedInstaller> log) { _scopes = scopes; _log = log; }

    public async Task StartAsync(CancellationToken ct)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            await scope.ServiceProvider.GetRequiredService<DesktopChangeFeedService>().EnsureTriggersAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded from this catch and so still propagates. Any other error is
            // only logged and the host keeps starting, with triggers left uninstalled.
            _log.LogError(ex, "Desktop change feed triggers could not be installed; two-way desktop sync is paused.");
        }
    }

    /// <summary>
    /// Stopping does nothing; nothing installed at start is undone.
    /// </summary>
    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}
