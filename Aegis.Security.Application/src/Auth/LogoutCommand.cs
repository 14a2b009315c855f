/*
 * Signs a user out by revoking the supplied refresh token; the validator adds no rules, and the
 * handler skips revocation for null, empty or whitespace tokens.
 */
using Aegis.Security.Core.Abstractions;
using FluentValidation;
using MediatR;

namespace Aegis.Security.Application.Auth;

public sealed record LogoutCommand(string RefreshToken) : IRequest<Unit>;

public sealed class LogoutCommandValidator : AbstractValidator<LogoutCommand>
{
    public LogoutCommandValidator()
    {
        // Empty refresh token is OK — handler treats it as a no-op.
    }
}

public sealed class LogoutHandler : IRequestHandler<LogoutCommand, Unit>
{
    private readonly ITokenService _tokens;

    public LogoutHandler(ITokenService tokens) => _tokens = tokens;

    public async Task<Unit> Handle(LogoutCommand cmd, CancellationToken ct)
    {
        // Whitespace-only tokens never reach RevokeAsync, and Unit is returned either way.
        if (!string.IsNullOrWhiteSpace(cmd.RefreshToken))
            await _tokens.RevokeAsync(cmd.RefreshToken, "User logout", ct);
        return Unit.Value;
    }
}
