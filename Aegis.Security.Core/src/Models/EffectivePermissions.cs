/*
 * Immutable record pairing a user with granted permission names and a hash string.
 */
namespace Aegis.Security.Core.Models;

public sealed record EffectivePermissions(
    Guid UserId,
    IReadOnlySet<string> Granted,
    string Hash);
