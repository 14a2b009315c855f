/*
 * Registers a new account. The validator checks the shape of the user name, email and password.
 * The handler then rejects a name or email that is already taken, builds and stores the user,
 * attaches the "User" role when that role exists, saves once and raises a creation event. The
 * password checks sit in a shared extension so the same option-driven rules can back other
 * commands.
 */
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Core.Enums;
using Aegis.Security.Core.Events;
using Aegis.Security.Core.Exceptions;
using Aegis.Security.Core.Options;
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Options;

#pragma warning disable IDE0130
namespace Aegis.Security.Application.Auth;
#pragma warning restore IDE0130

public sealed record RegisterUserCommand(
    string UserName, string Email, string Password,
    string? DisplayName = null, string? PhoneNumber = null) : IRequest<UserDto>;

public sealed class RegisterUserCommandValidator : AbstractValidator<RegisterUserCommand>
{
    public RegisterUserCommandValidator(IOptions<AegisOptions> opts)
    {
        var p = opts.Value.Password;

        // UserName must be free of control / angle-bracket characters - these would be stored
        // verbatim and rendered by any consumer-side UI. Only ASCII letters, digits, and
        // common safe symbols used in internal identifiers are allowed.
        RuleFor(x => x.UserName).NotEmpty().MaximumLength(256)
            .Matches(@"^[A-Za-z0-9._\-@+]+$")
            .WithMessage("UserName may contain only letters, digits, and the characters . _ - @ +");

        // 320 characters is the cap for an email; this matches the 256-character limits on the
        // other fields.
        RuleFor(x => x.Email).NotEmpty().EmailAddress().MaximumLength(320);
        RuleFor(x => x.Password).PasswordRules(p);
    }
}

/// <summary>The password rules that registration and a reset share.</summary>
internal static class PasswordRuleExtensions
{
    /// <summary>
    /// Each Must passes outright when its option flag is off. For example, with RequireMixedCase
    /// on, "abc123" fails because it has no upper-case letter. Any character that is not a letter
    /// or digit counts as a symbol, so a space or underscore satisfies RequireSymbol.
    /// </summary>
    public static IRuleBuilderOptions<T, string> PasswordRules<T>(this IRuleBuilder<T, string> rule, PasswordOptions p) =>
        rule
            .NotEmpty().MinimumLength(p.MinLength).MaximumLength(256)
            .Must(pw => !p.RequireMixedCase || (pw.Any(char.IsUpper) && pw.Any(char.IsLower)))
                .WithMessage("Password must contain upper and lower case letters.")
            .Must(pw => !p.RequireDigit || pw.Any(char.IsDigit))
                .WithMessage("Password must contain at least one digit.")
            .Must(pw => !p.RequireSymbol || pw.Any(c => !char.IsLetterOrDigit(c)))
                .WithMessage("Password must contain at least one symbol.");
}

public sealed class RegisterUserHandler : IRequestHandler<RegisterUserCommand, UserDto>
{
    private readonly IAegisRepo _repo;
    private readonly IPasswordHasher _hasher;
    private readonly IAegisClock _clock;
    private readonly IDomainEventDispatcher _events;
    private readonly AegisOptions _opts;

    public RegisterUserHandler(IAegisRepo repo, IPasswordHasher hasher, IAegisClock clock,
        IDomainEventDispatcher events, IOptions<AegisOptions> opts)
    { _repo = repo; _hasher = hasher; _clock = clock; _events = events; _opts = opts.Value; }

    public async Task<UserDto> Handle(RegisterUserCommand cmd, CancellationToken ct)
    {
        // Uniqueness is checked on the invariant upper-case form, so "alice" and "ALICE" collide.
        // Stored names use the same normalization.
        if (await _repo.GetUserByNormalizedNameAsync(cmd.UserName.ToUpperInvariant(), ct) is not null)
        {
            throw new AegisConflictException("Username already exists.");
        }

        if (await _repo.GetUserByNormalizedEmailAsync(cmd.Email.ToUpperInvariant(), ct) is not null)
            throw new AegisConflictException("Email already in use.");

        // This runs only after both lookups found no live match, and before the new user is added.
        await DeletedIdentifierReclaim.ReclaimAsync(_repo, cmd.UserName, ct);

        var user = new AegisUser
        {
            Id = Guid.NewGuid(),
            UserName = cmd.UserName,
            NormalizedUserName = cmd.UserName.ToUpperInvariant(),
            Email = cmd.Email,
            NormalizedEmail = cmd.Email.ToUpperInvariant(),
            DisplayName = cmd.DisplayName,
            PhoneNumber = cmd.PhoneNumber,
            PasswordHash = await _hasher.HashAsync(cmd.Password, ct),
            SecurityStamp = Guid.NewGuid().ToString("N"),
            ConcurrencyStamp = Guid.NewGuid().ToString("N"),
            Status = _opts.Authentication.RequireConfirmedEmail ? UserStatus.PendingConfirmation : UserStatus.Active,
            EmailConfirmed = false,
            CreatedAt = _clock.UtcNow,
        };

        await _repo.AddUserAsync(user, ct);

        const string defaultRoleName = "User";
        // The role is looked up by its normalized name "USER". If no such role exists, the user is
        // still created, just with no role.
        var defaultRole = await _repo.GetRoleByNameAsync(defaultRoleName.ToUpperInvariant(), ct);
        if (defaultRole is not null)
            user.UserRoles.Add(new UserRole { UserId = user.Id, RoleId = defaultRole.Id, AssignedAt = _clock.UtcNow });

        // One save persists the user and the role link together. The event is raised only after
        // the save returns, so a failed save raises no event.
        await _repo.SaveAsync(ct);
        await _events.DispatchAsync(new UserCreatedEvent(user.Id), ct);
        // The DTO lists exactly the role assigned above. Permissions are left empty rather than
        // evaluated.
        return Mapping.ToDto(user, defaultRole is null ? [] : [defaultRole.Name], []);
    }
}
