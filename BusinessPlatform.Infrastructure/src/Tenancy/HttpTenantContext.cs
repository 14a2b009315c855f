using BusinessPlatform.Domain.Common;
using Microsoft.AspNetCore.Http;
using System.Threading;

namespace BusinessPlatform.Infrastructure.Tenancy;

public sealed class HttpTenantContext : ITenantContext
{
    private readonly IHttpContextAccessor _accessor;

    public HttpTenantContext(IHttpContextAccessor accessor) => _accessor = accessor;

    public Guid BusinessId
    {
        get
        {
            // An explicit override pins the tenant regardless of what the request carries,
            // even when an X-Business-Id header was also sent.
            if (TenantOverride.BusinessId is { } pinned) return pinned;

            // Outside a request this is null, and a missing, empty or malformed header parses to
            // Guid.Empty, meaning no tenant.
            var raw = _accessor.HttpContext?.Request.Headers["X-Business-Id"].ToString();
            return Guid.TryParse(raw, out var id) ? id : Guid.Empty;
        }
    }

    public bool HasTenant => BusinessId != Guid.Empty;
}

/// <summary>
/// Lets code act under a chosen tenant for the rest of the current async flow. Disposing
/// the returned handle restores whatever override was in place before.
/// </summary>
/// <remarks>
/// AsyncLocal flows with the async chain, so it reads correctly on the thread running the
/// pipeline. It is only as reliable as that chain, though; work fanned out elsewhere must
/// make sure the override is still in scope where the query runs.
/// </remarks>
public static class TenantOverride
{
    private static readonly AsyncLocal<Guid?> Current = new();

    public static Guid? BusinessId => Current.Value;

    /// <summary>
    /// Begin must stay non-async: an AsyncLocal set inside an async method is lost when it returns.
    /// </summary>
    public static IDisposable Begin(Guid businessId)
    {
        // Keeping the previous value lets nested overrides unwind correctly, provided handles are
        // disposed in reverse order of Begin.
        var previous = Current.Value;
        Current.Value = businessId;
        return new Restore(previous);
    }

    private sealed class Restore : IDisposable
    {
        private Guid? _previous;
        public Restore(Guid? previous) => _previous = previous;
        public void Dispose() => Current.Value = _previous;
    }
}
