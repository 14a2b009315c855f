/*
 * Extension methods that turn entities into DTOs, passing fields positionally to each DTO
 * constructor. Enums such as user status and audit action become strings. Navigation collections
 * become lists of names, and for role links and role-permission links, null or empty names are
 * dropped.
 */
using System.Linq;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Core.Entities;

namespace Aegis.Security.Application.Common;

internal static class Mapping
{
    /// <summary>
    /// Both lists are optional, and a null roles or perms becomes an empty list, so the DTO never
    /// holds null for them; given lists are copied into new lists.
    /// </summary>
    public static UserDto ToDto(this AegisUser u, System.Collections.Generic.IEnumerable<string>? roles = null, System.Collections.Generic.IEnumerable<string>? perms = null)
        => new(u.Id, u.UserName, u.Email, u.DisplayName, u.EmailConfirmed, u.TwoFactorEnabled, u.CreatedAt, u.LastLoginAt, u.Status.ToString(),
            roles?.ToList() ?? new(), perms?.ToList() ?? new(), u.AvatarUrl);

    public static RoleDto ToDto(this AegisRole r)
        // Filter massively on the DTO-Mapper-Layer, as the permission-names shall never be null or empty.
        => new(r.Id, r.Name, r.DisplayName, r.Description, r.IsSystem, r.RolePermissions.Select(rp => rp.Permission?.Name ?? "").Where(s => s.Length > 0).ToList());

    public static PermissionDto ToDto(this AegisPermission p)
        => new(p.Id, p.Name, p.DisplayName, p.Description, p.ModuleId, p.IsSystem);

    public static ModuleDto ToDto(this AegisModule m)
        => new(m.Id, m.Name, m.DisplayName, m.Description, m.Icon, m.Order, m.IsSystem);

    /// <summary>
    /// Permission names are taken as stored, while role names pass through the same null-to-empty
    /// filter used for RoleDto.
    /// </summary>
    public static MenuDto ToDto(this AegisMenu m)
        => new(m.Id, m.ParentId, m.Name, m.DisplayName, m.Icon, m.Url, m.RouteName, m.RouteId, m.ModuleId, m.Order, m.IsVisible, m.OpenInNewTab, m.CssClass,
            m.MenuPermissions.Select(mp => mp.PermissionName).ToList(),
            // Filter massively on the DTO-Mapper-Layer, as the role-names shall never be null or empty.
            m.MenuRoles.Select(mr => mr.Role?.Name ?? "").Where(s => s.Length > 0).ToList());

    /// <summary>
    /// Route role names are read from the link itself and dropped when null or empty, and
    /// IsFrontend is passed last to the constructor.
    /// </summary>
    public static RouteDto ToDto(this AegisRoute r)
        => new(r.Id, r.HttpMethod, r.Template, r.Area, r.ControllerName, r.ActionName, r.DisplayName, r.AllowAnonymous, r.IsActive, r.DiscoveredAt, r.LastSeenAt,
            r.RoutePermissions.Select(rp => rp.PermissionName).ToList(),
            r.RouteRoles.Select(rr => rr.RoleName).Where(s => !string.IsNullOrEmpty(s)).ToList(),
            r.IsFrontend);

    public static AuditLogDto ToDto(this AuditLog a)
        => new(a.Id, a.Action.ToString(), a.ActorId, a.ActorName, a.EntityName, a.EntityId, a.Ip, a.Route, a.StatusCode, a.DurationMs, a.CreatedAt, a.Description);

    public static SessionDto ToDto(this RefreshToken t)
        => new(t.Id, t.UserId, t.CreatedByIp, t.UserAgent, t.DeviceId, t.DeviceName, t.CreatedAt, t.ExpiresAt, t.RevokedAt, t.RevokedReason, t.IsActive);

    /// <summary>
    /// A null Rules collection maps to no rules; otherwise rules are sorted by Order, so orders 3,
    /// 1, 2 come out as 1, 2, 3, each mapped by the PolicyRuleDto overload below.
    /// </summary>
    public static PolicyDto ToDto(this AegisPolicy p)
        => new(p.Id, p.Name, p.DisplayName, p.Description, p.Effect, p.Combinator, p.Priority, p.IsActive, p.IsSystem,
            (p.Rules ?? new System.Collections.Generic.List<AegisPolicyRule>()).OrderBy(r => r.Order).Select(r => r.ToDto()).ToList());

    public static PolicyRuleDto ToDto(this AegisPolicyRule r) => new(r.Id, r.RuleType, r.Operator, r.Attribute, r.ExpectedValue, r.Order);
}
