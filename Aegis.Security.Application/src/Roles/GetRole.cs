/*
 * Returns one role as a RoleDto. When the repository has no role with that id, it throws
 * AegisNotFoundException carrying the "Role" label and the requested id, rather than returning
 * null.
 */
using MediatR;
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Exceptions;

namespace Aegis.Security.Application.Roles;

public sealed record GetRoleQuery(Guid Id) : IRequest<RoleDto>;

public sealed class GetRoleHandler : IRequestHandler<GetRoleQuery, RoleDto>
{
    private readonly IAegisRepo _repo;
    public GetRoleHandler(IAegisRepo repo) => _repo = repo;

    public async Task<RoleDto> Handle(GetRoleQuery q, CancellationToken ct)
    {
        var r = await _repo.GetRoleAsync(q.Id, ct) ?? throw new AegisNotFoundException("Role", q.Id);
        return r.ToDto();
    }
}
