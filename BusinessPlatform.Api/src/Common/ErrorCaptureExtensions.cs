using System;
using BusinessPlatform.Domain.Support;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// Pipeline middleware that central-logs every API error: unhandled exceptions and 5xx
/// responses. The request is always re-thrown / returned unchanged: logging must never
/// become the failure.
/// </summary>
public static class ErrorCaptureExtensions
{
    /// <summary>
    /// Register right after UseExceptionHandler/UseProblemDetails so the final response status
    /// is visible.
    /// </summary>
    public static IApplicationBuilder UseErrorCapture(this IApplicationBuilder app)
    {
        // Resolved once when the pipeline is built, not per request, so the recorder must be a
        // singleton-compatible service.
        var recorder = app.ApplicationServices.GetRequiredService<ErrorLogRecorder>();

        return app.Use(async (ctx, next) =>
        {
            try
            {
                await next(ctx);
            }
            catch (Exception ex) when (Observe(recorder, ex, ctx))
            {
                throw; // record and keep propagating
            }

            // Also catches 5xx set by handlers that did not throw; a thrown exception already
            // recorded above never reaches this check.
            if (ctx.Response.StatusCode >= StatusCodes.Status500InternalServerError)
            {
                recorder.RecordFailedResponse(ctx);
            }
        });
    }

    private static bool Observe(ErrorLogRecorder recorder, Exception ex, HttpContext ctx)
    {
        // Client cancelled the request — not a product error.
        if (ex is OperationCanceledException && ctx.RequestAborted.IsCancellationRequested)
        {
            return false;
        }

        recorder.RecordException(ex, ctx, "Unhandled", ErrorLevel.Error, StatusCodes.Status500InternalServerError);
        // Returning false keeps the catch block from running, so the exception propagates with its
        // original stack.
        return false; // never swallow
    }
}
