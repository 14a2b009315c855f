/*
 * Defines the MediatR request for creating a policy, carrying its settings and rule inputs and
 * answered with a PolicyDto.
 */
using MediatR;
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;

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
