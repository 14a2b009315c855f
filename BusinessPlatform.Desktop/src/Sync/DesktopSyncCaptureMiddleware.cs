using System.Text;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// Outbound sync: records a shop's own work as it happens, so the next push can send it.
///
/// Every change request against a linked shop is captured in the same transaction that
/// saves it, except the routes that stay on this computer.
/// </summary>
public sealed class DesktopSyncCaptureMiddleware
{
    private readonly RequestDelegate _next;
    private readonly DesktopSyncState _state;
    private readonly DesktopSyncStore _store;
    private readonly ILogger<DesktopSyncCaptureMiddleware> _log;

    public DesktopSyncCaptureMiddleware(RequestDelegate next, DesktopSyncState state, DesktopSyncStore store, ILogger<DesktopSyncCaptureMiddleware> log)
    {
        _next = next; _state = state; _store = store; _log = log;
    }

    /// <summary>Bodies longer than this are not captured; the change is parked for a merge.</summary>
    private const int MaxBodyChars = 8 * 1024 * 1024;

    /// <summary>What the user sees when an action's body was never saved.</summary>
    public const string TooLarge =
        "Too large to send as one change. Press Merge with cloud: it carries the whole shop.";

    /// <summary>Whether this request adds a member.</summary>
    private static bool IsMemberAdd(HttpRequest request)
        => IsMemberAdd(request.Method, request.Path);

    /// <summary>
    /// Any POST under /api/members counts, including its subpaths.
    /// </summary>
    private static bool IsMemberAdd(string method, PathString path)
        => HttpMethods.IsPost(method) && path.StartsWithSegments("/api/members", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Work done on this computer that is never captured: the local-only routes,
    /// adding a member, and purges.
    /// </summary>
    public static bool StaysLocal(string method, PathString path)
        => LocalOnly.Any(p => path.StartsWithSegments(p, StringComparison.OrdinalIgnoreCase))
            || IsMemberAdd(method, path)
            || (path.Value ?? "").EndsWith("/purge", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each prefix matches whole segments, so "/api/me" does not match "/api/members".
    /// </summary>
    private static readonly string[] LocalOnly =
    [
        "/api/aegis",
        "/api/desktop",
        "/api/desktop-sync",
        "/api/sync",
        "/api/media",
        "/api/me", "/api/preferences", "/api/onboarding", "/api/subscription", "/api/subscriptions",
        "/api/billing", "/api/admin", "/api/sms", "/api/marketing", "/api/notifications",
        "/api/inbox", "/api/affiliate", "/api/account", "/api/team",
        "/api/public",
    ];

    public async Task InvokeAsync(HttpContext context)
    {
        var request = context.Request;

        // Only changes are considered. A read is never captured, never saved, never sent.
        if (HttpMethods.IsGet(request.Method) || HttpMethods.IsHead(request.Method) || HttpMethods.IsOptions(request.Method))
        { await _next(context); return; }

        var businessId = BusinessOf(request);
        // Unlinked shops and local-only routes run as normal and are never recorded.
        if (businessId is null || !_state.IsLinked(businessId.Value) || StaysLocal(request.Method, request.Path))
        { await _next(context); return; }

        // Read the body, then put the stream back so the request itself is unaffected.
        // Only JSON bodies are read; any other body passes through uncaptured.
        string? body = null;
        // A chunked body has no ContentLength, so the Transfer-Encoding header is checked too. A
        // request with neither reaches capture with a null body.
        if (request.ContentLength > 0 || request.Headers.TransferEncoding.Count > 0)
        {
            // A non-JSON body skips capture entirely, even for a linked shop, so that change is
            // never queued.
            if (request.ContentType?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) != true)
                { await _next(context); return; }

            request.EnableBuffering();
            using (var reader = new StreamReader(request.Body, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 16 * 1024, leaveOpen: true))
            {
                body = await reader.ReadToEndAsync(context.RequestAborted);
                // The stream is rewound before the size check so that the endpoint reads the whole
                // body from the start on both the oversized and the normal path.
                request.Body.Position = 0;
                if (body.Length > MaxBodyChars)
                {
                    // The request still runs; on success only a bodiless record is saved,
                    // and the next merge carries what the body did.
                    _log.LogWarning("A {Method} {Path} was too large to sync as one change; parked for a merge.", request.Method, request.Path);
                    await _next(context);
                    // An oversized change is recorded only when the endpoint succeeded. It is
                    // saved outside the request's transaction with no query, body or ids, so a
                    // merge has to carry what it did.
                    if (context.Response.StatusCode is >= 200 and < 300)
                        await _store.CaptureOutsideAsync(
                            new CapturedRequest(Guid.CreateVersion7(), businessId.Value, request.Method, request.Path.Value!,
                                null, null, null),
                            new Dictionary<string, Guid[]>(), new Dictionary<string, string[]>(), TooLarge, context.RequestAborted);
                    return;
                }
            }
        }

        // A change to an existing member row is sent under the cloud's id for that row.
        // Without one the change is not queued.
        var path = await ToCloudPathAsync(businessId.Value, request, context.RequestAborted);
        if (path is null) { await _next(context); return; }

        // A content type is stored only alongside a body.
        var captured = new CapturedRequest(Guid.CreateVersion7(), businessId.Value, request.Method, path,
            request.QueryString.HasValue ? request.QueryString.Value : null, body, body is null ? null : request.ContentType);

        // Replayed work records the ids it used on top of the current scope, and its
        // capture runs alongside any hook already in place.
        var replaying = context.Items.ContainsKey("cytanex.desktop-replay");
        // While replaying, the recording scope sits over the current id scope. This lets the
        // replayed work reuse the ids already in force while still recording them.
        var recording = new RecordingEntityIdScope(replaying ? EntityIds.Current : null);
        var capture = new CaptureHook(captured, recording, context);
        // If a hook is already active during replay, both run. Otherwise this capture is the only
        // hook.
        var hook = replaying
            ? SyncCommitHooks.Current is { } inner ? new CompositeCommitHook(inner, capture) : (ISyncCommitHook)capture
            : capture;

        // Begin and End bracket the command by its id. End and Nudge sit in finally so they run
        // even when the endpoint throws.
        _state.Begin(captured.CommandId);
        try
        {
            // The id scope and the hook stay in force only while the endpoint runs. Commits made
            // outside that window are not captured.
            using (EntityIds.Begin(recording))
            using (SyncCommitHooks.Begin(hook))
                await _next(context);
        }
        finally
        {
            _state.End(captured.CommandId);
            _state.Nudge();
        }
    }

    // ---- Request routing ----------------------------------------------------------

    /// <summary>The shop this request is about. None where there is no shop in it: sign-in, the list of shops, settings.</summary>
    private static Guid? BusinessOf(HttpRequest request)
    {
        // The header names the shop explicitly; otherwise it is read from the route.
        if (Guid.TryParse(request.Headers["X-Business-Id"], out var h)) return h;
        // Empty entries are dropped, so "/api/businesses/{id}/orders" splits into "api",
        // "businesses", "{id}", "orders". The shop is the third segment.
        var p = request.Path.Value!.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return p.Length >= 3 && p[0] == "api" && p[1] == "businesses" && Guid.TryParse(p[2], out var id) ? id : null;
    }

    /// <summary>
    /// Where a change is pushed to. A PUT or DELETE of a member row is rewritten to the
    /// cloud's id for that row, or null when the cloud has none. Every other request keeps its path.
    /// </summary>
    private async Task<string?> ToCloudPathAsync(Guid business, HttpRequest request, CancellationToken ct)
    {
        var parts = request.Path.Value!.Split('/', StringSplitOptions.RemoveEmptyEntries);

        // Only a PUT or DELETE whose last segment is a member id, at three or four segments, is
        // rewritten. Everything else is pushed to its own path.
        if (parts.Length is not (3 or 4) || parts[0] != "api" || parts[1] != "members"
            || (request.Method != HttpMethods.Put && request.Method != HttpMethods.Delete)
            || !Guid.TryParse(parts[^1], out var localRow))
            return request.Path.Value!;

        var cloudRow = await _store.CloudMemberRowAsync(business, localRow, ct);
        if (cloudRow is null)
        {
            _log.LogWarning("A {Method} {Path} was not queued: the cloud has no row for member {MemberId}.",
                request.Method, request.Path, localRow);
            return null;
        }
        // A four-segment path keeps its third segment. The query string is captured separately and
        // is unaffected.
        return "/api/members/" + (parts.Length == 4 ? parts[2] + "/" : "") + cloudRow;
    }
}

/// <summary>
/// The pre-commit hook the middleware attaches to the unit of work it observes.
/// It writes this request's record inside the same transaction, before it commits.
/// </summary>
public sealed class CaptureHook : ISyncCommitHook
{
    private readonly CapturedRequest _request;
    private readonly RecordingEntityIdScope _ids;
    private readonly HttpContext _context;
    private int _part;

    public CaptureHook(CapturedRequest request, RecordingEntityIdScope ids, HttpContext context)
    {
        _request = request; _ids = ids; _context = context;
    }

    /// <inheritdoc />
    public Task OnCommittingAsync(System.Data.Common.DbTransaction transaction, CancellationToken ct)
    {
        // This flag is read at commit time, so an endpoint can set it at any point before saving
        // to keep its writes out of the record.
        if (_context.Items.ContainsKey("desktop.sync.skip")) return Task.CompletedTask;
        // Each commit in one request gets its own part number, starting at zero. A request that
        // saves twice writes parts 0 and 1.
        return DesktopSyncStore.CaptureAsync(transaction, WithActor(), Interlocked.Increment(ref _part) - 1,
            _ids.Snapshot(), _ids.Numbers(), ct);
    }

    /// <summary>What this request was, with the signed-in account that made it.</summary>
    public CapturedRequest WithActor()
    {
        var me = _context.RequestServices.GetRequiredService<ICurrentUser>();
        // An anonymous request is recorded with a null actor.
        return _request with { ActorUserId = me.IsAuthenticated ? me.UserId : null };
    }
}

/// <summary>The sync state of one linked shop.</summary>
public sealed record SyncLinkStatus(Guid BusinessId, string BusinessName, string State, int Pending, int Parked, DateTimeOffset LinkedAtUtc, DateTimeOffset? LastSyncAtUtc,
    string? LastError,
    string Health = "synced",
    int Skipped = 0,
    string Mode = "exclusive",
    bool MergeHeld = false,
    IReadOnlyList<string>? Differs = null,
    IReadOnlyList<DesktopMergeConflict>? Unmerged = null,
    HealResult? Healed = null);

/// <summary>What the last check of a shop brought.</summary>
/// <param name="AtUtc">When the check ran.</param>
/// <param name="Sent">Rows the check sent.</param>
/// <param name="Brought">Rows the cloud brought back.</param>
/// <param name="Reason">null when healthy; otherwise why this shop cannot be made to match.</param>
/// <param name="ToCheck">Rows left to check.</param>
public sealed record HealResult(DateTimeOffset AtUtc, int Sent, int Brought, string? Reason, int ToCheck = 0);
