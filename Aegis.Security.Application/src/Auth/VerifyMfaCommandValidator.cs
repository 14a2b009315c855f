/*
 * Requires an MFA token and a 6-to-11-character code, which the handler tries as an authenticator
 * code, then as a recovery code.
 */
using Aegis.Security.Application.Dtos;
using FluentValidation;
using MediatR;

namespace Aegis.Security.Application.Auth;

public sealed class VerifyMfaCommandValidator : FluentValidation.AbstractValidator<VerifyMfaCommand>
{
    public VerifyMfaCommandValidator()
    {
        RuleFor(x => x.MfaToken).NotEmpty();
        RuleFor(x => x.Code).NotEmpty().MinimumLength(6).MaximumLength(11);
    }
}
