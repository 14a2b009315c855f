/*
 * Declares the stock admin-portal permission names as string constants, grouped into one nested
 * static class per managed area. Every value follows the shape "Aegis.<Area>.<Action>", so the
 * area and action can be read back from the string itself. The All array flattens these groups
 * into one list for seeding permission rows. A constant added to a nested class is not seeded
 * unless it is also added to All.
 */
namespace Aegis.Security.Core.Constants;

/// <summary>
/// Aegis-in stock AdminPortal capability permissions (the <c>Aegis.*</c> namespace). These guard
/// admin / management capabilities and are seeded as rows in <c>AegisPermission</c>.
/// </summary>
public static class AegisPermissions
{
    /// <summary>
    /// Audit exposes a single read capability, with no list or write actions.
    /// </summary>
    public static class Audit
    {
        public const string Read = "Aegis.Audit.Read";
    }

    /// <summary>
    /// Menu has the List and CRUD set plus Manage, which Module does not have.
    /// </summary>
    public static class Menu
    {
        public const string List = "Aegis.Menu.List";
        public const string Create = "Aegis.Menu.Create";
        public const string Read = "Aegis.Menu.Read";
        public const string Update = "Aegis.Menu.Update";
        public const string Delete = "Aegis.Menu.Delete";
        public const string Manage = "Aegis.Menu.Manage";
    }

    /// <summary>
    /// Module has exactly the five List and CRUD actions, with no extra capability.
    /// </summary>
    public static class Module
    {
        public const string List = "Aegis.Module.List";
        public const string Create = "Aegis.Module.Create";
        public const string Read = "Aegis.Module.Read";
        public const string Update = "Aegis.Module.Update";
        public const string Delete = "Aegis.Module.Delete";
    }

    /// <summary>
    /// Permission has the same five-action List and CRUD set as Module.
    /// </summary>
    public static class Permission
    {
        public const string List = "Aegis.Permission.List";
        public const string Create = "Aegis.Permission.Create";
        public const string Read = "Aegis.Permission.Read";
        public const string Update = "Aegis.Permission.Update";
        public const string Delete = "Aegis.Permission.Delete";
    }

    /// <summary>
    /// Policy adds Assign to the List and CRUD set, for attaching a policy to something else.
    /// </summary>
    public static class Policy
    {
        public const string List = "Aegis.Policy.List";
        public const string Read = "Aegis.Policy.Read";
        public const string Create = "Aegis.Policy.Create";
        public const string Update = "Aegis.Policy.Update";
        public const string Delete = "Aegis.Policy.Delete";
        public const string Assign = "Aegis.Policy.Assign";
    }

    /// <summary>
    /// Role adds AssignPermission, which is separate from Update and governs changes to a role's
    /// permission grants.
    /// </summary>
    public static class Role
    {
        public const string List = "Aegis.Role.List";
        public const string Create = "Aegis.Role.Create";
        public const string Read = "Aegis.Role.Read";
        public const string Update = "Aegis.Role.Update";
        public const string Delete = "Aegis.Role.Delete";
        public const string AssignPermission = "Aegis.Role.AssignPermission";
    }

    /// <summary>
    /// Route has no Create, Update or Delete actions; routes are listed, read, synced and given
    /// permissions.
    /// </summary>
    public static class Route
    {
        public const string List = "Aegis.Route.List";
        public const string Read = "Aegis.Route.Read";
        public const string Sync = "Aegis.Route.Sync";
        public const string AssignPermission = "Aegis.Route.AssignPermission";
    }

    /// <summary>
    /// Session offers only listing and revoking.
    /// </summary>
    public static class Session
    {
        public const string List = "Aegis.Session.List";
        public const string Revoke = "Aegis.Session.Revoke";
    }

    /// <summary>
    /// User is the largest group, with ten actions: List and CRUD plus role assignment, direct
    /// grants, lock, unlock and password reset.
    /// </summary>
    public static class User
    {
        public const string List = "Aegis.User.List";
        public const string Create = "Aegis.User.Create";
        public const string Read = "Aegis.User.Read";
        public const string Update = "Aegis.User.Update";
        public const string Delete = "Aegis.User.Delete";
        public const string AssignRole = "Aegis.User.AssignRole";
        public const string GrantPermission = "Aegis.User.GrantPermission";
        public const string Lock = "Aegis.User.Lock";
        public const string Unlock = "Aegis.User.Unlock";
        public const string ResetPassword = "Aegis.User.ResetPassword";
    }

    /// <summary>
    /// Every Aegis-defined permission — one <c>AegisPermission</c> row is seeded for each.
    /// Keep in sync with the classes above.
    /// </summary>
    public static readonly string[] All =
    {
        User.List, User.Create, User.Read, User.Update, User.Delete, User.AssignRole,
        User.GrantPermission, User.Lock, User.Unlock, User.ResetPassword,
        Role.List, Role.Create, Role.Read, Role.Update, Role.Delete, Role.AssignPermission,
        Permission.List, Permission.Create, Permission.Read, Permission.Update, Permission.Delete,
        Module.List, Module.Create, Module.Read, Module.Update, Module.Delete,
        Menu.List, Menu.Create, Menu.Read, Menu.Update, Menu.Delete, Menu.Manage,
        Route.List, Route.Read, Route.Sync, Route.AssignPermission,
        Audit.Read,
        Session.List, Session.Revoke,
        Policy.List, Policy.Read, Policy.Create, Policy.Update, Policy.Delete, Policy.Assign
    };
}
