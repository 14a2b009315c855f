/*
 * Builds a snapshot of the current caller on every read of Current. It combines user id, name,
 * email and tenant from the request's claims with the remote IP, User-Agent and a device name
 * taken from headers. Every value is null when there is no active HTTP context.
 */
using Aegis.Security.AspNetCore.Extensions;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Models;
using Microsoft.AspNetCore.Http;

namespace Aegis.Security.AspNetCore.Authentication;

public sealed class HttpAegisUserContext : IAegisUserContext
{
    private readonly IHttpContextAccessor _accessor;

    public HttpAegisUserContext(IHttpContextAccessor accessor) => _accessor = accessor;

    public Guid? UserId => _accessor.HttpContext?.User?.GetUserId();

    public AegisUserContext Current
    {
        get
        {
            var http = _accessor.HttpContext;
            var user = http?.User;
            var id = UserId;
            var username = user?.GetUserName();
            var email = user?.GetEmail();
            var tenantId = user?.GetTenantId();
            var ip = http?.Connection?.RemoteIpAddress?.ToString();
            // Gives an empty string, not null, when a request exists but sends no User-Agent.
            var ua = http?.Request?.Headers.UserAgent.ToString();
            var deviceName =
                FirstNonEmpty(http,
                    "Sec-CH-UA-Model",
                    "X-Device-Name");

            return new AegisUserContext(id, username, email, tenantId, ip, ua, deviceName);
        }
    }

    /// <summary>
    /// Returns the first listed header whose value is non-empty after trimming spaces and outer
    /// quotes; a Sec-CH-UA-Model sent as "" falls through to X-Device-Name.
    /// </summary>
    private static string? FirstNonEmpty(HttpContext? http, params string[] headers)
    {
        if (http is null) return null;
        foreach (var h in headers)
        {
            var v = http.Request.Headers[h].ToString().Trim().Trim('"');
            if (v.Length > 0) return v;
        }
        return null;
    }
}
