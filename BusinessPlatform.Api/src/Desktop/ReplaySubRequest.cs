/*
 * Runs one replayed command as a nested, in-process request and hands its buffered result back to
 * the caller. RunAsync builds a feature collection from the outer request, gives it a fresh
 * service scope, points any registered HttpContextAccessor at the inner context, and invokes the
 * handler. BufferedResponse keeps the status, headers and body in memory. StartingStream routes
 * every write and flush through FireStartingAsync, so OnStarting callbacks run before the first
 * byte is buffered. After the handler returns, the starting callbacks are fired if they have not
 * run yet, then the completed callbacks run and the accessor is restored. The scope is disposed
 * only after the body bytes have been copied out.
 */
using System.Buffers;
using System.IO.Pipelines;
using Microsoft.AspNetCore.Http.Features;

namespace BusinessPlatform.Api.Desktop;

/// <summary>
/// Runs a replayed command as an in-process request through the pipeline and
/// buffers its response for the caller.
/// </summary>
/// <remarks>
/// A fresh <see cref="DefaultHttpContext"/> is built with its own request body,
/// headers copied from the outer request, and its own service scope.
/// </remarks>
internal static class ReplaySubRequest
{
    // Transport headers: describing the outer connection, and the outer body.
    private static readonly HashSet<string> NotCopied = new(StringComparer.OrdinalIgnoreCase)
    {
        "Content-Length", "Content-Type", "Content-Encoding", "Transfer-Encoding", "Expect",
    };

    public sealed record Answer(int Status, IHeaderDictionary Headers, byte[] Body);

    /// <summary>
    /// traceSuffix is appended to the outer trace identifier after a colon, so an outer "abc" with
    /// suffix "2" becomes "abc:2".
    /// </summary>
    public static async Task<Answer> RunAsync(
        HttpContext outer, string path, byte[] body, string traceSuffix, RequestDelegate handler, ILogger log)
    {
        // The method is always POST and the query string is empty, whatever the outer request
        // used; RawTarget is the bare path.
        var request = new HttpRequestFeature
        {
            Protocol = outer.Request.Protocol,
            Scheme = outer.Request.Scheme,
            Method = HttpMethods.Post,
            PathBase = outer.Request.PathBase,
            Path = path,
            QueryString = "",
            RawTarget = path,
            Headers = new HeaderDictionary(),
            Body = new MemoryStream(body, writable: false),
        };

        // Every outer header except the transport ones is copied, so Authorization, cookies and
        // custom headers reach the inner pipeline unchanged.
        foreach (var (key, value) in outer.Request.Headers)
        {
            if (!NotCopied.Contains(key))
            {
                request.Headers[key] = value;
            }
        }

        // These are set after the copy so that they describe the replayed body; for example, a
        // 120-byte body gets Content-Length 120.
        request.Headers.ContentType = "application/json";
        request.Headers.ContentLength = body.Length;

        // One object serves as both the response feature and the body feature, so the status,
        // headers and body bytes share a single state.
        var response = new BufferedResponse();
        var connection = outer.Connection;

        var features = new FeatureCollection();
        features.Set<IHttpRequestFeature>(request);
        features.Set<IHttpResponseFeature>(response);
        features.Set<IHttpResponseBodyFeature>(response);
        // The outer connection's addresses and id are carried over, so code inside sees the same
        // caller as the outer request.
        features.Set<IHttpConnectionFeature>(new HttpConnectionFeature
        {
            ConnectionId = connection.Id,
            RemoteIpAddress = connection.RemoteIpAddress,
            RemotePort = connection.RemotePort,
            LocalIpAddress = connection.LocalIpAddress,
            LocalPort = connection.LocalPort,
        });
        // The outer abort token is reused, so aborting the outer request cancels the replayed one.
        features.Set<IHttpRequestLifetimeFeature>(new HttpRequestLifetimeFeature
        {
            RequestAborted = outer.RequestAborted,
        });
        features.Set<IHttpRequestIdentifierFeature>(new HttpRequestIdentifierFeature
        {
            TraceIdentifier = $"{outer.TraceIdentifier}:{traceSuffix}",
        });
        // The inner context starts with its own empty Items, separate from the outer context's.
        features.Set<IItemsFeature>(new ItemsFeature());

        // One scope per replayed command, which is what a real request gets.
        var scope = outer.RequestServices.GetRequiredService<IServiceScopeFactory>().CreateAsyncScope();
        try
        {
            features.Set<IServiceProvidersFeature>(new ServiceProvidersFeature
            {
                RequestServices = scope.ServiceProvider,
            });

            var context = new DefaultHttpContext(features);

            // One pipeline, one context at a time: whatever a scoped service
            // resolves inside the replayed request must be that request's.
            var accessor = outer.RequestServices.GetService<IHttpContextAccessor>();
            if (accessor is not null)
            {
                accessor.HttpContext = context;
            }

            try
            {
                // The filter rethrows an OperationCanceledException only when the outer request
                // was aborted; any other exception is logged and absorbed here.
                try
                {
                    await handler(context);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !outer.RequestAborted.IsCancellationRequested)
                {
                    // A pipeline that throws before anything was written
                    // becomes a 500.
                    log.LogError(ex, "Replayed request {Trace} failed.", context.TraceIdentifier);
                    // If the response has already started, the status and headers have been
                    // through OnStarting and are left as they are, along with any partial body.
                    if (!response.HasStarted)
                    {
                        response.StatusCode = StatusCodes.Status500InternalServerError;
                        response.Headers.Clear();
                        response.Buffer.SetLength(0);
                    }
                }

                // This fires the starting callbacks even when nothing was written, such as an
                // empty 200, and flushes PipeWriter output into Buffer.
                await response.CompleteAsync();
            }
            finally
            {
                // This runs in finally, so completed callbacks run and the accessor is restored
                // even when an exception escapes.
                await response.FireCompletedAsync(log);
                if (accessor is not null)
                {
                    accessor.HttpContext = outer;
                }
            }

            // ToArray copies the bytes before the scope below is disposed.
            return new Answer(response.StatusCode, response.Headers, response.Buffer.ToArray());
        }
        finally
        {
            await scope.DisposeAsync();
        }
    }

    /// <summary>
    /// A response pipeline the caller reads afterwards instead of on a socket.
    /// </summary>
    /// <remarks>
    /// Headers stay changeable until the response starts, so OnStarting
    /// callbacks can still add to them.
    /// </remarks>
    internal sealed class BufferedResponse : IHttpResponseFeature, IHttpResponseBodyFeature
    {
        private readonly StartingStream stream;

        /// <summary>
        /// The writer is created lazily over the same stream and leaves it open, so its output also
        /// passes through the starting gate.
        /// </summary>
        private PipeWriter? writer;

        /// <summary>
        /// This flag guards against re-entry: a starting callback that writes or flushes calls
        /// FireStartingAsync again, and that call returns at once instead of recursing.
        /// </summary>
        private bool firing;

        private readonly List<(Func<object, Task> Callback, object State)> starting = new();

        private readonly List<(Func<object, Task> Callback, object State)> completed = new();

        public MemoryStream Buffer { get; } = new();

        public int StatusCode { get; set; } = StatusCodes.Status200OK;

        public IHeaderDictionary Headers { get; set; } = new HeaderDictionary();

        public BufferedResponse()
        {
            stream = new StartingStream(this);
        }

        public string? ReasonPhrase { get; set; }

        /// <summary>
        /// This becomes true only after every starting callback has finished.
        /// </summary>
        public bool HasStarted { get; private set; }

        /// <summary>
        /// The legacy Body property exposes the same stream, and replacing it throws.
        /// </summary>
        [Obsolete("Use IHttpResponseBodyFeature.Stream.")]
        Stream IHttpResponseFeature.Body
        {
            get => stream;
            set => throw new NotSupportedException();
        }

        public Stream Stream => stream;

        public PipeWriter Writer => writer ??= PipeWriter.Create(stream, new StreamPipeWriterOptions(leaveOpen: true));

        /// <summary>
        /// Registration is refused once the callbacks have fired, because they would never run.
        /// </summary>
        public void OnStarting(Func<object, Task> callback, object state)
        {
            if (HasStarted)
            {
                throw new InvalidOperationException("The response has already started.");
            }

            starting.Add((callback, state));
        }

        /// <summary>
        /// Unlike OnStarting, this is accepted at any time until FireCompletedAsync runs and clears
        /// the list.
        /// </summary>
        public void OnCompleted(Func<object, Task> callback, object state)
        {
            completed.Add((callback, state));
        }

        public void DisableBuffering()
        {
            // Nothing to push through: the body is held in memory.
        }

        public Task StartAsync(CancellationToken cancellationToken = default) => FireStartingAsync();

        /// <summary>
        /// The fallback copies the file into the stream, so the starting callbacks still fire
        /// first.
        /// </summary>
        public Task SendFileAsync(string path, long offset, long? count, CancellationToken cancellationToken = default) =>
            SendFileFallback.SendFileAsync(stream, path, offset, count, cancellationToken);

        public async Task CompleteAsync()
        {
            await FireStartingAsync();
            if (writer is not null)
            {
                await writer.FlushAsync();
            }
        }

        internal async Task FireStartingAsync()
        {
            if (HasStarted || firing)
            {
                return;
            }

            firing = true;
            // Callbacks run last-registered first; if A and then B were registered, B runs before
            // A.
            for (var i = starting.Count - 1; i >= 0; i--)
            {
                await starting[i].Callback(starting[i].State);
            }

            HasStarted = true;
        }

        /// <summary>
        /// Each callback's exception is logged and swallowed, so one failure does not skip the
        /// rest; the list is cleared, so a second call runs nothing.
        /// </summary>
        internal async Task FireCompletedAsync(ILogger log)
        {
            for (var i = completed.Count - 1; i >= 0; i--)
            {
                try
                {
                    await completed[i].Callback(completed[i].State);
                }
                catch (Exception ex)
                {
                    log.LogError(ex, "A completed-callback of a replayed request failed.");
                }
            }

            completed.Clear();
        }
    }

    /// <summary>
    /// A write-only stream that fires the owner's starting callbacks and then appends to the
    /// owner's Buffer.
    /// </summary>
    private sealed class StartingStream : Stream
    {
        private BufferedResponse owner;

        public StartingStream(BufferedResponse owner)
        {
            this.owner = owner;
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        /// <summary>
        /// Length and Position both come from the owner's Buffer; because writes only append,
        /// Position tracks Length.
        /// </summary>
        public override long Length => owner.Buffer.Length;

        public override long Position
        {
            get => owner.Buffer.Position;
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// The synchronous Flush and Write block on the asynchronous starting callbacks.
        /// </summary>
        public override void Flush() => owner.FireStartingAsync().GetAwaiter().GetResult();

        public override async Task FlushAsync(CancellationToken cancellationToken) => await owner.FireStartingAsync();

        public override void Write(byte[] buffer, int offset, int count)
        {
            owner.FireStartingAsync().GetAwaiter().GetResult();
            owner.Buffer.Write(buffer, offset, count);
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            await owner.FireStartingAsync();
            owner.Buffer.Write(buffer.Span);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
