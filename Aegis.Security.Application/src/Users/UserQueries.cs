using Aegis.Security.Application.Dtos;
using MediatR;

namespace Aegis.Security.Application.Users;

/// <summary>Lists users with optional offset-based paging.</summary>
public sealed record ListUsersQuery(int Skip = 0, int Take = 50, string? Search = null)
    : IRequest<IReadOnlyList<UserDto>>;

/// <summary>Gets a single user by id.</summary>
public sealed record GetUserQuery(Guid Id) : IRequest<UserDto>;
