/*
 * Requires roles through a policy named AegisRole:mode:roles, so [AegisRole("Admin,Editor",
 * "all")] yields AegisRole:all:Admin,Editor, which AegisPolicyProvider splits on commas.
 */
using Microsoft.AspNetCore.Authorization;

namespace Aegis.Security.AspNetCore.Authorization;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
public sealed class AegisRoleAttribute : AuthorizeAttribute
{
    public const string PolicyPrefix = "AegisRole:";

    public AegisRoleAttribute(string roles, string mode = "any")
    {
        Role = roles;
        Mode = mode;
        Policy = $"{PolicyPrefix}{mode}:{roles}";
    }

    public string Role { get; }
    public string Mode { get; }
}
