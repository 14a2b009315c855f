/*
 * Carries a menu id, permission names and a replace-or-merge flag.
 */
using MediatR;

namespace Aegis.Security.Application.Menus;

public sealed record AssignMenuPermissionsCommand(
    Guid MenuId,
    IReadOnlyList<string> Permissions,
    bool Replace = false) : IRequest<Unit>;
