/*
 * Records that carry impersonation data: the input for starting a session, the ticket returned
 * with its access token, both expiry times and the target's user, and the session state used to
 * check whether it is still live.
 */
using Aegis.Security.Application.Dtos;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Api.Security.Impersonation;

public sealed record StartImpersonationInput(
    Guid TargetUserId,
    string Reason,
    ImpersonationScope Scope,
    Guid? BusinessId);

public sealed record ImpersonationTicket(
    Guid SessionId,
    string AccessToken,
    DateTimeOffset TokenExpiresAtUtc,
    DateTimeOffset ExpiresAtUtc,
    ImpersonationScope Scope,
    string Reason,
    string ActorName,
    string TargetName,
    UserDto User);

public sealed record ImpersonationState(
    Guid SessionId,
    Guid ActorUserId,
    string ActorName,
    Guid TargetUserId,
    ImpersonationScope Scope,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset? EndedAtUtc)
{
    /// <summary>
    /// Live only while not ended and expiry is strictly later than now, so the exact expiry instant
    /// already counts as not live.
    /// </summary>
    public bool IsLive(DateTimeOffset now) => EndedAtUtc is null && ExpiresAtUtc > now;
}
