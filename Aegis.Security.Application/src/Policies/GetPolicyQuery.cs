/*
 * Defines the MediatR request that looks up one policy by its Guid and yields a PolicyDto.
 */
using MediatR;
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Exceptions;

namespace Aegis.Security.Application.Policies;

public sealed record GetPolicyQuery(Guid Id) : IRequest<PolicyDto>;
