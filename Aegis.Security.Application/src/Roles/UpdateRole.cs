/*
 * Changes a role's display name and description, then updates, saves and returns it as a RoleDto.
 * A missing role throws AegisNotFoundException.
 */
using MediatR;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Exceptions;
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;

namespace Aegis.Security.Application.Roles;

public sealed record UpdateRoleCommand(Guid Id, string? DisplayName, string? Description) : IRequest<RoleDto>;

public sealed class UpdateRoleHandler : IRequestHandler<UpdateRoleCommand, RoleDto>
{
    private readonly IAegisRepo _repo;
    public UpdateRoleHandler(IAegisRepo repo) => _repo = repo;

    public async Task<RoleDto> Handle(UpdateRoleCommand cmd, CancellationToken ct)
    {
        var r = await _repo.GetRoleAsync(cmd.Id, ct) ?? throw new AegisNotFoundException("Role", cmd.Id);
        // A null field means the value is left unchanged. An empty string is not null, so it
        // overwrites the stored value.
        if (cmd.DisplayName is not null) r.DisplayName = cmd.DisplayName;
        if (cmd.Description is not null) r.Description = cmd.Description;
        await _repo.UpdateRoleAsync(r, ct);
        await _repo.SaveAsync(ct);
        return r.ToDto();
    }
}
