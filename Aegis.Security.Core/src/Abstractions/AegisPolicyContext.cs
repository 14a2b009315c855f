using System.Security.Claims;

namespace Aegis.Security.Core.Abstractions;

/// <summary>
/// The input a custom policy handler evaluates a rule against — the resolved user principal plus
/// the facts a policy can safely inspect without reaching back into the auth layer (client IP,
/// evaluation instant, free-form per-request attributes). Keeping this in core decouples a host's
/// policy plugins from the Aegis pipeline internals.
/// </summary>
public sealed record AegisPolicyContext(
    ClaimsPrincipal User,
    string? ClientIp,
    DateTimeOffset NowUtc,
    IReadOnlyDictionary<string, string>? Attributes = null);
