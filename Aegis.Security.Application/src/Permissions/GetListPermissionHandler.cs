/*
 * Declares the MediatR request records for listing, creating, updating and deleting permissions,
 * with a FluentValidation validator for the create command. The list query is served here by
 * ListPermissionsHandler, which reads every permission through IAegisRepo and maps each one to a
 * PermissionDto.
 */
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Core.Abstractions;
using FluentValidation;
using MediatR;

namespace Aegis.Security.Application.Permissions;

#region Aegis.Security.Application/Permissions/ListPermissionsQuery.cs
/// <summary>
/// Carries no data because the query always returns the full permission set.
/// </summary>
public sealed record ListPermissionsQuery
     : IRequest<IReadOnlyList<PermissionDto>>;
#endregion

#region Aegis.Security.Application/Permissions/CreatePermissionCommand + Validator
public sealed record CreatePermissionCommand(string Name,
                      string DisplayName, string? Description, Guid? ModuleId)
    : IRequest<PermissionDto>;

/// <summary>
/// Only Name and DisplayName are constrained, so Description and ModuleId may be null or any value.
/// </summary>
public sealed class CreatePermissionCommandValidator : AbstractValidator<CreatePermissionCommand>
{
    public CreatePermissionCommandValidator()
    {
        // Name must start with a letter, followed by letters, digits, dots, underscores or
        // hyphens: "orders.read" passes, while "1orders" and "orders read" fail.
        RuleFor(x => x.Name)
            .NotEmpty().MaximumLength(256).Matches(@"^[A-Za-z][A-Za-z0-9._-]*$");
        RuleFor(x => x.DisplayName).NotEmpty().MaximumLength(256);
    }
}

#endregion

#region Aegis.Security.Application/Permissions/UpdatePermissionCommand
/// <summary>
/// Every field except Id is nullable in this command.
/// </summary>
public sealed record UpdatePermissionCommand(Guid Id,
                      string? DisplayName, string? Description, Guid? ModuleId)
    : IRequest<PermissionDto>;
#endregion

#region Aegis.Security.Application/Permissions/DeletePermissionCommand
public sealed record DeletePermissionCommand(Guid Id) : IRequest<Unit>;

#endregion

#region Aegis.Security.Application/Permissions/ListPermissionsHandler
/// <summary>Handles <see cref="ListPermissionsQuery"/>.</summary>
public sealed class ListPermissionsHandler
    : IRequestHandler<ListPermissionsQuery, IReadOnlyList<PermissionDto>>
{
    /// <summary>
    /// Injected repository, the handler's only dependency.
    /// </summary>
    private readonly IAegisRepo _repo;
    public ListPermissionsHandler(IAegisRepo repo) => _repo = repo;

    /// <summary>
    /// ToList materialises the mapped sequence so the caller gets a concrete list rather than a
    /// lazy query over the repository result.
    /// </summary>
    public async Task<IReadOnlyList<PermissionDto>> Handle(
        ListPermissionsQuery q, CancellationToken ct)
        => (await _repo.ListPermissionsAsync(ct)).Select(Mapping.ToDto).ToList();
}

#endregion
