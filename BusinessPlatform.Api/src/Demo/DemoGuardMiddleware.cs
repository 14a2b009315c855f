/*
 * Stops demo sign-ins from changing certain API areas, while letting every other request through
 * unchanged. A request is refused only when all three hold: it is not GET, HEAD or OPTIONS; the
 * signed-in user's email counts as a demo one; and its path is blocked. A refused request gets a
 * Forbidden problem response and never reaches the rest of the pipeline.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;

namespace BusinessPlatform.Api.Demo;

/// <summary>
/// Refuses writes to blocked surfaces from a demo sign-in.
/// Reads stay open — a visitor should be able to look around.
/// </summary>
public sealed class DemoGuardMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context)
    {
        var request = context.Request;
        if (!HttpMethods.IsGet(request.Method) && !HttpMethods.IsHead(request.Method) && !HttpMethods.IsOptions(request.Method))
        {
            // The "email" claim is read first, and the standard email claim only when it is
            // absent.
            if (DemoService.IsDemoEmail(context.User.FindFirstValue("email") ?? context.User.FindFirstValue(ClaimTypes.Email))
                && IsBlocked(request.Path))
            {
                await ApiResults.Problem(Error.Forbidden(
                        "ডেমোতে এটি বন্ধ — ফ্রি ট্রায়াল শুরু করলে সব চালু হবে। This is switched off in the demo — start a free trial to use it.",
                        null))
                    .ExecuteResultAsync(new ActionContext { HttpContext = context });
                // Returning here without calling next ends the pipeline for this request.
                return;
            }
        }

        await next(context);
    }

    private static bool IsBlocked(PathString path)
    {
        // A null path becomes empty, which matches nothing below.
        var value = path.Value ?? "";
        // Only this exact path is blocked, so "/api/businesses/x" is still allowed.
        if (value.Equals("/api/businesses", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        foreach (var prefix in Blocked)
        {
            // Matching is by prefix with no segment check, so "/api/teams" is also caught by
            // "/api/team".
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static readonly string[] Blocked =
    [
        "/api/subscription",
        "/api/sms",
        "/api/marketing",
        "/api/couriers",
        "/api/notifications",
        "/api/members",
        "/api/team",
        "/api/affiliate",
        "/api/admin",
        "/api/aegis/account",
        "/api/aegis/auth/change",
        "/api/aegis/users",
        "/api/onboarding",
        "/api/desktop",
    ];
}
