using System.Security.Claims;

namespace Aegis.Security.Core.Abstractions;

/// Per-resource authorizer. Implement one per entity gated at the service layer
/// (e.g. order → OrderAuthorizer checks ownership + policies).
public interface IAegisResourceAuthorizer<TResource>
{
    /// <summary>
    /// action names the operation being checked against this resource; a false result means access
    /// is refused.
    /// </summary>
    Task<bool> CanAsync(ClaimsPrincipal user, TResource resource, string action, CancellationToken ct = default);
}
