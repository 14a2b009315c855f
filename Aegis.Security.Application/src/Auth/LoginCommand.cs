/*
 * A login request carries a user name, a password and an optional device id, and the validator
 * requires both strings to be non-empty and at most 256 characters.
 */
using FluentValidation;
using MediatR;

namespace Aegis.Security.Application.Auth;

public sealed record LoginCommand(string UserName, string Password, string? DeviceId = null)
    : IRequest<Aegis.Security.Application.Dtos.LoginResultDto>;

public sealed class LoginCommandValidator : FluentValidation.AbstractValidator<LoginCommand>
{
    public LoginCommandValidator()
    {
        RuleFor(x => x.UserName).NotEmpty().MaximumLength(256);
        RuleFor(x => x.Password).NotEmpty().MaximumLength(256);
    }
}
