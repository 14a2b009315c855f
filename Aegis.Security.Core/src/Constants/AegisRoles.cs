/*
 * Built-in role names as string constants: SuperAdmin, Admin and User.
 */
namespace Aegis.Security.Core.Constants;

public static class AegisRoles
{
    public const string SuperAdmin = "SuperAdmin";
    public const string Admin = "Admin";
    public const string User = "User";
}
