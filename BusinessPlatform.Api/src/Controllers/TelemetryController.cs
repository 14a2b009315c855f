using System.Threading.RateLimiting;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Support;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace BusinessPlatform.Api.Controllers;

public sealed record ClientErrorItem(string Source, string Level, string Message, string Detail, string Page, string Event, string Release);
public sealed record ClientErrorBatch(IReadOnlyList<ClientErrorItem> Items, Guid? BusinessId);

/// <summary>Ingest client-reported errors (uncaught exceptions / unhandled rejections) from the
/// admin app and API clients into the error log. Accepts an anonymous session too: in that case
/// we keep at most two reports per request and never attach a user or business.</summary>
[ApiController]
[Route("api/telemetry")]
public sealed class TelemetryController(ErrorLogRecorder recorder, ICurrentUser user, IBusinessService businesses) : ControllerBase
{
    public const string RateLimit = "telemetry";
    private const int MaxItems = 10;
    private const int MaxAnonymousItems = 2;
    private const int MaxAnonymousDetail = 4000;
    private const int AnonymousPerMinute = 90;
    private static long _anonMinute;
    private static int _anonCount;

    // Global admission guard for anonymous ingest. The per-IP limiter can be
    // bypassed by rotating source addresses; this fixed per-minute ceiling keeps
    // the fallback anonymous path bounded regardless of IP fanout.
    private static bool AdmitAnonymous()
    {
        // Minute bucket from machine uptime. The counters are static, so this ceiling applies to
        // the whole process across all requests.
        long minute = Environment.TickCount64 / 60_000L;
        // Whichever call first sees a new minute resets the count for that minute.
        if (Interlocked.Exchange(ref _anonMinute, minute) != minute)
            Interlocked.Exchange(ref _anonCount, 0);
        // With AnonymousPerMinute = 90, the 91st anonymous report in the same minute returns
        // false.
        return Interlocked.Increment(ref _anonCount) <= AnonymousPerMinute;
    }

    [HttpPost("client-errors")]
    [AllowAnonymous]
    [EnableRateLimiting(RateLimit)]
    [RequestSizeLimit(64 * 1024)]
    public async Task<IActionResult> ClientErrors([FromBody] ClientErrorBatch batch, CancellationToken ct)
    {
        // Ignore a businessId the caller does not belong to.
        Guid? businessId = user.IsAuthenticated && batch.BusinessId is { } b && await businesses.IsMemberAsync(user.UserId, b, ct) ? b : null;

        // Anonymous callers keep at most two items. Any further items in the batch are dropped
        // without an error.
        int limit = user.IsAuthenticated ? MaxItems : MaxAnonymousItems;
        foreach (var item in (batch.Items ?? []).Take(limit))
        {
            // Blank messages are skipped before admission, so they do not use up the anonymous
            // ceiling.
            if (string.IsNullOrWhiteSpace(item.Message)) continue;

            // Global admission ceiling for anonymous reports.
            if (!user.IsAuthenticated && !AdmitAnonymous()) break;

            // Only two source values are stored. Any other value falls back to "frontend".
            string source = item.Source == "frontend-server" ? "frontend-server" : "frontend";
            var level = item.Level == "warning" ? ErrorLevel.Warning : ErrorLevel.Error;
            var message = item.Message.Trim();

            // The last argument is the grouping key: the trimmed message plus the second line of
            // Detail. For example, "Boom" with detail "Error\n at f()\n..." gives "Boom|at f()". A
            // null or single-line Detail gives "Boom|".
            var log = ErrorDescriber.Build(level, source,
                ErrorDescriber.Clip(item.Page, 200), message,
                user.IsAuthenticated ? item.Detail : ErrorDescriber.Clip(item.Detail, MaxAnonymousDetail),
                message + "|" + item.Detail?.Split('\n', 3).Skip(1).FirstOrDefault()?.Trim());
            log.Event = ErrorDescriber.Clip(item.Event, 160);
            log.AppVersion = ErrorDescriber.Clip(item.Release, 40);
            log.Path = ErrorDescriber.Clip(item.Page, 300);
            log.Method = "PAGE";
            if (user.IsAuthenticated) log.UserId = user.UserId;
            ErrorDescriber.Attach(log, HttpContext);
            // businessId is already null for anonymous callers and non-members, so no business is
            // ever attached in those cases.
            log.BusinessId = user.IsAuthenticated && businessId is { } bid ? bid : null;

            recorder.Record(log);
        }

        return NoContent();
    }
}
