/*
 * Lets the signed-in caller list their own refresh-token sessions and revoke one. Both handlers
 * take the user ID from the user context and load only that user's tokens, so a session ID owned
 * by someone else is simply not found. Revocation stamps the matching rows, saves them, then hands
 * their JWT IDs to the revocation store.
 */
using MediatR;
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Exceptions;

namespace Aegis.Security.Application.Sessions;

public sealed record ListMySessionsQuery : IRequest<IReadOnlyList<SessionDto>>;
public sealed record RevokeSessionCommand(Guid SessionId) : IRequest<Unit>;

public sealed class ListMySessionsHandler : IRequestHandler<ListMySessionsQuery, IReadOnlyList<SessionDto>>
{
    private readonly IAegisRepo _repo;
    private readonly IAegisUserContext _user;

    public ListMySessionsHandler(IAegisRepo repo, IAegisUserContext user)
    {
        _repo = repo;
        _user = user;
    }

    public async Task<IReadOnlyList<SessionDto>> Handle(ListMySessionsQuery q, CancellationToken ct)
    {
        if (_user.UserId is not { } userId)
            throw new AegisAuthException("unauthenticated", "Not signed in.");

        var tokens = await _repo.ListRefreshTokensForUserAsync(userId, ct);
        return tokens.Select(Mapping.ToDto).ToList();
    }
}

public sealed class RevokeSessionHandler : IRequestHandler<RevokeSessionCommand, Unit>
{
    private readonly IAegisRepo _repo;
    private readonly IAegisUserContext _user;
    private readonly IAegisClock _clock;
    private readonly IAegisSessionRevocationStore _revocations;

    public RevokeSessionHandler(
        IAegisRepo repo,
        IAegisUserContext user,
        IAegisClock clock,
        IAegisSessionRevocationStore revocations)
    {
        _repo = repo;
        _user = user;
        _clock = clock;
        _revocations = revocations;
    }

    public async Task<Unit> Handle(RevokeSessionCommand cmd, CancellationToken ct)
    {
        if (_user.UserId is not { } userId)
            throw new AegisAuthException("unauthenticated", "Not signed in.");

        var tokens = await _repo.ListRefreshTokensForUserAsync(userId, ct);
        // The lookup includes already revoked rows; e.g. if A and B share a family and C has none,
        // revoking A covers A and B while revoking C covers only C.
        var session = tokens.FirstOrDefault(t => t.Id == cmd.SessionId);
        if (session is null)
            return Unit.Value; // already gone; idempotent

        // Revoke all live rows in the same family, or just this row when it has no family.
        var live = tokens
            .Where(t => !t.RevokedAt.HasValue &&
                        (session.FamilyId.HasValue
                            ? t.FamilyId == session.FamilyId
                            : t.Id == session.Id))
            .ToList();

        // Reached when the chosen row and all its family members are already revoked, so nothing
        // is saved or sent to the store.
        if (live.Count == 0)
            return Unit.Value;

        // Read once so every row revoked in this call shares one timestamp.
        var now = _clock.UtcNow;
        foreach (var t in live)
        {
            t.RevokedAt = now;
            t.RevokedReason = "User-initiated revocation";
        }
        await _repo.SaveAsync(ct);

        // Runs only after the save completes; if SaveAsync throws, the store is never called.
        await _revocations.RevokeAsync(live.Select(t => t.JwtId), ct);
        return Unit.Value;
    }
}
