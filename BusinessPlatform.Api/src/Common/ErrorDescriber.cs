namespace BusinessPlatform.Api.Common;

using System.Data.Common;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using BusinessPlatform.Domain.Support;
using Microsoft.EntityFrameworkCore;
using Npgsql;

/// <summary>
/// Turns an exception into the plain sentence that goes in front of a human, and
/// works out where to find the thing that failed when the user reports it.
///
/// Both live in one place on purpose: the global handler, the action filters and
/// the background-job wrapper all need the same wording, and having them disagree
/// about how a database conflict is phrased would be the kind of small inconsistency
/// that wastes an afternoon.
/// </summary>
public static class ErrorDescriber
{
    public static ErrorLog Build(ErrorLevel level, string source, string category, string message, string? detail, string signature) =>
        new()
        {
            OccurredAtUtc = DateTimeOffset.UtcNow,
            Level = level,
            Source = source,
            Category = Clip(category, 200)!,
            Message = Clip(message, 500) ?? "Unknown error",
            Detail = Clip(detail, 8000),
            Fingerprint = Fingerprint(source + "|" + category + "|" + signature),
        };

    /// <summary>
    /// Fill in whatever the current request knows. Safe to call from inside another
    /// request's exception handler: every accessor used here is the same one the
    /// pipeline itself relies on, so none of it throws where the request could not.
    /// </summary>
    public static void Attach(ErrorLog entry, HttpContext? http)
    {
        if (http is null)
        {
            return;
        }

        try
        {
            var req = http.Request;
            entry.Method ??= Clip(req.Method, 10);
            entry.Path ??= Clip((http.GetEndpoint() as Microsoft.AspNetCore.Routing.RouteEndpoint)?.RoutePattern.RawText, 300);
            // A status below 400 on a response not yet started is likely to change, so it is left
            // out.
            entry.StatusCode ??= http.Response.HasStarted || http.Response.StatusCode >= 400
                ? http.Response.StatusCode
                : null;

            // The current activity's trace id ties this row to the rest of the trace; the
            // request's own TraceIdentifier is the fallback when there is no activity.
            entry.TraceId = Clip(System.Diagnostics.Activity.Current?.TraceId.ToString() ?? http.TraceIdentifier, 64);
            // The route, never the URL. A path is the one place a phone number or a
            // barcode is allowed to appear, so the row must not carry it in plain text.
            entry.Event ??= Clip(EventOf(http), 160);

            var user = http.User;
            var sub = user.FindFirstValue(ClaimTypes.NameIdentifier)
                      ?? user.FindFirstValue("sub");
            // Anonymous requests or non-Guid subject ids leave UserId unset.
            if (Guid.TryParse(sub, out var userId))
            {
                entry.UserId ??= userId;
            }

            // Business comes off the header rather than a route value: none of
            // the action routes name it, and the UI sends it on every request.
            if (Guid.TryParse(req.Headers["X-Business-Id"].ToString(), out var businessId))
            {
                entry.BusinessId ??= businessId;
            }

            // The ??= assignments keep values a caller set before Attach.
            entry.IpAddress ??= Clip(http.Connection.RemoteIpAddress?.ToString(), 64);

            // The header, not the socket. Every device on a mobile network reports the
            // carrier's gateway as its address. The header can only say where the app is
            // being shown from - it is context, not geography, and IP stays what it
            // always was: who connected.
            entry.Country ??= Clip(ClientGeo.Of(http)?.Country, 8);
            entry.UserAgent ??= Clip(req.Headers.UserAgent.ToString(), 300);
        }
        catch
        {
            // Context is decoration; it never gets to fail the failure report.
        }
    }

    /// <summary>
    /// The controller and action that handled this request, with the URL's secret parts left out.
    /// </summary>
    public static string? EventOf(HttpContext http)
    {
        var desc = http.GetEndpoint()?.Metadata.GetMetadata<Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor>();
        // Null for non-MVC endpoints and unmatched requests; callers then fall back to the raw
        // path.
        return desc is null ? null : desc.ControllerName + "." + desc.ActionName;
    }

    // ─── what to tell the human ───

    /// <summary>
    /// A one-line, plain-language reading of what failed, and the part of the system it came from.
    /// </summary>
    /// <remarks>
    /// The line in front of a person is phrased by walking the whole exception chain: a
    /// Postgres code is part of the sentence, while a class name alone says little (EF and
    /// Npgsql wrap them differently by version). <see cref="Detail"/> keeps all of it.
    /// </remarks>
    public static (string source, string message) Describe(Exception ex, string category)
    {
        // The exception itself may be a task-continuation wrapper; what went wrong
        // is almost always declared further down the chain.
        for (Exception? cur = ex; cur is not null; cur = cur.InnerException)
        {
            // The first recognised exception down the chain wins, so a PostgresException under a
            // DbUpdateException is phrased by its code.
            switch (cur)
            {
                case PostgresException pg:
                {
                    var text = pg.SqlState switch
                    {
                        "23505" => "Database refused a duplicate value (" + (pg.ConstraintName ?? "unique constraint") + ").",
                        "23503" => "Database refused the change: a linked record is missing or still in use (" + (pg.ConstraintName ?? "foreign key") + ").",
                        "23502" => "Database refused the change: a required column was empty (" + (pg.ColumnName ?? "not-null") + ").",
                        "23514" => "Database refused the change: a rule on the table was broken (" + (pg.ConstraintName ?? "check") + ").",
                        "40001" => "Two changes collided (serialization failure); the request should be retried.",
                        "40P01" => "Database deadlock: two requests locked the same rows in opposite order.",
                        "57014" => "A database query was cancelled or ran past its time limit.",
                        "53300" => "The database is out of connections.",
                        "42703" or "42P01" => "The database schema is behind the code (missing table or column). Check migrations.",
                        _ => "Database error " + pg.SqlState + ": " + FirstLine(pg.MessageText),
                    };
                    return ("database", text);
                }
                // Placed after PostgresException, which derives from NpgsqlException, so a
                // server-side error gets its specific code.
                case NpgsqlException:
                    return ("database", "Could not reach the database, or the connection dropped mid-query.");
                case DbUpdateConcurrencyException:
                    return ("database", "The record was changed by someone else before this save finished.");
                case SocketException:
                case HttpRequestException:
                    return (SourceOf(cur, category, "backend"), "A network call to another service failed.");
                case TimeoutException:
                    return (SourceOf(cur, category, "backend"), "An operation ran out of time.");
                case NullReferenceException:
                    return ("backend", "Code bug: something the code expected to be there was missing.");
            }
        }

        // Reached when nothing in the chain matched; the outermost message is used.
        return (SourceOf(ex, category, "backend"), FirstLine(ex.Message));
    }

    /// <summary>
    /// Which part of the system a non-database failure came from, decided by what the
    /// failure actually was rather than by the hook that drained it.
    /// </summary>
    /// <remarks>
    /// Both the exception class and the log category are checked, because ASP.NET names
    /// the categories it owns after the host rather than the library. When neither says
    /// anything, the caller's fallback is used.
    /// </remarks>
    public static string SourceOf(Exception? ex, string category, string fallback)
    {
        // FullName of a null exception is null, which concatenates as empty, so only the category
        // is matched.
        var text = ex?.GetType().FullName + " " + category;

        if (text.Contains("Npgsql", StringComparison.Ordinal) ||
            text.Contains("EntityFrameworkCore", StringComparison.Ordinal))
        {
            return "database";
        }

        if (text.Contains("Amazon", StringComparison.Ordinal) || text.Contains(".Storage", StringComparison.Ordinal))
        {
            return "storage";
        }

        if (text.Contains("MailKit", StringComparison.Ordinal) || text.Contains(".Email", StringComparison.Ordinal) ||
            text.Contains(".Sms", StringComparison.Ordinal) || text.Contains("Outreach", StringComparison.Ordinal))
        {
            return "messaging";
        }

        // "Job" matches any type or category containing that word, not only job classes.
        if (text.Contains("HostedService", StringComparison.Ordinal) || text.Contains("Job", StringComparison.Ordinal))
        {
            return "job";
        }

        if (text.Contains("Microsoft.AspNetCore.Server", StringComparison.Ordinal) ||
            text.Contains("Microsoft.Extensions.Hosting", StringComparison.Ordinal) ||
            text.Contains("Microsoft.Hosting", StringComparison.Ordinal))
        {
            return "server";
        }

        return fallback;
    }

    // ─── grouping ───

    /// <summary>
    /// The full chain, with each exception's type, message and stack trace, bounded.
    /// </summary>
    public static string? Detail(Exception ex)
    {
        var sb = new StringBuilder();
        // The bound is checked before each link, so one long trace can push the text past 8000
        // until Build clips it.
        for (Exception? cur = ex; cur is not null && sb.Length < 8000; cur = cur.InnerException)
        {
            if (sb.Length > 0) { sb.Append("\n--- caused by ---\n"); }
            sb.Append(cur.GetType().FullName).Append(": ").Append(cur.Message);
            var frames = cur.StackTrace;
            if (frames is not null) { sb.Append('\n').Append(frames); }
        }
        return sb.ToString();
    }

    /// <summary>
    /// What makes two occurrences the same bug.
    /// </summary>
    /// <remarks>
    /// The type alone would fold two unrelated constraint violations into one; the
    /// innermost exception's type, its Postgres code and constraint, and its first
    /// stack frame together keep them apart.
    /// </remarks>
    public static string Signature(Exception ex)
    {
        var origin = ex;
        while (origin.InnerException is { } inner) { origin = inner; }

        // Only the innermost first frame is used, so the same exception thrown from one line
        // always groups together; a never-thrown exception gives a null frame.
        var frame = origin.StackTrace?.Split('\n', 2)[0].Trim();
        var sqlState = origin is PostgresException pg
            ? pg.SqlState + ":" + pg.ConstraintName
            : null;

        return $"{origin.GetType().FullName}|{sqlState}|{frame}";
    }

    public static string Fingerprint(string signature) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(signature)))[..32];

    public static string? Clip(string? value, int max)
    {
        if (string.IsNullOrEmpty(value)) { return null; }

        // Null characters are stripped because PostgreSQL text cannot hold them.
        if (value.Contains('\0'))
        {
            value = value.Replace("\0", string.Empty);
        }

        // A value made only of null characters becomes empty after stripping and is stored as
        // null.
        if (value.Length == 0) { return null; }

        return value.Length > max ? value[..max] : value;
    }

    private static string FirstLine(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "Unknown error";
        }

        var trimmed = text.AsSpan().Trim();
        // Only the first line is kept, e.g. "a\nb" gives "a".
        var firstNewline = trimmed.IndexOfAny('\r', '\n');
        return (firstNewline < 0 ? trimmed : trimmed[..firstNewline]).ToString();
    }
}
