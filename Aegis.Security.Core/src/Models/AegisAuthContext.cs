/*
 * Immutable record of optional caller details: network address, user agent and device identifier.
 */
namespace Aegis.Security.Core.Models;

public sealed record AegisAuthContext(
    string? Ip,
    string? UserAgent,
    string? DeviceId);
