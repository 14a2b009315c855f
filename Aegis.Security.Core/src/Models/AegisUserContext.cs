/*
 * Immutable record of the acting user, in which every field is nullable and DeviceName defaults to
 * null.
 */
namespace Aegis.Security.Core.Models;

public sealed record AegisUserContext(
    Guid? UserId,
    string? UserName,
    string? Email,
    Guid? TenantId,
    string? Ip,
    string? UserAgent,
    string? DeviceName = null);
