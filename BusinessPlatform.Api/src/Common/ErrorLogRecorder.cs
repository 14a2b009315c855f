#nullable disable
namespace BusinessPlatform.Api.Common;

using System.Collections.Concurrent;
using System.Threading.Channels;
using BusinessPlatform.Domain.Support;

/// <summary>
/// Takes unhandled errors off the hot path.
///
/// A handler that writes to Postgres to record that another write failed is one
/// slow disk or one strained connection pool away from erroring on every request.
/// Nothing needed this recorded to be synchronous - a failed save is exactly when
/// the database is least able to take on more work - so the recorder only enqueues,
/// and <see cref="ErrorLogWriterHostedService"/> does the writing off the pipeline.
///
/// When the backlog is full, <see cref="Record"/> drops the line and counts it rather
/// than waiting: losing a log line is the right price for never stalling a request on
/// the thing that is failing.
/// </summary>
public sealed class ErrorLogRecorder
{
    /// <summary>
    /// How many occurrences of one fingerprint get a row each minute. The rest are not
    /// thrown away: they are carried on the next line that does get through, as
    /// <see cref="ErrorLog.Occurrences"/>, so the count is still approximately right -
    /// it just arrives a minute late.
    /// </summary>
    public const int PerFingerprintPerMinute = 5;

    /// <summary>
    /// Set on an exception once some layer has recorded it, so the outer layers can
    /// tell "already logged" apart from "escaped before anything looked at it" without
    /// the inner layer having to know the outer ones exist.
    /// </summary>
    public const string RecordedKey = "errorlog.recorded";

    /// <summary>
    /// Minute is the tick-minute the counters belong to; Held counts occurrences turned away in
    /// that minute, to be carried on the next admitted line.
    /// </summary>
    private sealed class Gate { public long Minute; public int Admitted; public int Held; }

    /// <summary>
    /// AsyncLocal, so suppression follows only the flow that set it and its continuations, not
    /// other requests.
    /// </summary>
    private static readonly AsyncLocal<bool> Suppress = new();

    /// <summary>
    /// Resolved once per process: the BP_RELEASE variable wins, then the assembly version, then
    /// "dev".
    /// </summary>
    private static readonly string Release =
        Environment.GetEnvironmentVariable("BP_RELEASE")
        ?? typeof(ErrorLogRecorder).Assembly.GetName().Version?.ToString()
        ?? "dev";

    /// <summary>
    /// Whether the error log's own writes are being kept out of the error log.
    /// </summary>
    public static bool Suppressed => Suppress.Value;

    internal static void SuppressOnThisFlow() => Suppress.Value = true;

    private readonly Channel<ErrorLog> _queue;
    private long _dropped;
    private readonly ConcurrentDictionary<string, Gate> _gates = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Gate> _cheapGates = new(StringComparer.Ordinal);

    public ErrorLogRecorder()
    {
        // 2000 is the backlog cap; DropWrite makes TryWrite discard the new item instead of
        // waiting, and the callback counts each discarded one for TakeDropped.
        _queue = Channel.CreateBounded<ErrorLog>(new BoundedChannelOptions(2000)
        {
            FullMode = BoundedChannelFullMode.DropWrite,
            SingleReader = true,
        }, _ => Interlocked.Increment(ref _dropped));
    }

    internal ChannelReader<ErrorLog> Reader => _queue.Reader;

    // Lines the full queue turned away are counted here, so the writer can report them.

    internal long TakeDropped() => Interlocked.Exchange(ref _dropped, 0);

    /// <summary>
    /// Record one line. Never throws: a failure to record is never worth failing the
    /// request that was being recorded. It may drop the line instead - see <see cref="Admit"/>.
    /// </summary>
    public void Record(ErrorLog entry)
    {
        // Clipped to 40 characters; an entry that already has a version keeps it.
        entry.AppVersion = ErrorDescriber.Clip(entry.AppVersion ?? Release, 40);

        // Kept in ONE place, so a new recording path cannot forget it. The channel is
        // bounded and dropping; the database is neither, so the throttle has to sit
        // upstream of it.
        if (!Admit(entry))
        {
            return;
        }

        // The result is ignored: a rejected write is already counted by the channel's drop
        // callback.
        _queue.Writer.TryWrite(entry);
    }

    private bool Admit(ErrorLog entry)
    {
        // Tick-based on purpose: the window only needs to be roughly a minute, and it is
        // not worth a DateTime per attempt to be exactly on it.
        var minute = Environment.TickCount64 / 60_000;
        // Past 4000 fingerprints the whole table is reset, so memory stays bounded at the cost of
        // forgetting held counts.
        if (_gates.Count > 4000) { _gates.Clear(); }
        var g = _gates.GetOrAdd(entry.Fingerprint, _ => new Gate { Minute = minute });
        lock (g)
        {
            if (g.Minute != minute)
            {
                g.Minute = minute;
                g.Admitted = 0;
                // The first line of a new minute carries everything held last minute, e.g. 5
                // admitted and 12 held, so the first line next minute reports 13.
                entry.Occurrences += g.Held;
                g.Held = 0;
            }
            if (g.Admitted >= PerFingerprintPerMinute)
            {
                // Adds the entry's own count, not 1, because an entry may already carry counts
                // from the cheap gate.
                g.Held += entry.Occurrences;
                return false;
            }
            g.Admitted++;
            return true;
        }
    }

    // The cheap gate runs BEFORE the stack trace exists. A tight loop that throws 30,000
    // times a second was still allocating 30,000 stack-trace strings a second on the way
    // to being let through - the memory is reclaimed, but the time is spent either way.

    private bool AdmitCheap(string key, out int carried)
    {
        carried = 0;
        var minute = Environment.TickCount64 / 60_000;
        if (_cheapGates.Count > 4000) { _cheapGates.Clear(); }
        var g = _cheapGates.GetOrAdd(key, _ => new Gate { Minute = minute });
        lock (g)
        {
            if (g.Minute != minute)
            {
                g.Minute = minute;
                g.Admitted = 0;
                // Handed back to the caller through carried, since this gate runs before an entry
                // exists to add it to.
                carried = g.Held;
                g.Held = 0;
            }
            if (g.Admitted >= PerFingerprintPerMinute)
            {
                // Counts one per rejected call: the cheap gate sees only single raw exceptions.
                g.Held++;
                return false;
            }
            g.Admitted++;
            return true;
        }
    }

    /// <summary>
    /// Record a request's unhandled exception.
    /// </summary>
    /// <remarks>
    /// Marks the exception recorded before deciding whether to write it, because the
    /// caller that logs 500s without re-throwing needs to know this one is already there.
    /// </remarks>
    public void RecordException(
        Exception ex, HttpContext? http, string category, ErrorLevel level = ErrorLevel.Error, int? status = null)
    {
        // A layer already recorded this exception; only the request is marked, so the
        // failed-response path does not record it again.
        if (ex.Data.Contains(RecordedKey))
        {
            MarkRequest(http);
            return;
        }

        // Data can throw for some exception types; failing to mark must never stop recording.
        try { ex.Data[RecordedKey] = true; } catch { }

        // Check the captured exception's signature FIRST. Everything else - the chain
        // walk, the per-exception-type match - exists to *name* the failure, and a rate
        // gate does not need a name: `TargetSite` is a frame already sitting on the
        // exception, so this is the cheapest complete check we can write. The detail text
        // is the part that is not cheap to produce.
        var origin = ex;
        while (origin.InnerException is { } inner) origin = inner;
        // TargetSite can be null, which only leaves the method part of the key empty.
        var target = origin.TargetSite;
        if (!AdmitCheap(
            $"{origin.GetType().FullName}|{target?.DeclaringType?.FullName}.{target?.Name}|{category}",
            out var carried))
        {
            // The request is still marked when throttled, so the response filter does not log the
            // same failure as a bare 5xx.
            MarkRequest(http);
            return;
        }

        var (source, message) = ErrorDescriber.Describe(ex, category);
        var entry = ErrorDescriber.Build(level, source, category, message, ErrorDescriber.Detail(ex), ErrorDescriber.Signature(ex));
        // Adds the occurrences held by the cheap gate in the previous minute.
        entry.Occurrences += carried;
        entry.StatusCode = status;
        ErrorDescriber.Attach(entry, http);
        MarkRequest(http);
        Record(entry);
    }

    /// <summary>
    /// A response went out with a 5xx status that nothing threw for.
    /// Only called when the exception filter did not already record the failure.
    /// </summary>
    public void RecordFailedResponse(HttpContext http)
    {
        // Set by MarkRequest from any layer that already recorded an Error for this request.
        if (http.Items.ContainsKey(RecordedKey))
        {
            return;
        }

        var entry = ErrorDescriber.Build(
            ErrorLevel.Error,
            "backend",
            "Http",
            $"The server answered {http.Response.StatusCode} without throwing.",
            null,
            // The route rather than the URL, so ids in the path do not split one failure into many.
            $"http:{http.Response.StatusCode}:{http.Request.Method}:{ErrorDescriber.EventOf(http) ?? http.Request.Path.Value}");
        ErrorDescriber.Attach(entry, http);
        Record(entry);
    }

    internal static void MarkRequest(HttpContext? http)
    {
        if (http is not null) { http.Items[RecordedKey] = true; }
    }
}
