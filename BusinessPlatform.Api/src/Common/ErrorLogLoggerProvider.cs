namespace BusinessPlatform.Api.Common;

using BusinessPlatform.Domain.Support;
using Microsoft.Extensions.Logging;

/// <summary>
/// Catches the log lines that nothing else ever gets to see.
///
/// Some failures are only ever written by the framework: its own middleware logs the
/// failure at Error and carries on, and nothing of ours is called for it.
///
/// This is the floor under all of that: any code path that writes an Error or Critical
/// line - ours or the framework's - lands in the Error Centre, with the exception's
/// real type and message, whether or not anyone remembered to call the recorder.
/// </summary>
/// <remarks>
/// The Error *Centre* deliberately covers Error and Critical, not Warning. A warning
/// is a sentence about something the author chose to report; an error is the process
/// admitting it could not continue. Lifting warnings blanket would bury the second in
/// the first, which is exactly what the files are there to avoid.
/// </remarks>
[ProviderAlias("ErrorCenter")]
public sealed class ErrorLogLoggerProvider(ErrorLogRecorder recorder, IHttpContextAccessor http) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new Sink(categoryName, recorder, http);

    public void Dispose() { }

    private sealed class Sink(string category, ErrorLogRecorder recorder, IHttpContextAccessor http) : ILogger
    {
        // EF's command and model-validation logs would otherwise also carry the error
        // writer's own failed saves, so they are left out entirely.
        private readonly bool _muted = category is "Microsoft.EntityFrameworkCore.Database.Command"
            or "Microsoft.EntityFrameworkCore.Model.Validation";

        // Data protection warns about its key store on start; those warnings are not faults.
        private readonly bool _bootNoise = category is "Microsoft.AspNetCore.DataProtection.KeyManagement.XmlKeyManager"
            or "Microsoft.AspNetCore.DataProtection.Repositories.FileSystemXmlRepository";

        /// <summary>
        /// Scopes are not carried into rows.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// A duplicate that reaches the save is handled where it is reported: an endpoint's
        /// own pre-check, or <see cref="DuplicateValueExceptionFilter"/> turning it into a 409
        /// with a wording for the caller. Recording it here as well would put two
        /// near-identical chains in front of anyone reading the centre, so it is suppressed
        /// at the source, where the filter still has the exception and says what to do about it.
        /// </summary>
        private static bool IsDuplicateKey(Exception ex)
        {
            for (Exception? cur = ex; cur is not null; cur = cur.InnerException)
            {
                // Any 23505 anywhere in the chain counts, matching the filter's handling.
                if (cur is Npgsql.PostgresException { SqlState: "23505" })
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsEnabled(LogLevel logLevel) =>
            logLevel >= LogLevel.Warning && logLevel != LogLevel.None && !_muted && !(_bootNoise && logLevel == LogLevel.Warning);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            // Read through the accessor rather than DI-injected: a logger is built per
            // category, a scoped service cannot be resolved before its request exists,
            // and the accessor is the seam ASP.NET itself provides for exactly this.
            if (!IsEnabled(logLevel) || ErrorLogRecorder.Suppressed) { return; }
            // A request abandoned by its own client is not a server fault.
            if (exception is OperationCanceledException) { return; }

            // Null outside a request, e.g. in hosted services; Attach then adds nothing.
            var context = http.HttpContext;
            var level = logLevel switch
            {
                LogLevel.Critical => ErrorLevel.Critical,
                LogLevel.Error => ErrorLevel.Error,
                _ => ErrorLevel.Warning,
            };

            // Only EF's update category is skipped, so the filter's own record is the single row
            // for a duplicate.
            if (category == "Microsoft.EntityFrameworkCore.Update" && IsDuplicateKey(exception!)) { return; }

            // With an exception at Error or above, the recorder names and fingerprints
            // the failure itself.
            if (exception is not null && logLevel >= LogLevel.Error)
            {
                // Returns at once so the same exception is not also written as a rendered message.
                recorder.RecordException(exception, context, category, level);
                return;
            }

            // The message template is the "{OriginalFormat}" entry of the state's key/value list.
            string? template = null;
            // Structured log state exposes its values this way; other state types fall back to the
            // rendered text.
            if (state is IReadOnlyList<KeyValuePair<string, object?>> values)
            {
                foreach (var kv in values)
                {
                    if (kv.Key == "{OriginalFormat}")
                    {
                        template = kv.Value as string;
                        break;
                    }
                }
            }
            var rendered = formatter(state, exception);
            var entry = ErrorDescriber.Build(level, ErrorDescriber.SourceOf(exception, category, "backend"),
                category, rendered, exception is null ? null : ErrorDescriber.Detail(exception),
                // The template, not the rendered text: a sentence with an id in it
                // would otherwise be a different fingerprint for every occurrence.
                template ?? rendered);
            ErrorDescriber.Attach(entry, context);
            // Warnings stay out of the request marker on purpose: a handler that logs a
            // warning and carries on is not a failure, and marking it would make the
            // response filter skip an unhandled 5xx that comes later on it.
            if (level >= ErrorLevel.Error) { ErrorLogRecorder.MarkRequest(context); }
            recorder.Record(entry);
        }
    }
}
