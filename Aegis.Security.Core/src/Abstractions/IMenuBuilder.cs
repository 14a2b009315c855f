/*
 * Builds a menu tree for one user and invalidates cached menus, with the user id optional and
 * defaulting to null.
 */
using Aegis.Security.Core.Models;

namespace Aegis.Security.Core.Abstractions;

public interface IMenuBuilder
{
    Task<MenuTreeDto> BuildForUserAsync(Guid userId, CancellationToken ct = default);
    Task InvalidateAsync(Guid? userId = null, CancellationToken ct = default);
}
