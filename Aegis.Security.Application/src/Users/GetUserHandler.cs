/*
 * Fetches one user by id, throwing not-found if absent, and returns a DTO with the user's role
 * names and the effective permission strings from the permission evaluator.
 */
using System.Linq;
using MediatR;
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Core.Exceptions;

namespace Aegis.Security.Application.Users;

public sealed class GetUserHandler : IRequestHandler<GetUserQuery, UserDto>
{
    private readonly IAegisRepo _repo;
    private readonly IPermissionEvaluator _eval;
    public GetUserHandler(IAegisRepo repo, IPermissionEvaluator eval) { _repo = repo; _eval = eval; }

    public async Task<UserDto> Handle(GetUserQuery q, CancellationToken ct)
    {
        var user = await _repo.GetUserAsync(q.Id, ct)
                   ?? throw new AegisNotFoundException("User", q.Id);

        var perms = await _eval.GetEffectiveStringsAsync(user.Id, ct);
        // Role links whose Role is not loaded map to empty strings, which are then filtered out
        // rather than returned as blank names.
        var roles = user.UserRoles.Select(r => r.Role?.Name ?? string.Empty).Where(s => s.Length > 0).ToList();
        return Mapping.ToDto(user, roles, perms);
    }
}
