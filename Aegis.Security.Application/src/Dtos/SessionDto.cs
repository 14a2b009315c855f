/*
 * Positional record holding a session's owner, client details, creation and expiry times, optional
 * revocation time and reason, and an IsActive flag.
 */
using System;

namespace Aegis.Security.Application.Dtos
{
    public sealed record SessionDto(
        Guid Id,
        Guid UserId,
        string CreatedByIp,
        string? UserAgent,
        string? DeviceId,
        string? DeviceName,
        DateTimeOffset CreatedAt,
        DateTimeOffset ExpiresAt,
        DateTimeOffset? RevokedAt,
        string? RevokedReason,
        bool IsActive);
}
