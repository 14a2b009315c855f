/*
 * Contract for a step that runs with the app's services after route discovery.
 */
namespace Aegis.Security.AspNetCore.Routing;

public interface IPostRouteDiscoveryHook
{
    Task RunAsync(IServiceProvider services, CancellationToken ct);
}
