/*
 * Rotates a refresh token. The token service swaps the presented token for a new pair, using the
 * caller's IP, user agent and device name. The handler then loads the stored record for the new
 * refresh token to find its user. It returns both tokens with the user's roles and effective
 * permissions.
 */
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Exceptions;
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using FluentValidation;
using MediatR;

namespace Aegis.Security.Application.Auth;

public sealed record RefreshTokenCommand(string RefreshToken) : IRequest<TokenResponse>;

public sealed class RefreshTokenCommandValidator : FluentValidation.AbstractValidator<RefreshTokenCommand>
{
    public RefreshTokenCommandValidator()
    {
        RuleFor(x => x.RefreshToken).NotEmpty();
    }
}

public sealed class RefreshTokenHandler : IRequestHandler<RefreshTokenCommand, TokenResponse>
{
    private readonly ITokenService _tokens;
    private readonly IRefreshTokenHasher _hasher;
    private readonly IAegisRepo _repo;
    private readonly IPermissionEvaluator _eval;
    private readonly IAegisUserContext _userContext;

    public RefreshTokenHandler(ITokenService tokens,
        IRefreshTokenHasher hasher,
        IAegisRepo repo,
        IPermissionEvaluator eval,
        IAegisUserContext userContext)
    {
        _tokens = tokens;
        _hasher = hasher;
        _repo = repo;
        _eval = eval;
        _userContext = userContext;
    }

    public async Task<TokenResponse> Handle(RefreshTokenCommand cmd, CancellationToken ct)
    {
        var ctx = _userContext.Current;
        var pair = await _tokens.RefreshAsync(cmd.RefreshToken, ctx.Ip, ctx.UserAgent, ctx.DeviceName, ct);
        // The hash is taken from the newly issued refresh token, not the presented one. If no
        // stored record matches that hash, the call fails with invalid_refresh after RefreshAsync
        // has already run.
        var hash = _hasher.Hash(pair.RefreshToken);
        var record = await _repo.GetRefreshTokenAsync(hash, ct)
            ?? throw new AegisAuthException("invalid_refresh", "Refresh failed");
        var user = await _repo.GetUserAsync(record.UserId, ct)
            ?? throw new AegisAuthException("user_not_found", "User not found");
        var perms = await _eval.GetEffectiveStringsAsync(user.Id, ct);
        // Roles with no loaded Role or an empty name are dropped, so only non-empty names reach
        // the response.
        var roles = user.UserRoles.Select(r => r.Role?.Name ?? string.Empty).Where(s => s.Length > 0).ToList();
        return new TokenResponse(
            pair.AccessToken, pair.RefreshToken, (int)pair.ExpiresIn.TotalSeconds, pair.RefreshExpiresAt,
            user.ToDto(roles, perms));
    }
}
