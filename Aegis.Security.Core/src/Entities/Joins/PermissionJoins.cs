/*
 * Join entities link menus, roles, routes and users to permissions, policies and roles. Most carry
 * only the two foreign-key ids plus navigations. RoleClaim and UserClaim have their own Id and
 * hold a type/value pair. The grant and assignment rows also record who acted, and when.
 */
namespace Aegis.Security.Core.Entities.Joins;

public class MenuPermission
{
    public Guid MenuId { get; set; }
    public Guid PermissionId { get; set; }
    /// <summary>
    /// The permission name is stored next to PermissionId, so the name is available from this row
    /// without loading the Permission navigation.
    /// </summary>
    public string PermissionName { get; set; } = default!;
    public AegisMenu Menu { get; set; } = default!;
    public AegisPermission Permission { get; set; } = default!;
}

public class MenuPolicy
{
    public Guid MenuId { get; set; }
    public Guid PolicyId { get; set; }
    public AegisMenu Menu { get; set; } = default!;
    public AegisPolicy Policy { get; set; } = default!;
}

public class MenuRole
{
    public Guid MenuId { get; set; }
    public Guid RoleId { get; set; }
    public AegisMenu Menu { get; set; } = default!;
    public AegisRole Role { get; set; } = default!;
}

public class RoleClaim
{
    /// <summary>
    /// A fresh Guid is assigned at construction, so every new claim has a distinct id before it is
    /// saved.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid RoleId { get; set; }
    public string Type { get; set; } = default!;
    public string Value { get; set; } = default!;
    public AegisRole Role { get; set; } = default!;
}

public class RolePermission
{
    public Guid RoleId { get; set; }
    public Guid PermissionId { get; set; }
    public Guid? GrantedBy { get; set; }
    public AegisRole Role { get; set; } = default!;
    public AegisPermission Permission { get; set; } = default!;
    /// <summary>
    /// The default is taken when the object is constructed, not when it is saved.
    /// </summary>
    public DateTimeOffset GrantedAt { get; set; } = DateTimeOffset.UtcNow;
}

public class RolePolicy
{
    public Guid RoleId { get; set; }
    public Guid PolicyId { get; set; }
    public AegisRole Role { get; set; } = default!;
    public AegisPolicy Policy { get; set; } = default!;
}

public class RoutePermission
{
    public Guid RouteId { get; set; }
    /// <summary>
    /// PermissionId is nullable and PermissionName is kept beside it, so a row can carry a name
    /// without a resolved id. The Permission navigation is still declared non-null.
    /// </summary>
    public Guid? PermissionId { get; set; }
    public string? PermissionName { get; set; }

    /// <summary>
    /// Mode is a free string that defaults to "any"; the other values it accepts are not restricted
    /// here.
    /// </summary>
    public string Mode { get; set; } = "any";

    public AegisRoute Route { get; set; } = default!;
    public AegisPermission Permission { get; set; } = default!;
}

public class RoutePolicy
{
    public Guid RouteId { get; set; }
    public Guid PolicyId { get; set; }
    public AegisRoute Route { get; set; } = default!;
    public AegisPolicy Policy { get; set; } = default!;
}

public class RouteRole
{
    public Guid RouteId { get; set; }
    /// <summary>
    /// As with RoutePermission, RoleId is nullable and RoleName is stored beside it, and Mode
    /// defaults to "any".
    /// </summary>
    public Guid? RoleId { get; set; }
    public string? RoleName { get; set; }

    public string Mode { get; set; } = "any";

    public AegisRoute Route { get; set; } = default!;
    public AegisRole Role { get; set; } = default!;
}

public class UserClaim
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    public string Type { get; set; } = default!;
    public string Value { get; set; } = default!;
    public AegisUser User { get; set; } = default!;
}

public class UserPermission
{
    public Guid UserId { get; set; }
    public Guid PermissionId { get; set; }
    public Guid? GrantedBy { get; set; }
    /// <summary>
    /// GrantedAt is stamped at construction. ExpiresAt stays null unless it is set explicitly.
    /// </summary>
    public DateTimeOffset GrantedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? ExpiresAt { get; set; }
    public AegisUser User { get; set; } = default!;
    public AegisPermission Permission { get; set; } = default!;

    /// <summary>
    /// <c>true</c> (default) = grant the permission to the user; <c>false</c> = explicitly DENY it,
    /// overriding any role/group grant.
    /// </summary>
    public bool Grant { get; set; } = true;
}

public class UserRole
{
    public Guid UserId { get; set; }
    public Guid RoleId { get; set; }
    public Guid? AssignedBy { get; set; }
    /// <summary>
    /// AssignedAt defaults to the construction instant. ExpiresAt is optional, matching
    /// UserPermission.
    /// </summary>
    public DateTimeOffset AssignedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? ExpiresAt { get; set; }
    public AegisUser User { get; set; } = default!;
    public AegisRole Role { get; set; } = default!;
}
