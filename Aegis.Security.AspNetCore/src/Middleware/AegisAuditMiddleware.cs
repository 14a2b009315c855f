using System.Diagnostics;
using Aegis.Security.AspNetCore.Auditing;
using Aegis.Security.AspNetCore.Extensions;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Enums;
using Aegis.Security.Core.Options;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Aegis.Security.AspNetCore.Middleware;

/// <summary>
/// Records a single audit row per HTTP request that mutates state
/// (POST / PUT / PATCH / DELETE). GET / HEAD / OPTIONS are skipped
/// unless <see cref="AuditOptions.IncludeReadOperations"/> is set.
/// </summary>
/// <remarks>
/// Non-blocking by design: rows are handed to <see cref="IAuditQueue"/>,
/// so the request thread never waits on a database round-trip.
///
/// If the queue is full, the row is dropped to protect latency — a
/// warning is logged.
/// </remarks>
public sealed class AegisAuditMiddleware
{
    private readonly RequestDelegate _next;
    private readonly AuditOptions _opts;
    private readonly ILogger<AegisAuditMiddleware> _log;

    public AegisAuditMiddleware(
        RequestDelegate next,
        IOptions<AegisOptions> opts,
        ILogger<AegisAuditMiddleware> log)
    {
        _next = next;
        // Options are read once at construction, so changes to the audit settings after startup
        // are not picked up by this instance.
        _opts = opts.Value.Audit;
        _log  = log;
    }

    /// <summary>
    /// The queue and clock arrive as method parameters, so they are resolved per request rather
    /// than captured for the middleware's lifetime.
    /// </summary>
    public async Task InvokeAsync(
        HttpContext ctx,
        IAuditQueue queue,
        IAegisClock clock)
    {
        if (!_opts.Enabled)
        {
            await _next(ctx);
            return;
        }

        var isRead =
            HttpMethods.IsGet(ctx.Request.Method)
            || HttpMethods.IsHead(ctx.Request.Method)
            || HttpMethods.IsOptions(ctx.Request.Method);

        if (isRead && !_opts.IncludeReadOperations)
        {
            await _next(ctx);
            return;
        }

        // Only audited requests are timed; skipped reads pay nothing beyond the method check.
        var sw = Stopwatch.StartNew();
        try
        {
            await _next(ctx);
        }
        finally
        {
            sw.Stop();

            var row = new AuditLog
            {
                Id         = Guid.NewGuid(),
                Action     = AuditAction.Other,
                ActionName = $"{ctx.Request.Method} {ctx.Request.Path}",
                ActorId    = ctx.User.GetUserId(),
                ActorName  = ctx.User.GetUserName(),
                Ip         = ctx.Connection.RemoteIpAddress?.ToString(),
                UserAgent  = ctx.Request.Headers.UserAgent.ToString(),
                Route      = ctx.Request.Path,
                StatusCode = ctx.Response.StatusCode,
                DurationMs = sw.ElapsedMilliseconds,
                CreatedAt  = clock.UtcNow,
            };

            // TryEnqueue never blocks; a false return means the row is lost and only this warning
            // remains.
            if (!queue.TryEnqueue(row))
            {
                _log.LogWarning(
                    "Audit queue full — dropped {Action}.",
                    row.ActionName);
            }
        }
    }
}
