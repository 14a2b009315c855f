using Aegis.Security.Application.Dtos;
using MediatR;

namespace Aegis.Security.Application.Users;

/// <summary>Creates a user.</summary>
public sealed record CreateUserCommand(
    string UserName,
    string Email,
    string Password,
    string? DisplayName,
    IReadOnlyList<string>? Roles) : IRequest<UserDto>;

/// <summary>Updates mutable profile fields for an existing user.</summary>
public sealed record UpdateUserCommand(
    Guid Id,
    string? Email,
    string? DisplayName,
    string? PhoneNumber,
    bool? EmailConfirmed) : IRequest<UserDto>;

/// <summary>Deletes a user by identifier.</summary>
public sealed record DeleteUserCommand(Guid Id) : IRequest<Unit>;

/// <summary>Locks the user account, optionally for a number of minutes.</summary>
public sealed record LockUserCommand(Guid Id, int? Minutes) : IRequest<Unit>;

/// <summary>Clears any security lock on the user account.</summary>
public sealed record UnlockUserCommand(Guid Id) : IRequest<Unit>;

/// <summary>Assigns or replaces roles for a user.</summary>
public sealed record AssignRolesCommand(
    Guid UserId,
    IReadOnlyList<string> RoleNames,
    bool Replace = false) : IRequest<Unit>;
