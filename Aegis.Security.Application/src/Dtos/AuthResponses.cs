/*
 * Immutable records that describe login outcomes, issued token pairs, and user and role details,
 * compared by value as records are.
 */
namespace Aegis.Security.Application.Dtos;

/// <summary>
/// The access lifetime is a relative count of seconds, while refresh expiry is an absolute
/// timestamp.
/// </summary>
public sealed record TokenResponse(
    string AccessToken,
    string RefreshToken,
    int ExpiresInSeconds,
    DateTimeOffset RefreshExpiresAt,
    UserDto User);

public sealed record MfaChallengeResponse(string MfaToken);

public sealed record LoginResultDto(
    bool MfaRequired,
    TokenResponse? Tokens,
    MfaChallengeResponse? MfaChallenge);

public sealed record UserDto(
    Guid Id,
    string UserName,
    string Email,
    string DisplayName,
    bool EmailConfirmed,
    bool TwoFactorEnabled,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastLoginAt,
    string Status,
    IReadOnlyList<string> Roles,
    IReadOnlyList<string> Permissions,
    string? AvatarUrl = null);

/// <summary>
/// PolicyIds defaults to null, which differs from an empty list.
/// </summary>
public sealed record RoleDto(
    Guid Id,
    string Name,
    string? DisplayName,
    string? Description,
    bool IsSystem,
    IReadOnlyList<string> Permissions,
    IReadOnlyList<Guid>? PolicyIds = null);
