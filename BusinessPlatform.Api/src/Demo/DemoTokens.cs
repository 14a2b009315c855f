using Aegis.Security.Application.Dtos;

namespace BusinessPlatform.Api.Demo;

/// <summary>
/// The tokens a fresh demo sign-in handed back, for whoever asked for it.
/// </summary>
public sealed record DemoTokens(
    string AccessToken,
    string RefreshToken,
    int ExpiresInSeconds,
    DateTimeOffset RefreshExpiresAt,
    UserDto User);
