/*
 * Creates a role from a name, a display name, an optional description and optional permission
 * names. The validator requires Name and DisplayName to be non-empty and at most 128 characters.
 * The handler rejects a name whose upper-invariant form already exists. It builds the role with a
 * new Guid and creation time, attaches grants for the listed permissions, saves once and returns
 * the role as a RoleDto.
 */
using MediatR;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Exceptions;
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using FluentValidation;

namespace Aegis.Security.Application.Roles;

public sealed record CreateRoleCommand(string Name, string DisplayName, string? Description, IReadOnlyList<string>? Permissions = null) : IRequest<RoleDto>;

public sealed class CreateRoleCommandValidator : AbstractValidator<CreateRoleCommand>
{
    public CreateRoleCommandValidator()
    {
        RuleFor(x => x.Name).NotEmpty().MaximumLength(128);
        RuleFor(x => x.DisplayName).NotEmpty().MaximumLength(128);
    }
}

public sealed class CreateRoleHandler : IRequestHandler<CreateRoleCommand, RoleDto>
{
    private readonly IAegisRepo _repo;
    private readonly IAegisClock _clock;
    public CreateRoleHandler(IAegisRepo repo, IAegisClock clock)
    {
        _repo = repo; _clock = clock;
    }

    public async Task<RoleDto> Handle(CreateRoleCommand cmd, CancellationToken ct)
    {
        // The lookup uses the upper-invariant name, matching NormalizedName below, so "admin" and
        // "Admin" conflict with each other.
        var exists = await _repo.GetRoleByNameAsync(cmd.Name.ToUpperInvariant(), ct);
        if (exists is not null) throw new AegisConflictException("Role already exists.");

        var role = new AegisRole
        {
            Id = Guid.NewGuid(),
            Name = cmd.Name,
            NormalizedName = cmd.Name.ToUpperInvariant(),
            DisplayName = cmd.DisplayName,
            Description = cmd.Description,
            CreatedAt = _clock.UtcNow
        };
        await _repo.AddRoleAsync(role, ct);

        // A null or empty permission list creates the role with no grants.
        if (cmd.Permissions is { Count: > 0 })
        {
            foreach (var pn in cmd.Permissions)
            {
                var p = await _repo.GetPermissionByNameAsync(pn, ct);
                // Unknown permission names are skipped silently here, whereas
                // AssignRolePermissionsHandler throws for them.
                if (p is null) continue;
                role.RolePermissions.Add(new Aegis.Security.Core.Entities.Joins.RolePermission
                {
                    RoleId = role.Id,
                    PermissionId = p.Id,
                    GrantedAt = _clock.UtcNow
                });
            }
        }

        await _repo.SaveAsync(ct);
        return role.ToDto();
    }
}
