/*
 * Contract for synchronizing discovered routes, with optional cancellation.
 */
namespace Aegis.Security.AspNetCore.Routing;

public interface IRouteDiscoveryService
{
    Task SyncAsync(CancellationToken ct = default);
}
