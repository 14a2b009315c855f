/*
 * Creates a user account and returns it as a DTO. It rejects a user name or email already taken,
 * comparing upper-cased forms, then runs the reclaim step for the user name. It builds the user
 * with a hashed password and fresh stamps and attaches any requested roles that exist. A single
 * save follows, then a created event.
 */
using System.Linq;
using MediatR;
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Core.Enums;
using Aegis.Security.Core.Events;
using Aegis.Security.Core.Exceptions;

namespace Aegis.Security.Application.Users;

public sealed class CreateUserHandler : IRequestHandler<CreateUserCommand, UserDto>
{
    private readonly IAegisRepo _repo;
    private readonly IPasswordHasher _hasher;
    private readonly IAegisClock _clock;
    private readonly IDomainEventDispatcher _events;

    public CreateUserHandler(IAegisRepo repo, IPasswordHasher hasher, IAegisClock clock, IDomainEventDispatcher events)
    {
        _repo = repo; _hasher = hasher; _clock = clock; _events = events;
    }

    public async Task<UserDto> Handle(CreateUserCommand cmd, CancellationToken ct)
    {
        var normalizedName = cmd.UserName.ToUpperInvariant();
        var normalizedEmail = cmd.Email.ToUpperInvariant();
        // The uniqueness checks use the normalized forms, so "alice" and "ALICE" collide; a hit
        // throws a conflict before anything is added.
        if (await _repo.GetUserByNormalizedNameAsync(normalizedName, ct) is not null)
            throw new AegisConflictException("Username already exists.");
        if (await _repo.GetUserByNormalizedEmailAsync(normalizedEmail, ct) is not null)
            throw new AegisConflictException("Email already in use.");

        // Runs only after both conflict checks pass and before the new user is added.
        await DeletedIdentifierReclaim.ReclaimAsync(_repo, cmd.UserName, ct);

        var user = new AegisUser
        {
            Id = Guid.NewGuid(),
            UserName = cmd.UserName,
            NormalizedUserName = cmd.UserName.ToUpperInvariant(),
            Email = cmd.Email,
            NormalizedEmail = cmd.Email.ToUpperInvariant(),
            DisplayName = cmd.DisplayName,
            PasswordHash = await _hasher.HashAsync(cmd.Password, ct),
            SecurityStamp = Guid.NewGuid().ToString("N"),
            ConcurrencyStamp = Guid.NewGuid().ToString("N"),
            Status = UserStatus.Active,
            EmailConfirmed = false,
            CreatedAt = _clock.UtcNow
        };
        // Role links are added to the user after AddUserAsync, and the only SaveAsync in this
        // method comes after them.
        await _repo.AddUserAsync(user, ct);

        if (cmd.Roles is { Count: > 0 })
        {
            foreach (var rn in cmd.Roles)
            {
                var role = await _repo.GetRoleByNameAsync(rn.ToUpperInvariant(), ct);
                // Unknown role names are skipped silently here, whereas AssignRolesHandler throws
                // not-found for them.
                if (role is null) continue;
                user.UserRoles.Add(new UserRole { UserId = user.Id, RoleId = role.Id, AssignedAt = _clock.UtcNow });
            }
        }

        await _repo.SaveAsync(ct);
        await _events.DispatchAsync(new UserCreatedEvent(user.Id), ct);

        // Names come from each link's Role navigation, but links created above set only RoleId. A
        // null Role yields an empty string that the filter drops, so the returned list can be
        // shorter than the roles assigned.
        var roles = user.UserRoles.Select(r => r.Role?.Name ?? string.Empty).Where(s => s.Length > 0).ToList();
        return Mapping.ToDto(user, roles);
    }
}
