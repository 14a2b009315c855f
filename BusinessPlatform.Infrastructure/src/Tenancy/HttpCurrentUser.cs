/*
 * Reads the signed-in user's id from the current request's claims, trying NameIdentifier before
 * "sub". With no request, no user, no claim or a value that is not a Guid, UserId is Guid.Empty
 * and IsAuthenticated is false.
 */
using System.Security.Claims;
using BusinessPlatform.Domain.Common;
using Microsoft.AspNetCore.Http;

namespace BusinessPlatform.Infrastructure.Tenancy;

public sealed class HttpCurrentUser : ICurrentUser
{
    private readonly IHttpContextAccessor _accessor;

    public HttpCurrentUser(IHttpContextAccessor accessor) => _accessor = accessor;

    public Guid UserId
    {
        get
        {
            var id = _accessor.HttpContext?.User?.FindFirstValue(ClaimTypes.NameIdentifier)
                     ?? _accessor.HttpContext?.User?.FindFirstValue("sub");
            return Guid.TryParse(id, out var uid) ? uid : Guid.Empty;
        }
    }

    public bool IsAuthenticated => UserId != Guid.Empty;
}
