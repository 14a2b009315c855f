/*
 * Lists the roles as RoleDtos with the ids of their linked policies. Roles and a role-to-policies
 * map come from two repository calls, then each role is mapped through ToDto.
 */
using MediatR;
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Core.Abstractions;

namespace Aegis.Security.Application.Roles;

public sealed record ListRolesQuery() : IRequest<IReadOnlyList<RoleDto>>;

public sealed class ListRolesHandler : IRequestHandler<ListRolesQuery, IReadOnlyList<RoleDto>>
{
    private readonly IAegisRepo _repo;
    public ListRolesHandler(IAegisRepo repo) => _repo = repo;

    public async Task<IReadOnlyList<RoleDto>> Handle(ListRolesQuery q, CancellationToken ct)
    {
        var roles = await _repo.ListRolesAsync(ct);
        var policyMap = await _repo.GetRolePoliciesAsync(ct);

        return roles.Select(r =>
        {
            var dto = r.ToDto();
            // A role missing from the map, or with an empty list, keeps the PolicyIds that ToDto
            // produced. Otherwise a copy of the DTO is made holding that role's policy ids.
            if (policyMap.TryGetValue(r.Id, out var policies) && policies.Count > 0)
            {
                return dto with { PolicyIds = policies.Select(p => p.Id).ToList() };
            }
            return dto;
        }).ToList();
    }
}
