/*
 * Holds the MediatR requests and handlers that list, create, update and delete modules through the
 * injected IAegisRepo, returning DTOs built by Mapping.ToDto. Each write handler stages its change
 * on the repository and then calls SaveAsync, so the change is committed within the same handler
 * call. Create is guarded by a lookup by name, and a FluentValidation validator declares the
 * limits on Name and DisplayName. Update and delete first load the module by Id and throw a
 * not-found exception when it is absent, so nothing is written for an unknown Id.
 */
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Exceptions;
using MediatR;
using FluentValidation;
using Aegis.Security.Application.Common;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Exceptions;
using MediatR;

namespace Aegis.Security.Application.Modules;

public sealed record ListModulesQuery() : IRequest<IReadOnlyList<Dtos.ModuleDto>>;
/// <summary>
/// Order defaults to 0 when the caller omits it.
/// </summary>
public sealed record CreateModuleCommand(string Name, string DisplayName, string? Description, string? Icon, int Order = 0) : IRequest<Dtos.ModuleDto>;
/// <summary>
/// Null fields mean "leave unchanged" in the handler, so a field cannot be cleared through this
/// command; for example, Description = null keeps the stored description.
/// </summary>
public sealed record UpdateModuleCommand(Guid Id, string? DisplayName, string? Description, string? Icon, int? Order) : IRequest<Dtos.ModuleDto>;
public sealed record DeleteModuleCommand(Guid Id) : IRequest<Unit>;

public sealed class CreateModuleCommandValidator : AbstractValidator<CreateModuleCommand> {
    /// <summary>
    /// Name must be non-empty and at most 128 characters, and DisplayName non-empty and at most
    /// 256; Description, Icon and Order carry no rules here.
    /// </summary>
    public CreateModuleCommandValidator() { RuleFor(x => x.Name).NotEmpty().MaximumLength(128); RuleFor(x => x.DisplayName).NotEmpty().MaximumLength(256); }
}

public sealed class ListModulesHandler : IRequestHandler<ListModulesQuery, IReadOnlyList<Dtos.ModuleDto>> {
    private readonly IAegisRepo _repo;
    public ListModulesHandler(IAegisRepo repo) => _repo = repo;
    public async Task<IReadOnlyList<Dtos.ModuleDto>> Handle(ListModulesQuery q, CancellationToken ct)
        => (await _repo.ListModulesAsync(ct)).Select(Mapping.ToDto).ToList();
}

public sealed class CreateModuleHandler : IRequestHandler<CreateModuleCommand, Dtos.ModuleDto> {
    private readonly IAegisRepo _repo;
    public CreateModuleHandler(IAegisRepo repo) => _repo = repo;
    public async Task<Dtos.ModuleDto> Handle(CreateModuleCommand cmd, CancellationToken ct) {
        // A module with the same name makes this throw a conflict before any entity is built or
        // staged.
        if (await _repo.GetModuleByNameAsync(cmd.Name, ct) is not null) throw new AegisConflictException("Module already exists.");
        var m = new AegisModule { Id = Guid.NewGuid(), Name = cmd.Name, DisplayName = cmd.DisplayName, Description = cmd.Description, Icon = cmd.Icon, Order = cmd.Order };
        await _repo.AddModuleAsync(m, ct); await _repo.SaveAsync(ct);
        // The DTO is mapped from the local entity, including the Guid generated above, not re-read
        // from the repository.
        return Mapping.ToDto(m);
    }
}

public sealed class UpdateModuleHandler : IRequestHandler<UpdateModuleCommand, Dtos.ModuleDto> {
    private readonly IAegisRepo _repo;
    public UpdateModuleHandler(IAegisRepo repo) => _repo = repo;
    public async Task<Dtos.ModuleDto> Handle(UpdateModuleCommand cmd, CancellationToken ct) {
        var m = await _repo.GetModuleAsync(cmd.Id, ct) ?? throw new AegisNotFoundException("Module", cmd.Id);
        if (cmd.DisplayName != null) m.DisplayName = cmd.DisplayName;
        if (cmd.Description != null) m.Description = cmd.Description;
        if (cmd.Icon != null) m.Icon = cmd.Icon;
        // HasValue is tested rather than the value, so an explicit Order of 0 is applied.
        if (cmd.Order.HasValue) m.Order = cmd.Order.Value;
        await _repo.UpdateModuleAsync(m, ct); await _repo.SaveAsync(ct);
        return Mapping.ToDto(m);
    }
}

public sealed class DeleteModuleHandler : IRequestHandler<DeleteModuleCommand, Unit> {
    private readonly IAegisRepo _repo;
    public DeleteModuleHandler(IAegisRepo repo) => _repo = repo;
    public async Task<Unit> Handle(DeleteModuleCommand cmd, CancellationToken ct) {
        var m = await _repo.GetModuleAsync(cmd.Id, ct) ?? throw new AegisNotFoundException("Module", cmd.Id);
        // Modules flagged IsSystem are refused with a conflict before the delete is staged.
        if (m.IsSystem) throw new AegisConflictException("System modules cannot be deleted.");
        // The delete is requested by Id, after the load above has confirmed that the module
        // exists.
        await _repo.DeleteModuleAsync(cmd.Id, ct); await _repo.SaveAsync(ct);
        return Unit.Value;
    }
}
