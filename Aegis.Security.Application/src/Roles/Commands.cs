/*
 * MediatR requests to create a role, optionally with permission names, or to update its display
 * name and description; both yield a RoleDto.
 */
using Aegis.Security.Application.Dtos;
using MediatR;

namespace Aegis.Security.Application.Roles;

public sealed record CreateRoleCommand(
    string Name,
    string? DisplayName,
    string? Description,
    IReadOnlyList<string>? Permissions
) : IRequest<RoleDto>;
public sealed record UpdateRoleCommand(Guid Id, string? DisplayName, string? Description) : IRequest<RoleDto>;
