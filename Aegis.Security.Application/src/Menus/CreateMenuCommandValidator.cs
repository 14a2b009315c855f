/*
 * Rejects a create-menu command whose Name or DisplayName is empty or longer than 256 characters.
 */
using FluentValidation;
using MediatR;

namespace Aegis.Security.Application.Menus;

public sealed class CreateMenuCommandValidator : AbstractValidator<CreateMenuCommand>
{
    public CreateMenuCommandValidator()
    {
        RuleFor(x => x.Name).NotEmpty().MaximumLength(256);
        RuleFor(x => x.DisplayName).NotEmpty().MaximumLength(256);
    }
}
