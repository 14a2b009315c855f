using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// Applies pending EF migrations to the business database the moment the host
/// starts. Without this, a code-first deploy serves endpoints against a schema
/// that lacks the new tables or columns, and every endpoint touching them 500s
/// until someone runs <c>dotnet ef database update</c> by hand.
///
/// <see cref="PendingCount"/> holds how many migrations are still pending once
/// this ran, or -1 when migrating failed. A failure is logged and does not stop
/// the host.
/// </summary>
public sealed class AppDbMigratorHostedService(
    IServiceScopeFactory scopes,
    ILogger<AppDbMigratorHostedService> log) : IHostedService
{
    /// <summary>
    /// Static, so a health check can read it without resolving this service. It stays 0 until
    /// StartAsync sets it.
    /// </summary>
    public static int PendingCount { get; private set; }

    /// <summary>
    /// Hosts start hosted services in registration order, so this must be registered before
    /// anything that touches the database at startup.
    /// </summary>
    public async Task StartAsync(CancellationToken ct)
    {
        try
        {
            await using AsyncServiceScope scope = scopes.CreateAsyncScope();
            AppDbContext db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            // Pending list is read before migrating, so the log can name what was applied.
            List<string> before = [.. await db.Database.GetPendingMigrationsAsync(ct)];
            if (before.Count == 0)
            {
                PendingCount = 0;
                log.LogInformation("Business database is up-to-date.");
                return;
            }

            log.LogInformation("Business database: applying {Count} migration(s): {Migrations}",
                before.Count, string.Join(", ", before));

            // A migration that does not land leaves every read of the new
            // objects failing with "relation ... does not exist" — which looks
            // like an application bug. Log it, loudly, together with what is
            // still pending, so the failure says what broke instead of
            // pointing at the endpoint.
            await db.Database.MigrateAsync(ct);
            // Checked again after MigrateAsync, because a partial apply leaves migrations still
            // pending.
            PendingCount = (await db.Database.GetPendingMigrationsAsync(ct)).Count();

            if (PendingCount == 0)
                log.LogInformation("Business database: applied {Count} migration(s).", before.Count);
            else
                log.LogCritical(
                    "Business database is STILL {Count} migration(s) behind after migrating. "
                  + "Endpoints reading the new columns will fail.",
                    PendingCount);
        }
        catch (Exception ex)
        {
            // -1 lets readers tell a failed run apart from "0 pending".
            PendingCount = -1;
            log.LogCritical(ex,
                "Business database migration FAILED. The API is starting against an out-of-date schema, "
              + "so any endpoint reading a newly-added column will return 500 until this is resolved.");
        }
    }

    /// <summary>
    /// Nothing to undo on shutdown.
    /// </summary>
    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}
