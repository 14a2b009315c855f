/*
 * Returns a page of users as DTOs. Skip, take and search text go straight to the repository, and
 * each user is mapped with its loaded role names.
 */
using System.Collections.Generic;
using MediatR;
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Core.Exceptions;

namespace Aegis.Security.Application.Users;

public sealed class ListUsersHandler : IRequestHandler<ListUsersQuery, IReadOnlyList<UserDto>>
{
    private readonly IAegisRepo _repo;
    public ListUsersHandler(IAegisRepo repo) { _repo = repo; }

    public async Task<IReadOnlyList<UserDto>> Handle(ListUsersQuery q, CancellationToken ct)
    {
        var users = await _repo.ListUsersAsync(q.Skip, q.Take, q.Search, ct);
        return users.Select(u =>
        {
            // Roles stay an unmaterialized sequence passed to ToDto, and empty names from links
            // without a loaded Role are filtered out.
            var roles = u.UserRoles.Select(r => r.Role?.Name ?? string.Empty).Where(s => s.Length > 0);
            return Mapping.ToDto(u, roles);
        }).ToList();
    }
}
