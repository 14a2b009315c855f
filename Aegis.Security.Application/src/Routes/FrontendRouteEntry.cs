using Aegis.Security.Application.Routes;

namespace Aegis.Security.Application.Routes;

/// <summary>
/// Describes a single frontend route to register with Aegis.
/// </summary>
/// <param name="Path">The frontend path (e.g. /system/users).</param>
/// <param name="DisplayName">A human-readable display name for the route.</param>
/// <param name="RequiresAuth">Whether this route requires authentication. Defaults to true.</param>
/// <param name="Permissions">Permission names required to access this route. Optional.</param>
/// <param name="Roles">Role names required to access this route. Optional.</param>
public sealed record FrontendRouteEntry(
    string Path,
    string DisplayName,
    bool RequiresAuth = true,
    IReadOnlyList<string>? Permissions = null,
    IReadOnlyList<string>? Roles = null);
