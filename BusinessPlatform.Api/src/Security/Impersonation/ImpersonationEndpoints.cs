using System.Security.Claims;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Entities;
using BusinessPlatform.Domain.Enums;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Api.Security.Impersonation;

/// <summary>
/// Built-in surface administration.
///
/// Impersonation puts a real, short-lived and narrowly-scoped access
/// token in someone else's hands. The goal is that support can never
/// be a quiet way for an administrator to turn into the account
/// owner or to plant something that walks back in tomorrow. Nothing
/// here is a convenience over the business endpoints. It is slower
/// and noisier than that on purpose.
/// </summary>
public sealed record ImpersonationSessionDto(
    Guid Id,
    Guid ActorUserId,
    string ActorName,
    string ActorEmail,
    Guid TargetUserId,
    string TargetName,
    string TargetEmail,
    Guid? BusinessId,
    string? BusinessName,
    string Reason,
    ImpersonationScope Scope,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset? EndedAtUtc,
    string? EndedReason,
    int RenewCount,
    int WriteCount,
    string? IpAddress,
    bool IsActive);

public sealed record ImpersonationLogFilter(
    string? Search,
    Guid? ActorUserId,
    Guid? TargetUserId,
    bool ActiveOnly);

/// <summary>
/// Runs for any request whose token belongs to a support
/// session and applies the standing rules of support access before a
/// controller ever sees the request.
///
/// Read-only sessions take nothing but non-mutating requests. The account
/// surfaces listed in AlwaysDenied are refused even in write scope, because
/// support fixes a customer's data but may never touch their sign-in identity,
/// their workforce, their money or their devices. Every successful change is
/// recorded through the impersonation service, which is what makes every change
/// a support agent makes attributable to that agent rather than to the owner
/// whose session they were in.
/// </summary>
public sealed class ImpersonationGuardFilter : IAsyncActionFilter
{
    /// <summary>
    /// Matched as path prefixes. Each entry covers every route beneath it.
    /// </summary>
    private static readonly string[] AlwaysDenied =
    [
        "/api/aegis", "/api/admin",
        "/api/me", "/api/onboarding", "/api/subscription",
        "/api/members", "/api/team", "/api/businesses", "/api/affiliate",
        "/api/sms/topups", "/api/sms/relay",
        "/api/desktop/licenses", "/api/desktop-sync",
        "/api/hardware/orders", "/api/approvals",
        "/api/google-drive",
    ];

    private readonly ImpersonationService _impersonation;

    public ImpersonationGuardFilter(ImpersonationService impersonation)
    {
        _impersonation = impersonation;
    }

    public async Task OnActionExecutionAsync(
        ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var http = context.HttpContext;

        // Anonymous requests skip every check below.
        if (http.User?.Identity?.IsAuthenticated != true)
        {
            await next();
            return;
        }

        var jti = http.User.FindFirstValue("jti");
        if (string.IsNullOrEmpty(jti))
        {
            await next();
            return;
        }

        // A null state means the token belongs to no support session, and the request passes
        // untouched.
        var state = await _impersonation.ResolveAsync(jti, http.RequestAborted);
        if (state is null)
        {
            await next();
            return;
        }

        var nowUtc = DateTimeOffset.UtcNow;
        // Expiry is checked per request, so a session past its end is refused with 401 even while
        // its token is otherwise accepted.
        if (!state.IsLive(nowUtc))
        {
            context.Result = Unauthorized(
                "support_session_ended",
                "This support session has ended. Return to the console and start a new one.");
            return;
        }

        if (!IsMutation(http.Request.Method))
        {
            await next();
            return;
        }

        var path = http.Request.Path.Value ?? string.Empty;

        // Read-only is checked before the path list, so a read-only session gets the read-only
        // message even on a protected path.
        if (state.Scope == ImpersonationScope.ReadOnly)
        {
            context.Result = Denied(
                "This is a read-only support session, so nothing on the customer's account can be " +
                "changed. Close it and open one with change access if you need to fix data.");
            return;
        }

        // Prefix match, case-insensitive. "/api/team" also covers "/api/team/42" and "/api/TEAM".
        // Any route under one of these roots is refused.
        if (AlwaysDenied.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
        {
            context.Result = Denied(
                "Support access never covers sign-in details, team access, billing, payouts, SMS credit " +
                "or linked devices, not even with change access. Ask the account owner to make this change.");
            return;
        }

        // Only here does the request reach the controller. Every refusal above returns before this
        // call, so a blocked request never runs the action.
        var executed = await next();

        // An unhandled exception means nothing succeeded, so nothing is recorded and the exception
        // keeps propagating.
        if (executed.Exception is not null && !executed.ExceptionHandled)
        {
            return;
        }

        // ObjectResult with no explicit code counts as 200. Other results fall back to the
        // response status as it stands once the action has run.
        var status = executed.Result switch
        {
            ObjectResult obj => obj.StatusCode ?? 200,
            StatusCodeResult sc => sc.StatusCode,
            _ => http.Response.StatusCode,
        };

        // Only 2xx outcomes are recorded. A 400 or 404 from the action leaves no write entry.
        if (status is >= 200 and < 300)
        {
            // The business header is optional. A missing or malformed value records the write with
            // no business rather than failing the request.
            Guid? businessId =
                Guid.TryParse((string?)http.Request.Headers["X-Business-Id"], out var parsed) ? parsed : null;

            // The flag is set before RecordWriteAsync is awaited, so it is already in place if
            // recording throws.
            http.Items["activity.recorded"] = true;

            await _impersonation.RecordWriteAsync(
                state,
                http.Request.Method,
                path,
                status,
                businessId,
                http.Connection.RemoteIpAddress?.ToString(),
                CancellationToken.None);
        }
    }

    /// <summary>
    /// Anything other than GET, HEAD or OPTIONS counts as a change, including unknown verbs.
    /// </summary>
    private static bool IsMutation(string method) =>
        !HttpMethods.IsGet(method) && !HttpMethods.IsHead(method) && !HttpMethods.IsOptions(method);

    private static IActionResult Denied(string detail) =>
        new ObjectResult(new ProblemDetails
        {
            Status = StatusCodes.Status403Forbidden,
            Title = "Blocked during support access",
            Detail = detail,
        })
        { StatusCode = StatusCodes.Status403Forbidden };

    private static IActionResult Unauthorized(string error, string detail) =>
        new ObjectResult(new ProblemDetails
        {
            Status = StatusCodes.Status401Unauthorized,
            Title = error,
            Detail = detail,
        })
        { StatusCode = StatusCodes.Status401Unauthorized };
}
