/*
 * After route discovery, resolves the Aegis database context from the given provider and has the
 * platform seeder attach route rules from seeded permissions, then logs completion.
 */
using Aegis.Security.AspNetCore.Routing;
using Aegis.Security.Infrastructure.Persistence;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Api.Security;

/// Attaches route-safety rules from seeded platform permissions.
public sealed class PlatformPostDiscoveryHook(
    ILogger<PlatformPostDiscoveryHook> log) : IPostRouteDiscoveryHook
{
    public async Task RunAsync(IServiceProvider services, CancellationToken ct)
    {
        // Any failure, including a missing database context registration or a cancellation, is
        // only logged and not rethrown to the caller.
        try
        {
            var db = services.GetRequiredService<AegisDbContext>();
            await PlatformSecuritySeeder.AttachRouteRulesAsync(db, ct);
            log.LogInformation("Platform post-discovery hook completed.");
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Platform post-discovery hook failed.");
        }
    }
}
