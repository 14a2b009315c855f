/*
 * MediatR request records for creating, updating and deleting policies and for linking policy IDs
 * to a route, menu or role, plus a FluentValidation validator for the create request. Create and
 * update requests return a PolicyDto, while delete and assign requests return Unit.
 */
using Aegis.Security.Application.Dtos;
using FluentValidation;
using MediatR;

namespace Aegis.Security.Application.Policies;

public sealed record CreatePolicyCommand(
    string Name,
    string DisplayName,
    string? Description,
    string Effect,
    string Combinator,
    int Priority,
    bool IsActive,
    IReadOnlyList<PolicyRuleInput> Rules
) : IRequest<PolicyDto>;

public sealed record UpdatePolicyCommand(
    Guid Id,
    string DisplayName,
    string? Description,
    string Effect,
    string Combinator,
    int? Priority,
    bool? IsActive,
    IReadOnlyList<PolicyRuleInput> Rules
) : IRequest<PolicyDto>;

public sealed record DeletePolicyCommand(Guid Id) : IRequest<Unit>;

public sealed record PolicyRuleInput(
    string RuleType,
    string Operator,
    string Attribute,
    string ExpectedValue,
    int Order
);

/// <summary>
/// Replace defaults to true, so a caller that omits it sends true.
/// </summary>
public sealed record AssignRoutePoliciesCommand(
    Guid RouteId,
    IReadOnlyList<Guid> PolicyIds,
    bool Replace = true
) : IRequest<Unit>;

public sealed record AssignMenuPoliciesCommand(
    Guid MenuId,
    IReadOnlyList<Guid> PolicyIds,
    bool Replace = true
) : IRequest<Unit>;

public sealed record AssignRolePoliciesCommand(
    Guid RoleId,
    IReadOnlyList<Guid> PolicyIds,
    bool Replace = true
) : IRequest<Unit>;

/// <summary>
/// Only name, display name, effect and combinator are checked, so an empty Rules list passes.
/// </summary>
public sealed class CreatePolicyValidator : AbstractValidator<CreatePolicyCommand>
{
    public CreatePolicyValidator()
    {
        // NotEmpty rejects null, empty and whitespace-only strings.
        RuleFor(x => x.Name).NotEmpty().MaximumLength(256);
        RuleFor(x => x.DisplayName).NotEmpty().MaximumLength(256);
        // The comparison is exact and case-sensitive: "Allow" or a null value fails with this
        // message.
        RuleFor(x => x.Effect).Must(e => e is "allow" or "deny").WithMessage("Effect must be 'allow' or 'deny'.");
        RuleFor(x => x.Combinator).Must(c => c is "all" or "any").WithMessage("Combinator must be 'all' or 'any'.");
    }
}
