/*
 * MediatR queries that fetch the role list or a single role by Id, as RoleDto values.
 */
using Aegis.Security.Application.Dtos;
using MediatR;

namespace Aegis.Security.Application.Roles;

public sealed record ListRolesQuery : IRequest<IReadOnlyList<RoleDto>>;
public sealed record GetRoleQuery(Guid Id) : IRequest<RoleDto>;
