/*
 * Runs the seeder once at host start when the SeedDefaults option is set. It resolves the seeder
 * from a new service scope that is disposed when seeding ends.
 */
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Aegis.Security.Infrastructure.Seeding;

/// <summary>Runs <see cref="IAegisSeeder"/> once at startup when seeding is enabled.</summary>
public sealed class AegisSeederHostedService : IHostedService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly AegisOptions _opts;
    private readonly ILogger<AegisSeederHostedService> _log;

    public AegisSeederHostedService(
        IServiceScopeFactory scopes, IOptions<AegisOptions> opts, ILogger<AegisSeederHostedService> log)
    {
        _scopes = scopes; _opts = opts.Value; _log = log;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        if (!_opts.SeedDefaults) return;
        // Any exception, including cancellation, is logged and not rethrown, so startup goes on
        // with whatever the seeder had already saved.
        try
        {
            using var scope = _scopes.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IAegisSeeder>().SeedAsync(ct);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Aegis seeding failed.");
        }
    }

    /// <summary>
    /// There is nothing to stop, since seeding completes inside StartAsync.
    /// </summary>
    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}
