using Aegis.Security.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Api.Security;

/// <summary>
/// Creates the <c>aegis</c> schema on the SHARED database when it's missing. A no-op whenever the
/// schema is already present — the <c>aegis.Modules</c> table already exists, so this returns
/// immediately.
/// </summary>
public sealed class AegisSchemaBootstrapper(
    IServiceScopeFactory scopes, ILogger<AegisSchemaBootstrapper> log) : IHostedService
{
    private readonly IServiceScopeFactory _scopes = scopes;
    private readonly ILogger<AegisSchemaBootstrapper> _log = log;

    /// <summary>
    /// Every failure is caught and logged, so host start-up continues even without the schema.
    /// </summary>
    public async Task StartAsync(CancellationToken ct)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AegisDbContext>();

            // Detect presence via the schema's marker table, asking the database directly.
            if (await SchemaExistsAsync(db, ct))
            {
                _log.LogInformation("Aegis schema already present — bootstrapper skipped.");
                return;
            }

            // The script is built from the model and run only when the marker table is absent, so
            // it is never run against existing tables.
            var script = db.Database.GenerateCreateScript();

            // The generated script may not create the schema itself — create it first then.
            if (!script.Contains("CREATE SCHEMA", StringComparison.OrdinalIgnoreCase))
            {
                await db.Database.ExecuteSqlRawAsync("CREATE SCHEMA IF NOT EXISTS aegis", ct);
            }

            await db.Database.ExecuteSqlRawAsync(script, ct);
            _log.LogInformation("Aegis schema created from the model (shared-database bootstrap).");
        }
        catch (Exception ex)
        {
            // Non-fatal — logged so the cause is visible.
            _log.LogError(ex, "Aegis schema bootstrap failed.");
        }
    }

    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Returns <c>true</c> when the <c>aegis.Modules</c> marker table already exists. Reads
    /// <c>information_schema.tables</c> on the context's connection, opening it only if needed.
    /// </summary>
    private static async Task<bool> SchemaExistsAsync(AegisDbContext db, CancellationToken ct)
    {
        var conn = db.Database.GetDbConnection();
        var opened = false;
        // The connection is opened here only when closed, and only a connection opened here is
        // closed again, so a connection the context already had open stays open.
        if (conn.State != System.Data.ConnectionState.Open)
        {
            await conn.OpenAsync(ct);
            opened = true;
        }

        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = 'aegis' AND table_name = 'Modules'";
            var raw = await cmd.ExecuteScalarAsync(ct);
            // The table name is matched case-sensitively as "Modules", which is how PostgreSQL
            // stores a quoted identifier.
            return Convert.ToInt64(raw) > 0L;
        }
        finally
        {
            if (opened)
            {
                await conn.CloseAsync();
            }
        }
    }
}
