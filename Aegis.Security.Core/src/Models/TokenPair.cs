/*
 * Immutable result of issuing tokens, with a relative access lifetime and an absolute refresh
 * expiry.
 */
namespace Aegis.Security.Core.Models;

public sealed record TokenPair(
    string AccessToken,
    string RefreshToken,
    TimeSpan ExpiresIn,
    DateTimeOffset RefreshExpiresAt);
