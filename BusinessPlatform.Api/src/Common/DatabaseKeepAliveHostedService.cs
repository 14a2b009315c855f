using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// Periodically executes a trivial <c>SELECT 1</c> against the default data source so
/// the database does not idle-pause between workloads. Also pings immediately at boot
/// so the connection pool warms before the first real request.
/// </summary>
public sealed class DatabaseKeepAliveHostedService : BackgroundService
{
    private const int DefaultIntervalSeconds = 60;

    private readonly NpgsqlDataSource _dataSource;
    private readonly IConfiguration _config;
    private readonly ILogger<DatabaseKeepAliveHostedService> _log;

    public DatabaseKeepAliveHostedService(
        NpgsqlDataSource dataSource,
        IConfiguration config,
        ILogger<DatabaseKeepAliveHostedService> log)
    {
        _dataSource = dataSource;
        _config = config;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Fire once at startup so the connection pool is created before the first user request.
        // The periodic loop runs every Database:KeepAliveSeconds (default DefaultIntervalSeconds) thereafter.
        await PingAsync(ct);

        // A missing or unparsable setting falls back to 60 seconds; zero or negative turns off
        // only the loop, not the boot ping.
        var seconds = _config.GetValue("Database:KeepAliveSeconds", DefaultIntervalSeconds);
        if (seconds <= 0)
        {
            _log.LogInformation("Database keep-alive periodic ping disabled (Database:KeepAliveSeconds <= 0).");
            return;
        }

        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(seconds));
        // WaitForNextTickAsync throws on cancellation, which ends ExecuteAsync at shutdown; ticks
        // missed while a ping is slow are merged, so pings never overlap.
        while (await timer.WaitForNextTickAsync(ct))
        {
            await PingAsync(ct);
        }
    }

    /// <summary>
    /// Never throws except through cancellation handling, so one failed ping cannot stop the loop
    /// or the host.
    /// </summary>
    private async Task PingAsync(CancellationToken ct)
    {
        try
        {
            await using var cmd = _dataSource.CreateCommand("SELECT 1");
            await cmd.ExecuteScalarAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutdown in progress.
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Database keep-alive ping failed.");
        }
    }
}
