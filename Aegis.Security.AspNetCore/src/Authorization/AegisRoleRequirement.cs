/*
 * Holds the role names and mode; only "all", in any letter case, selects all, and anything else is
 * stored as any.
 */
using Microsoft.AspNetCore.Authorization;

namespace Aegis.Security.AspNetCore.Authorization;

public sealed class AegisRoleRequirement : IAuthorizationRequirement
{
    public AegisRoleRequirement(string[] roles, string mode)
    {
        Roles = roles;
        Mode = mode.Equals("all", StringComparison.OrdinalIgnoreCase) ? "all" : "any";
    }

    public string[] Roles { get; }
    public string Mode { get; }
}
