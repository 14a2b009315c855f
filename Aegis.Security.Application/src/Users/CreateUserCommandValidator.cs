/*
 * Validates create-user requests. User name, email and password must be non-empty and within
 * length caps, the email must look like an address, and the password must meet the configured
 * minimum length.
 */
using FluentValidation;
using MediatR;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Core.Events;
using Aegis.Security.Core.Exceptions;
using Aegis.Security.Core.Options;
using Microsoft.Extensions.Options;

namespace Aegis.Security.Application.Users;

public sealed class CreateUserCommandValidator : AbstractValidator<CreateUserCommand>
{
    public CreateUserCommandValidator(IOptions<AegisOptions> opts)
    {
        var pw = opts.Value.Password;
        RuleFor(x => x.UserName).NotEmpty().MaximumLength(256);
        RuleFor(x => x.Email).NotEmpty().EmailAddress().MaximumLength(320);
        // These are the same password bounds as the admin reset validator, and MinLength is read
        // from the options when the validator is constructed.
        RuleFor(x => x.Password).NotEmpty().MinimumLength(pw.MinLength).MaximumLength(256);
    }
}
