/*
 * Holds the handlers that create, update and delete permissions through IAegisRepo and return DTOs
 * via Mapping.ToDto. Create and delete call the permission evaluator's InvalidateAllAsync after
 * SaveAsync, so invalidation follows the committed change; update does not call it. Each write
 * first checks or loads the permission and throws a conflict or not-found exception before
 * anything is staged.
 */
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Exceptions;
using MediatR;
using Aegis.Security.Application.Common;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Exceptions;
using MediatR;

namespace Aegis.Security.Application.Permissions;

public sealed class CreatePermissionHandler : IRequestHandler<CreatePermissionCommand, Dtos.PermissionDto> {
    private readonly IAegisRepo _repo; private readonly IPermissionEvaluator _eval;
    public CreatePermissionHandler(IAegisRepo repo, IPermissionEvaluator eval) { _repo = repo; _eval = eval; }
    public async Task<Dtos.PermissionDto> Handle(CreatePermissionCommand cmd, CancellationToken ct) {
        // Permission names must be unique; an existing permission with the same name raises a
        // conflict and nothing is added.
        if (await _repo.GetPermissionByNameAsync(cmd.Name, ct) is not null) throw new AegisConflictException("Permission already exists.");
        var p = new AegisPermission { Id = Guid.NewGuid(), Name = cmd.Name, DisplayName = cmd.DisplayName, Description = cmd.Description, ModuleId = cmd.ModuleId };
        await _repo.AddPermissionAsync(p, ct); await _repo.SaveAsync(ct);
        // Runs only after SaveAsync returns, so a failed save leaves the evaluator untouched.
        await _eval.InvalidateAllAsync(ct);
        return Mapping.ToDto(p);
    }
}

public sealed class UpdatePermissionHandler : IRequestHandler<UpdatePermissionCommand, Dtos.PermissionDto> {
    private readonly IAegisRepo _repo;
    public UpdatePermissionHandler(IAegisRepo repo) => _repo = repo;
    public async Task<Dtos.PermissionDto> Handle(UpdatePermissionCommand cmd, CancellationToken ct) {
        var p = await _repo.GetPermissionAsync(cmd.Id, ct) ?? throw new AegisNotFoundException("Permission", cmd.Id);
        if (cmd.DisplayName != null) p.DisplayName = cmd.DisplayName;
        if (cmd.Description != null) p.Description = cmd.Description;
        // ModuleId is reassigned only when supplied, so an existing module link cannot be removed
        // through this command.
        if (cmd.ModuleId.HasValue) p.ModuleId = cmd.ModuleId;
        await _repo.UpdatePermissionAsync(p, ct); await _repo.SaveAsync(ct);
        return Mapping.ToDto(p);
    }
}

public sealed class DeletePermissionHandler : IRequestHandler<DeletePermissionCommand, Unit> {
    private readonly IAegisRepo _repo; private readonly IPermissionEvaluator _eval;
    public DeletePermissionHandler(IAegisRepo repo, IPermissionEvaluator eval) { _repo = repo; _eval = eval; }
    public async Task<Unit> Handle(DeletePermissionCommand cmd, CancellationToken ct) {
        var p = await _repo.GetPermissionAsync(cmd.Id, ct) ?? throw new AegisNotFoundException("Permission", cmd.Id);
        // Permissions flagged IsSystem are refused before the delete is staged and before any
        // invalidation.
        if (p.IsSystem) throw new AegisConflictException("System permissions cannot be deleted.");
        await _repo.DeletePermissionAsync(cmd.Id, ct); await _repo.SaveAsync(ct);
        // As in create, invalidation follows the committed delete.
        await _eval.InvalidateAllAsync(ct);
        return Unit.Value;
    }
}
