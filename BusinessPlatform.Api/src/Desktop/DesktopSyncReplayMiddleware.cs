using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using BusinessPlatform.Storage;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Api.Desktop;

/// <summary>
/// Handles POST /api/desktop-sync/replay and, when DesktopSync:BatchReplay is true, POST
/// /api/desktop-sync/replay-batch. Every other request goes straight to the next middleware.
/// </summary>
public sealed class DesktopSyncReplayMiddleware
{
    public const string ReplayItem = "cytanex.desktop-replay";
    public const string ScopeItem = "desktop-sync.replay-scope";
    /// <summary>
    /// 32 MiB for a single envelope and 64 MiB for a batch. Both checks rely only on a declared
    /// Content-Length, so a body sent without one is not measured here.
    /// </summary>
    private const long MaxEnvelopeBytes = 32L * 1024L * 1024L;
    private const long MaxBatchBytes = 64L * 1024L * 1024L;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly RequestDelegate next;
    private readonly ILogger<DesktopSyncReplayMiddleware> log;
    public DesktopSyncReplayMiddleware(RequestDelegate next, ILogger<DesktopSyncReplayMiddleware> log) { this.next = next; this.log = log; }

    /// <summary>
    /// Returns null both for malformed JSON and for a command that IsValid rejects, so callers only
    /// need to handle one failure case.
    /// </summary>
    public static DesktopSyncCommand? ParseCommand(ReadOnlySpan<byte> json)
    {
        DesktopSyncCommand? command;
        try { command = JsonSerializer.Deserialize<DesktopSyncCommand>(json, Json); }
        catch (JsonException) { return null; }
        return IsValid(command) ? command : null;
    }

    /// <summary>
    /// The /api/desktop-sync/ prefix check already covers /replay, so no replayed command can
    /// re-enter this middleware. Only write verbs are accepted, and these comparisons are
    /// case-sensitive.
    /// </summary>
    public static bool IsValid(DesktopSyncCommand? command) =>
        command is not null
        && command.CommandId != Guid.Empty
        && command.BusinessId != Guid.Empty
        && command.Path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
        && !command.Path.StartsWith("/api/desktop-sync/replay", StringComparison.OrdinalIgnoreCase)
        && !command.Path.StartsWith("/api/desktop-sync/", StringComparison.OrdinalIgnoreCase)
        && command.Method is "POST" or "PUT" or "PATCH" or "DELETE";

    public static async Task ReplayAsync(HttpContext context, RequestDelegate next, DesktopSyncCommand command, ILogger log)
    {
        var storage = context.RequestServices.GetRequiredService<IObjectStorage>();
        // Public media URLs in the body are rewritten against the storage's public prefix before
        // the bytes are produced. A null body becomes an empty one.
        var publicPrefix = DesktopMediaUrls.Normalize(storage.PublicUrl(""));
        var cloudBody = DesktopMediaUrls.ToCloud(command.Body, publicPrefix);
        var body = Encoding.UTF8.GetBytes(cloudBody ?? "");
        context.Request.Method = command.Method;
        context.Request.Path = command.Path;
        context.Request.QueryString = string.IsNullOrEmpty(command.Query)
            ? QueryString.Empty
            : new QueryString(command.Query.StartsWith('?') ? command.Query : "?" + command.Query);
        context.Request.Body = new MemoryStream(body);
        context.Request.ContentLength = body.Length;
        // An empty body carries no content type. Otherwise the content type defaults to JSON when
        // the command does not name one.
        context.Request.ContentType = body.Length == 0 ? null : command.ContentType ?? "application/json";
        context.Request.Headers["X-Business-Id"] = command.BusinessId.ToString();
        context.Items[ReplayItem] = true;
        // The header is added when the response starts, so it goes out with whatever status the
        // downstream endpoint sets.
        context.Response.OnStarting(() =>
        {
            context.Response.Headers["X-Cytanex-Sync"] = "applied";
            return Task.CompletedTask;
        });
        // Attribute the write and any AI call it triggers to the real desktop operator.
        // Never trust the body for this; the tenant middleware has not run yet on this path.
        Guid? actor = command.ActorUserId is { } candidate
            && await ReplayActor.IsActiveMemberAsync(context.RequestServices.GetRequiredService<AppDbContext>(), command.BusinessId, candidate, context.RequestAborted)
                ? candidate
                : null;
        // The scope is disposed only after next() and the log line have finished, so the whole
        // replayed write runs on behalf of the verified operator. With no verified operator there
        // is no scope at all.
        using var onBehalfOf = actor is { } operatorId ? OnBehalfOf.Begin(operatorId) : null;
        // A replay applies that device's own groups, edits and deletes offline, so every id
        // the command could have introduced is its own despite never having been sent over the
        // wire, and otherwise fails this server's ownership check.
        var scope = new ReplayEntityIdScope(command.Ids, command.Numbers);
        context.Items[ScopeItem] = scope;
        // One receipt per replayed command, written in the shared, tenant-counted
        // transaction with the business rows themselves.
        using (EntityIds.Begin(scope))
        using (SyncCommitHooks.Begin(new ReplayReceiptHook(command.CommandId, command.BusinessId)))
        {
            // The id scope and the receipt hook are disposed only after the downstream handler
            // returns, so the receipt commits within that handler's transaction.
            await next(context);
        }
        log.LogInformation("Desktop replay {CommandId} {Method} {Path} → {Status}", command.CommandId, command.Method, command.Path, context.Response.StatusCode);
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // The whole backlog in one round trip, in order, each change still its own
        // idempotent command. Off until both desktop and Cloud are known to agree on it.
        if (HttpMethods.IsPost(context.Request.Method)
            && context.Request.Path.Equals("/api/desktop-sync/replay-batch", StringComparison.OrdinalIgnoreCase)
            && context.RequestServices.GetService<IConfiguration>()?.GetValue<bool>("DesktopSync:BatchReplay") == true)
        {
            await ReplayBatchAsync(context);
            return;
        }

        if (!HttpMethods.IsPost(context.Request.Method) || !context.Request.Path.Equals("/api/desktop-sync/replay", StringComparison.OrdinalIgnoreCase))
        {
            await next(context);
            return;
        }
        // Checked before the body is read, so an oversized declared body is never deserialised.
        if (context.Request.ContentLength is > MaxEnvelopeBytes)
        {
            await Refuse(context, StatusCodes.Status413PayloadTooLarge, "This change is too large to sync.");
            return;
        }
        DesktopSyncCommand? command;
        try { command = await JsonSerializer.DeserializeAsync<DesktopSyncCommand>(context.Request.Body, Json, context.RequestAborted); }
        catch (JsonException) { command = null; }
        if (!IsValid(command))
        {
            await Refuse(context, StatusCodes.Status400BadRequest, "This sync request is not valid.");
            return;
        }
        var receiver = context.RequestServices.GetRequiredService<DesktopSyncReceiverService>();
        var auth = await receiver.AuthorizeAsync(context.Request.Headers["X-Cytanex-License"], context.RequestAborted);
        if (auth is null)
        { await Refuse(context, StatusCodes.Status403Forbidden, "Cloud sync is not active on this license.", "license"); return; }
        // The licence must manage the command's business. The business id comes from the command
        // body, so this check is what ties it to the licence.
        if (!await receiver.IsManagedByAsync(command!.BusinessId, auth.LicenseId, context.RequestAborted))
        { await Refuse(context, StatusCodes.Status403Forbidden, "This shop is not linked to this desktop.", "not_linked"); return; }
        // A command that was already applied returns 200 with an empty object and is not run
        // again. Replaying the same command is therefore harmless.
        if (await receiver.AlreadyAppliedAsync(command.BusinessId, command.CommandId, context.RequestAborted))
        {
            context.Response.Headers["X-Cytanex-Sync"] = "duplicate";
            context.Response.StatusCode = StatusCodes.Status200OK;
            await context.Response.WriteAsync("{}");
            return;
        }
        await ReplayAsync(context, next, command, log);
        var status = context.Response.StatusCode;
        // The business is touched only when the replay succeeds. CancellationToken.None lets this
        // touch finish even if the client disconnects after the write.
        if (status is >= 200 and < 300)
            await receiver.TouchAsync(command.BusinessId, CancellationToken.None);
    }

    /// <summary>The conversion is per item, exactly as for a lone command; the batch stops at the first item that does not apply.</summary>
    private async Task ReplayBatchAsync(HttpContext context)
    {
        if (context.Request.ContentLength is > MaxBatchBytes)
        { await Refuse(context, StatusCodes.Status413PayloadTooLarge, "This batch is too large to sync."); return; }

        DesktopSyncBatch? batch;
        try { batch = await JsonSerializer.DeserializeAsync<DesktopSyncBatch>(context.Request.Body, Json, context.RequestAborted); }
        catch (JsonException) { batch = null; }
        // A missing, null, empty, or over-50 command list is rejected with a single 400, and
        // nothing in it is replayed.
        if (batch?.Commands is not { Count: > 0 and <= 50 })
        { await Refuse(context, StatusCodes.Status400BadRequest, "This sync batch is not valid."); return; }

        var results = new List<DesktopSyncBatchItemResult>(batch.Commands.Count);
        // Items run strictly in order. If the client disconnects, the loop stops here, and the
        // throw below discards any partial results instead of sending them.
        for (var index = 0; index < batch.Commands.Count && !context.RequestAborted.IsCancellationRequested; index++)
        {
            var item = batch.Commands[index];
            // Re-serialised so authorization, the idempotency receipt and OnBehalfOf all read the
            // exact same fields a lone /replay would have read.
            var answer = await ReplaySubRequest.RunAsync(
                context,
                "/api/desktop-sync/replay",
                JsonSerializer.SerializeToUtf8Bytes(item, Json),
                index.ToString(CultureInfo.InvariantCulture),
                InvokeAsync,
                log);
            var applied = answer.Status is >= 200 and < 300;
            var (reason, detail) = applied ? (null, null) : Problem(answer);
            results.Add(new DesktopSyncBatchItemResult(
                item?.CommandId ?? Guid.Empty,
                answer.Status,
                answer.Headers["X-Cytanex-Sync"].ToString() is { Length: > 0 } mark ? mark : null,
                reason,
                detail));

            // Later items may depend on earlier ones, so the batch stops at the first item that
            // did not succeed. Items after it are left out of the results.
            if (!applied)
                break;
        }
        context.RequestAborted.ThrowIfCancellationRequested();

        // The single-command tails below reach HttpContext through the ambient accessor, which
        // only the real pipeline sets; put it back rather than rewriting DesktopSyncAudit.
        var accessor = context.RequestServices.GetService<IHttpContextAccessor>();
        if (accessor is not null)
            accessor.HttpContext = context;

        // The batch itself always answers 200. Each item's outcome is carried in its own status.
        context.Response.StatusCode = StatusCodes.Status200OK;
        await context.Response.WriteAsJsonAsync(new DesktopSyncBatchResult(results), Json, context.RequestAborted);
    }

    /// <summary>The RFC 7807 answer of a sub-request that did not apply, turned into reason and detail.</summary>
    private static (string? Reason, string? Detail) Problem(ReplaySubRequest.Answer answer)
    {
        string? title = null;
        string? detail = null;
        var text = Encoding.UTF8.GetString(answer.Body);
        try
        {
            // A JSON answer supplies its detail and title fields. A non-JSON answer under 500
            // characters is passed along as the detail.
            if (text.Length > 0 && text.TrimStart().StartsWith('{'))
            {
                using var document = JsonDocument.Parse(text);
                if (document.RootElement.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String)
                    detail = d.GetString();
                if (document.RootElement.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String)
                    title = t.GetString();
            }
            else if (text.Length > 0 && text.Length < 500)
            {
                // An answer that is not RFC 7807 (a gateway's HTML error page, say) still
                // explains itself better in the short string it did send than in a generic phrase.
                detail = text;
            }
        }
        catch (JsonException) { /* fall through to the status phrase */ }

        // When no detail is found, the detail falls back to the standard reason phrase for the
        // status, for example "Not Found" for 404.
        return (title, detail ?? ReasonPhrases.GetReasonPhrase(answer.Status));
    }

    private static async Task Refuse(HttpContext context, int status, string detail, string? code = null)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/problem+json";
        await context.Response.WriteAsJsonAsync(new { title = "Desktop sync", status, detail, code });
    }
}
