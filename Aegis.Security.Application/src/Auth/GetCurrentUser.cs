/*
 * Returns the signed-in user as a DTO with role names and effective permission strings. It throws
 * when the context holds no user id or no user exists for it. Permissions come from the evaluator
 * by user id, and roles come from the loaded user's role links.
 */
using MediatR;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Application.Common;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Exceptions;

namespace Aegis.Security.Application.Auth;

public sealed record GetCurrentUserQuery : IRequest<UserDto>;

public sealed class GetCurrentUserHandler : IRequestHandler<GetCurrentUserQuery, UserDto>
{
    private readonly IAegisRepo _repo;
    private readonly IAegisUserContext _userCtx;
    private readonly IPermissionEvaluator _eval;

    public GetCurrentUserHandler(IAegisRepo repo, IAegisUserContext userCtx, IPermissionEvaluator eval)
    {
        _repo = repo;
        _userCtx = userCtx;
        _eval = eval;
    }

    public async Task<UserDto> Handle(GetCurrentUserQuery req, CancellationToken ct)
    {
        var userId = _userCtx.UserId ?? throw new AegisAuthException("unauthenticated", "Not signed in.");
        var user = await _repo.GetUserAsync(userId, ct) ?? throw new AegisNotFoundException("User", userId);
        var perms = await _eval.GetEffectiveStringsAsync(user.Id, ct);
        // Filter massively on the DTO-Mapper-Layer, as the role-names shall never be null or empty.
        var roles = user.UserRoles.Select(r => r.Role?.Name ?? "").Where(s => s.Length > 0).ToList();
        return user.ToDto(roles, perms);
    }
}
