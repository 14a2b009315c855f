/*
 * Carries one policy's permission codes and mode; only "all", in any letter case, selects all, so
 * "ALL" gives all and "x" gives any.
 */
using Microsoft.AspNetCore.Authorization;

namespace Aegis.Security.AspNetCore.Authorization;

public sealed class AegisPermissionRequirement : IAuthorizationRequirement
{
    public AegisPermissionRequirement(string[] permissions, string mode)
    {
        Permissions = permissions;
        Mode = mode.Equals("all", StringComparison.OrdinalIgnoreCase) ? "all" : "any";
    }

    public string[] Permissions { get; }
    public string Mode { get; }
}
