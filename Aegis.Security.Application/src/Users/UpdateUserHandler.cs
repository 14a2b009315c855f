/*
 * Applies a partial update to a user, changing only the fields the command supplies, then saves
 * and returns the user as a DTO.
 */
using System;
using MediatR;
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Exceptions;

namespace Aegis.Security.Application.Users;

public sealed class UpdateUserHandler : IRequestHandler<UpdateUserCommand, UserDto>
{
    private readonly IAegisRepo _repo;
    public UpdateUserHandler(IAegisRepo repo) { _repo = repo; }

    public async Task<UserDto> Handle(UpdateUserCommand cmd, CancellationToken ct)
    {
        var user = await _repo.GetUserAsync(cmd.Id, ct) ?? throw new AegisNotFoundException("User", cmd.Id);
        if (!string.IsNullOrWhiteSpace(cmd.Email) && !cmd.Email.Equals(user.Email, StringComparison.OrdinalIgnoreCase))
        {
            user.Email = cmd.Email;
            user.NormalizedEmail = cmd.Email.ToUpperInvariant();
            user.EmailConfirmed = false;
        }
        if (cmd.DisplayName is not null) user.DisplayName = cmd.DisplayName;
        if (cmd.PhoneNumber is not null) user.PhoneNumber = cmd.PhoneNumber;
        // This runs after the email block, so an explicit EmailConfirmed value overrides the reset
        // from an email change in the same command.
        if (cmd.EmailConfirmed is { } ec) user.EmailConfirmed = ec;
        await _repo.UpdateUserAsync(user, ct);
        await _repo.SaveAsync(ct);
        return Mapping.ToDto(user);
    }
}
