namespace BusinessPlatform.Application.Tenancy;

/// <summary>
/// The catalog the Team &amp; Access console builds its editor from:
/// the three seeded role templates, every permission the API knows (grouped by its dotted
/// module prefix), and which modules are grantable / locked. Served by <c>GET api/access/catalog</c>.
/// </summary>
public sealed record TeamAccessCatalogDto(
    IReadOnlyList<RoleTemplateDto> Roles,
    IReadOnlyList<PermissionInfoDto> Permissions,
    IReadOnlyList<string> GrantableModules,
    IReadOnlyList<string> LockedModules,
    bool PoliciesEnabled);

/// <summary>One seeded role template (name plus its permission keys).</summary>
public sealed record RoleTemplateDto(string Name, string DisplayName, string? Description, IReadOnlyList<string> Permissions);

/// <summary>One catalogued permission key and the module it belongs to.</summary>
public sealed record PermissionInfoDto(string Name, string DisplayName, string Module);

/// <summary>
/// A member's per-person overrides and the role they resolve to — <see cref="Grants"/>/
/// <see cref="Denies"/> are the raw stored overrides, <see cref="Effective"/> the resolved view the
/// access editor seeds from.
/// </summary>
public sealed record MemberAccessDto(Guid MemberId, string? RoleName, IReadOnlyList<string> Grants, IReadOnlyList<string> Denies, IReadOnlyList<string> Effective);
