/*
 * Reads identity values from a ClaimsPrincipal, preferring short JWT claim names and, for id, name
 * and email, falling back to the ClaimTypes URIs.
 */
using System.Security.Claims;

namespace Aegis.Security.AspNetCore.Extensions;

public static class ClaimsPrincipalExtensions
{
    /// <summary>
    /// A missing claim, or one that is not a valid GUID, yields null rather than throwing.
    /// </summary>
    public static Guid? GetUserId(this ClaimsPrincipal user)
    {
        var id = user.FindFirst("sub")?.Value ?? user.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        return id is not null && Guid.TryParse(id, out var g) ? g : null;
    }

    public static string? GetUserName(this ClaimsPrincipal user) =>
        user.FindFirst("unique_name")?.Value ?? user.FindFirst(ClaimTypes.Name)?.Value;

    public static string? GetEmail(this ClaimsPrincipal user) =>
        user.FindFirst("email")?.Value ?? user.FindFirst(ClaimTypes.Email)?.Value;

    /// <summary>
    /// Tenant id has no fallback claim; only "tid" is read, and a non-GUID value gives null.
    /// </summary>
    public static Guid? GetTenantId(this ClaimsPrincipal user)
    {
        var t = user.FindFirst("tid")?.Value;
        return t is not null && Guid.TryParse(t, out var g) ? g : null;
    }

    public static string? GetSecurityStamp(this ClaimsPrincipal user) =>
        user.FindFirst("sst")?.Value;

    public static string? GetSessionId(this ClaimsPrincipal user) =>
        user.FindFirst("sid")?.Value;

    public static string? GetJwtId(this ClaimsPrincipal user) =>
        user.FindFirst("jti")?.Value;
}
