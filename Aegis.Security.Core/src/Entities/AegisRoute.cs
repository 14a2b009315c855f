/*
 * Describes one HTTP endpoint as a cache row. It records the verb, the route template, the
 * controller and action, the assembly and the signature, along with discovery and last-seen times
 * and active or frontend flags. Its two collections link the endpoint to the permissions and roles
 * attached to it through RoutePermission and RouteRole.
 */
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Core.Entities;

namespace Aegis.Security.Core.Entities;

public class AegisRoute : AegisEntity<Guid>
{
    public string HttpMethod { get; set; } = default!;      // GET/POST/...
    public string Template { get; set; } = default!;        // api/v1/users/{id}
    public string ControllerType { get; set; } = default!;  // typeof + FullName
    public string ControllerName { get; set; } = default!;  // "GameController"
    public string ActionName { get; set; } = default!;      // "List"
    public string? DisplayName { get; set; }                 // Friendly name
    public bool AllowAnonymous { get; set; }                // keep-public flag
    /// <summary>
    /// Area defaults to an empty string rather than null, so a route outside any area still holds a
    /// non-null value.
    /// </summary>
    public string Area { get; set; } = string.Empty;
    public string? AssemblyName { get; set; }                 // MethodInfo.DeclaringType.Assembly.GetName().Name
    public string? Signature { get; set; }                    // "ReturnType|Param1Type,Param2Type"
    public DateTimeOffset DiscoveredAt { get; set; }          // ilk aşkarlanma UTC
    public DateTimeOffset? LastSeenAt { get; set; }             // Sync görüldüyü An (Touch)
    public bool IsActive { get; set; }
    public bool IsFrontend { get; set; }

    /// <summary>
    /// Both collections start as empty lists, so a newly constructed route can be added to without
    /// a null check.
    /// </summary>
    public ICollection<RoutePermission> RoutePermissions { get; set; }
        = new List<RoutePermission>();
    public ICollection<RouteRole> RouteRoles { get; set; }
        = new List<RouteRole>();
}
