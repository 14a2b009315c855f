/*
 * Declares the MediatR request that trades an MFA challenge token and one-time code, with an
 * optional device id, for a LoginResultDto.
 */
using Aegis.Security.Application.Dtos;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Enums;
using Aegis.Security.Core.Exceptions;
using Aegis.Security.Core.Options;
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Options;

namespace Aegis.Security.Application.Auth;

public sealed record VerifyMfaCommand(string MfaToken, string Code, string? DeviceId = null) : IRequest<LoginResultDto>;
