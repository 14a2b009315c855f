/*
 * Carries a menu id, role names and a replace-or-merge flag.
 */
using MediatR;

namespace Aegis.Security.Application.Menus;

public sealed record AssignMenuRolesCommand(
    Guid MenuId,
    IReadOnlyList<string> Roles,
    bool Replace = false) : IRequest<Unit>;
