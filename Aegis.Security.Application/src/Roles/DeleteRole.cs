/*
 * Deletes a role by id, then saves. It throws not-found when the role does not exist and a
 * conflict when the role is marked IsSystem.
 */
using MediatR;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Exceptions;

namespace Aegis.Security.Application.Roles;

public sealed record DeleteRoleCommand(Guid Id) : IRequest<Unit>;

public sealed class DeleteRoleHandler : IRequestHandler<DeleteRoleCommand, Unit>
{
    private readonly IAegisRepo _repo;
    public DeleteRoleHandler(IAegisRepo repo) => _repo = repo;

    public async Task<Unit> Handle(DeleteRoleCommand cmd, CancellationToken ct)
    {
        var r = await _repo.GetRoleAsync(cmd.Id, ct) ?? throw new AegisNotFoundException("Role", cmd.Id);
        // The IsSystem check runs before deletion, so a system role is never passed to
        // DeleteRoleAsync.
        if (r.IsSystem) throw new AegisConflictException("System roles cannot be deleted.");
        await _repo.DeleteRoleAsync(cmd.Id, ct);
        await _repo.SaveAsync(ct);
        return Unit.Value;
    }
}
