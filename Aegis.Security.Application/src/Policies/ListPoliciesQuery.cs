/*
 * Defines the parameterless MediatR request whose answer is a read-only list of PolicyDto.
 */
using MediatR;
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Core.Abstractions;

namespace Aegis.Security.Application.Policies;

public sealed record ListPoliciesQuery() : IRequest<IReadOnlyList<PolicyDto>>;
