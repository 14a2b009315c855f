/*
 * Defines the admin password-reset request, which carries a target user id and a new password and
 * returns no value, plus a validator that checks the new password against configured length rules.
 */
using System;
using FluentValidation;
using MediatR;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Core.Enums;
using Aegis.Security.Core.Events;
using Aegis.Security.Core.Exceptions;
using Aegis.Security.Core.Options;
using Microsoft.Extensions.Options;

namespace Aegis.Security.Application.Users;

public sealed record AdminResetPasswordCommand(Guid UserId, string NewPassword) : IRequest<Unit>;

public sealed class AdminResetPasswordCommandValidator : AbstractValidator<AdminResetPasswordCommand>
{
    public AdminResetPasswordCommandValidator(IOptions<AegisOptions> opts)
    {
        var pw = opts.Value.Password;
        // The minimum comes from the configured password options and is read once, when the
        // validator is built; the 256 cap is fixed here.
        RuleFor(x => x.NewPassword).NotEmpty().MinimumLength(pw.MinLength).MaximumLength(256);
    }
}
