/*
 * Policy name constants: colon-terminated prefixes for permission and role policies, plus the
 * default authenticated policy.
 */
namespace Aegis.Security.Core.Constants;

public static class AegisPolicies
{
    public const string PermissionPolicyPrefix = "AegisPerm:";
    public const string RolePolicyPrefix = "AegisRole:";
    public const string DefaultAuthenticated = "AegisAuthenticated";
}
