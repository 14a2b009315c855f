/*
 * Runs route discovery once in the background after the host has started, then runs each
 * registered post-discovery hook, but only when both the Enabled and RunOnStartup options are set.
 * StartAsync just registers a callback and returns at once, so host startup never waits for
 * discovery. The work runs in its own service scope, and failures are logged rather than thrown.
 */
using Aegis.Security.Core.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Aegis.Security.AspNetCore.Routing;

/// <summary>
/// Runs route discovery once on startup (after the host has finished starting),
/// followed by any registered post-discovery hooks, without requiring a manual
/// sync call.
/// </summary>
public sealed class RouteDiscoveryHostedService : IHostedService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly AegisOptions         _opts;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<RouteDiscoveryHostedService> _log;

    public RouteDiscoveryHostedService(IServiceScopeFactory scopes,
        IOptions<AegisOptions> opts,
        IHostApplicationLifetime lifetime,
        ILogger<RouteDiscoveryHostedService> log)
    {
        _scopes    = scopes;
        _opts      = opts.Value;
        _lifetime  = lifetime;
        _log       = log;
    }

    public Task StartAsync(CancellationToken ct)
    {
        if (!_opts.RouteDiscovery.Enabled || !_opts.RouteDiscovery.RunOnStartup)
            return Task.CompletedTask;

        // The work is queued on the thread pool and its task is discarded, so only the catch
        // blocks below observe failures. The StartAsync token is captured for Task.Run and for
        // every later call.
        _lifetime.ApplicationStarted.Register(() => _ = Task.Run(async () =>
        {
            try
            {
                using var scope = _scopes.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IRouteDiscoveryService>();
                await svc.SyncAsync(ct);

                // Each hook has its own try block, so a failing hook is logged and the rest still
                // run; if SyncAsync throws, no hook runs.
                foreach (var hook in scope.ServiceProvider.GetServices<IPostRouteDiscoveryHook>())
                {
                    try { await hook.RunAsync(scope.ServiceProvider, ct); }
                    catch (Exception ex) { _log.LogError(ex, "Post-route-discovery hook {Hook} failed.", hook.GetType().Name); }
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Route discovery failed.");
            }
        }, ct));

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}
