/*
 * MediatR request records for route administration: one query returns every route as a DTO, and
 * two commands attach permissions or roles to a route by ID.
 */
using MediatR;
using Aegis.Security.Application.Dtos;

namespace Aegis.Security.Application.Routes;

public sealed record ListRoutesQuery : IRequest<IReadOnlyList<RouteDto>>;

public sealed record AssignRoutePermissionsCommand(
    Guid RouteId,
    IReadOnlyList<string> Permissions,
    string Mode = "any",
    bool Replace = false) : IRequest<Unit>;

public sealed record AssignRouteRolesCommand(
    Guid RouteId,
    IReadOnlyList<string> Roles,
    string Mode = "any",
    bool Replace = false) : IRequest<Unit>;
