/*
 * Reads the tenant id from the current HTTP user's claims. It is null when there is no request or
 * user.
 */
using Aegis.Security.AspNetCore.Extensions;
using Aegis.Security.Core.Abstractions;
using Microsoft.AspNetCore.Http;

namespace Aegis.Security.AspNetCore.Authentication;

public sealed class HttpTenantContext : ITenantContext
{
    private readonly IHttpContextAccessor _accessor;

    public HttpTenantContext(IHttpContextAccessor accessor) => _accessor = accessor;

    public Guid? TenantId => _accessor.HttpContext?.User?.GetTenantId();
}
