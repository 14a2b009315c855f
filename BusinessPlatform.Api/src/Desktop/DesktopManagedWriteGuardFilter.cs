using BusinessPlatform.Infrastructure.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace BusinessPlatform.Api.Desktop;

/// <summary>
/// Freezes a desktop-managed shop on the web: while a business is kept on Cytanex Desktop, writes
/// addressed to it are rejected with a clear 409. Reads, replayed desktop writes and the
/// /api/desktop-sync and /api/aegis routes pass through.
/// </summary>
public sealed class DesktopManagedWriteGuardFilter : IAsyncActionFilter
{
    private readonly DesktopSyncReceiverService _receiver;
    public DesktopManagedWriteGuardFilter(DesktopSyncReceiverService receiver) { _receiver = receiver; }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var http = context.HttpContext;
        var method = http.Request.Method;
        // Reads and replayed desktop writes pass straight through.
        var write = !HttpMethods.IsGet(method) && !HttpMethods.IsHead(method) && !HttpMethods.IsOptions(method)
                 && !http.Items.ContainsKey("cytanex.desktop-replay");
        // Sync and Aegis routes stay writable even for a desktop-managed shop.
        var guarded = write && !http.Request.Path.StartsWithSegments(new PathString("/api/desktop-sync"))
                            && !http.Request.Path.StartsWithSegments(new PathString("/api/aegis"));
        if (!guarded) { await next(); return; }

        // A write with no business id in the header or route is never blocked.
        var businessId = BusinessOf(context);
        if (businessId is { } id && await _receiver.IsDesktopManagedAsync(id, http.RequestAborted))
        {
            // Setting Result without calling next short-circuits the action, so nothing is
            // written.
            context.Result = new ObjectResult(new ProblemDetails
            {
                Status = 409,
                Title = "Managed from Cytanex Desktop",
                Detail = "This shop is kept on Cytanex Desktop. Make changes on the desktop — here you can view it.",
            })
            { StatusCode = 409 };
            return;
        }
        await next();
    }

    /// <summary>The shop a write is addressed to: the X-Business-Id header, else the id route value of the business routes.</summary>
    private static Guid? BusinessOf(ActionExecutingContext context)
    {
        // The header is checked first, so on the business routes it wins over the route id when
        // both are present.
        if (Guid.TryParse((string?)context.HttpContext.Request.Headers["X-Business-Id"], out var h)) return h;
        // The route id counts only on BusinessesController, since an id on another controller need
        // not be a business.
        if (context.Controller is Api.Controllers.BusinessesController
            && context.RouteData.Values.TryGetValue("id", out var v) && Guid.TryParse(v?.ToString(), out var id)) return id;
        return null;
    }
}
