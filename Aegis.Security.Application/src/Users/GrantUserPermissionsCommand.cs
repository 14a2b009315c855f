/*
 * Defines a request with no return value that carries a user id, a list of permission names and a
 * Grant flag that defaults to true when omitted.
 */
using System;
using System.Collections.Generic;
using FluentValidation;
using MediatR;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Core.Enums;
using Aegis.Security.Core.Events;
using Aegis.Security.Core.Exceptions;
using Aegis.Security.Core.Options;
using Microsoft.Extensions.Options;

namespace Aegis.Security.Application.Users;

public sealed record GrantUserPermissionsCommand(
    Guid UserId,
    IReadOnlyList<string> Permissions,
    bool Grant = true) : IRequest<Unit>;
