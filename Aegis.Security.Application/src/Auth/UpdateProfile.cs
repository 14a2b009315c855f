/*
 * Lets the signed-in user change their own display name and avatar URL. The handler resolves the
 * caller from the user context, applies the supplied fields, saves, and then returns the user with
 * their role names and effective permission strings.
 */
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Exceptions;
using FluentValidation;
using MediatR;

#pragma warning disable IDE0130
namespace Aegis.Security.Application.Auth;
#pragma warning restore IDE0130

public sealed record UpdateProfileCommand(string? DisplayName, string? AvatarUrl) : IRequest<UserDto>;

public sealed class UpdateProfileCommandValidator : AbstractValidator<UpdateProfileCommand>
{
    public UpdateProfileCommandValidator()
    {
        RuleFor(x => x.DisplayName).MaximumLength(256);
        RuleFor(x => x.AvatarUrl).MaximumLength(1024);
    }
}

public sealed class UpdateProfileHandler : IRequestHandler<UpdateProfileCommand, UserDto>
{
    private readonly IAegisRepo _repo;
    private readonly IAegisUserContext _user;
    private readonly IPermissionEvaluator _eval;

    public UpdateProfileHandler(IAegisRepo repo, IAegisUserContext user, IPermissionEvaluator eval)
    { _repo = repo; _user = user; _eval = eval; }

    public async Task<UserDto> Handle(UpdateProfileCommand cmd, CancellationToken ct)
    {
        // A missing user id in the context means the caller is not signed in.
        if (_user.UserId is not { } userId)
        {
            throw new AegisAuthException("unauthenticated", "Not signed in.");
        }

        var user = await _repo.GetUserAsync(userId, ct) ?? throw new AegisNotFoundException("User", userId);
        // A null field leaves the value unchanged, and blank or whitespace clears it to null.
        // Anything else is trimmed, so " Bob " is stored as "Bob". The length rules check the
        // untrimmed input.
        if (cmd.DisplayName is not null) user.DisplayName = string.IsNullOrWhiteSpace(cmd.DisplayName) ? null : cmd.DisplayName.Trim();
        if (cmd.AvatarUrl is not null) user.AvatarUrl = string.IsNullOrWhiteSpace(cmd.AvatarUrl) ? null : cmd.AvatarUrl.Trim();
        await _repo.UpdateUserAsync(user, ct);
        await _repo.SaveAsync(ct);

        var perms = await _eval.GetEffectiveStringsAsync(user.Id, ct);
        // Roles whose navigation is not loaded yield an empty name and are filtered out.
        var roles = user.UserRoles.Select(r => r.Role?.Name ?? string.Empty).Where(s => s.Length > 0).ToList();
        return Mapping.ToDto(user, roles, perms);
    }
}
