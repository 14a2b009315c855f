/*
 * Wraps the desktop app's calls to the cloud API over one HttpClient and returns each outcome as a
 * CloudResult instead of throwing. The public methods only choose the HTTP method, path, body,
 * bearer token, license token, timeout and extra headers. They hand these to SendAsync, or to
 * DownloadAsync for streamed files. Both build the request through Request and turn non-success
 * responses into results through Failure. Network errors and timeouts become an unreachable
 * result, while cancellation asked for by the caller still throws. Sign-in first tries to turn a
 * typed mobile number into a login name, then posts the credentials.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using BusinessPlatform.Application.Accounts;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Infrastructure.Services;

namespace BusinessPlatform.Desktop.Cloud;

public sealed class CloudClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. The same options serve request
    /// bodies, response reads and the token deserialization in SignInAsync.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    /// <summary>
    /// Options are read through Value on every call, so CloudApiUrl and AppVersion are looked up
    /// each time a request is built.
    /// </summary>
    private readonly IOptions<DesktopOptions> _options;

    public CloudClient(HttpClient http, IOptions<DesktopOptions> options)
    {
        _http = http;
        _options = options;
    }

    /// <summary>
    /// True only when CloudApiUrl parses as an absolute URI. When it is empty, missing or relative,
    /// SendAsync returns an unreachable result without sending anything.
    /// </summary>
    public bool Configured
        => Uri.TryCreate(_options.Value.CloudApiUrl, UriKind.Absolute, out _);

    /// <summary>
    /// The license, trial and store calls send neither a bearer nor a license token. Only
    /// ActivateForAccountAsync adds the access token.
    /// </summary>
    public Task<CloudResult<DesktopLicenseOutcome>> ActivateAsync(DesktopActivateRequest input, CancellationToken ct)
        => SendAsync<DesktopLicenseOutcome>(HttpMethod.Post, "/api/desktop/licenses/activate", Body(input), null, null, ct);

    public Task<CloudResult<DesktopLicenseOutcome>> ActivateForAccountAsync(string accessToken, DesktopActivateRequest input, CancellationToken ct)
        => SendAsync<DesktopLicenseOutcome>(HttpMethod.Post, "/api/desktop/licenses/subscription/activate", Body(input), accessToken, null, ct);

    public Task<CloudResult<DesktopLicenseOutcome>> StartTrialAsync(DesktopActivateRequest input, CancellationToken ct)
        => SendAsync<DesktopLicenseOutcome>(HttpMethod.Post, "/api/desktop/licenses/trial", Body(input), null, null, ct);

    public Task<CloudResult<DesktopLicenseOutcome>> RefreshLicenseAsync(DesktopRefreshRequest input, CancellationToken ct)
        => SendAsync<DesktopLicenseOutcome>(HttpMethod.Post, "/api/desktop/licenses/refresh", Body(input), null, null, ct);

    /// <summary>
    /// With object as the result type, SendAsync never reads the response body, so Value is always
    /// null and only the status and error matter.
    /// </summary>
    public Task<CloudResult<object>> DeactivateLicenseAsync(string token, CancellationToken ct)
        => SendAsync<object>(HttpMethod.Post, "/api/desktop/licenses/deactivate", Body(new DesktopDeactivateRequest(token)), null, null, ct);

    public Task<CloudResult<DesktopStoreDto>> StoreAsync(CancellationToken ct)
        => SendAsync<DesktopStoreDto>(HttpMethod.Get, "/api/desktop/store", null, null, null, ct);

    /// <summary>
    /// Each query value is escaped on its own. A null product is sent as an empty value.
    /// </summary>
    public Task<CloudResult<CouponPreviewDto>> PreviewCouponAsync(string code, string planCode, string product, CancellationToken ct)
        => SendAsync<CouponPreviewDto>(HttpMethod.Get, $"/api/desktop/store/coupon?code={Uri.EscapeDataString(code)}&planCode={Uri.EscapeDataString(planCode)}&product={Uri.EscapeDataString(product ?? "")}", null, null, null, ct);

    public Task<CloudResult<DesktopOrderPlacedDto>> PlaceOrderAsync(DesktopOrderInput input, CancellationToken ct)
        => SendAsync<DesktopOrderPlacedDto>(HttpMethod.Post, "/api/desktop/store/orders", Body(input), null, null, ct);

    public Task<CloudResult<DesktopLicenseOutcome>> ClaimOrderAsync(Guid orderId, DesktopOrderClaimInput input, CancellationToken ct)
        => SendAsync<DesktopLicenseOutcome>(HttpMethod.Post, $"/api/desktop/store/orders/{orderId}/claim", Body(input), null, null, ct);

    public async Task<CloudResult<CloudTokens>> SignInAsync(string userName, string password, string deviceId, CancellationToken ct)
    {
        // The lookup has its own 15-second limit and is awaited before the login post. The name it
        // returns, or the trimmed input, is what gets posted.
        userName = await LoginNameAsync(userName, ct);
        CloudResult<JsonElement> result = await SendAsync<JsonElement>(
            HttpMethod.Post, "/api/aegis/auth/login", Body(new { userName, password, deviceId }), null, null, ct);
        // The failure is copied field by field so the caller sees the same status, error, offline
        // flag and title under the CloudTokens type.
        if (!result.Ok)
        {
            return new CloudResult<CloudTokens>(null, result.Status, result.Error, result.Offline, result.Title);
        }

        // Only a JSON literal true counts. A missing flag, false, or the string "true" falls
        // through to reading tokens. The Forbidden status here is set locally, not taken from the
        // server.
        if (result.Value.TryGetProperty("mfaRequired", out JsonElement mfa) && mfa.ValueKind == JsonValueKind.True)
        {
            return new CloudResult<CloudTokens>(
                null, HttpStatusCode.Forbidden,
                "This account uses two-step sign-in, which Cytanex Desktop does not support yet.");
        }

        // The nested tokens object is deserialized with the same web options, and the status of
        // the login response is kept.
        return new CloudResult<CloudTokens>(result.Value.GetProperty("tokens").Deserialize<CloudTokens>(Json), result.Status, null);
    }

    // A Bangladesh mobile number is resolved to the login name of the account
    // that holds it. On any failure the login falls through with what was typed;
    // resolution must never itself block sign-in.
    private async Task<string> LoginNameAsync(string typed, CancellationToken ct)
    {
        // The trimmed text is both what gets checked and what gets returned when nothing is
        // resolved.
        string login = typed.Trim();
        // Any '@' skips the lookup, and so does a value that CanonicalBdMobile does not recognise
        // (it returns null).
        if (login.Contains('@') || PhoneIdentity.CanonicalBdMobile(login) is null)
        {
            return login;
        }

        CloudResult<JsonElement> resolved = await SendAsync<JsonElement>(
            HttpMethod.Post, "/api/onboarding/login-name", Body(new { login }), null, null, ct, TimeSpan.FromSeconds(15));
        // Every condition must hold for the server's name to be used. For example,
        // {"userName":"owner1"} yields owner1, while {"userName":""}, a non-object body or a 404
        // all yield the trimmed input.
        return resolved.Ok && resolved.Value.ValueKind == JsonValueKind.Object
            && resolved.Value.TryGetProperty("userName", out JsonElement name)
            && name.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(name.GetString())
            ? name.GetString()!
            : login;
    }

    /// <summary>The account's cloud contact data (GET api/onboarding/state).</summary>
    public Task<CloudResult<CloudAccountContact>> AccountContactAsync(string accessToken, CancellationToken ct)
        => SendAsync<CloudAccountContact>(HttpMethod.Get, "/api/onboarding/state", null, accessToken, null, ct, TimeSpan.FromSeconds(20));

    /// <summary>
    /// The refresh token travels in the JSON body, so no bearer header is sent.
    /// </summary>
    public Task<CloudResult<CloudTokens>> RefreshAsync(string refreshToken, CancellationToken ct)
        => SendAsync<CloudTokens>(HttpMethod.Post, "/api/aegis/auth/refresh", Body(new { refreshToken }), null, null, ct);

    public Task<CloudResult<List<CloudBusiness>>> BusinessesAsync(string accessToken, CancellationToken ct)
        => SendAsync<List<CloudBusiness>>(HttpMethod.Get, "/api/businesses", null, accessToken, null, ct);

    public async Task<CloudResult<object>> LinkAsync(string accessToken, string licenseToken, Guid businessId, Stream snapshot, CancellationToken ct)
    {
        // The request disposes this content, and the content disposes the snapshot stream. So once
        // SendAsync has built a request (that is, when Configured is true), the caller's stream is
        // closed after the call.
        StreamContent content = new(snapshot);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/gzip");
        // replaceExisting is always true. The 30-minute limit covers uploading the whole snapshot
        // and waiting for the reply.
        return await SendAsync<object>(
            HttpMethod.Post, $"/api/desktop-sync/link?businessId={businessId}&replaceExisting=true", content, accessToken, licenseToken, ct, TimeSpan.FromMinutes(30));
    }

    public async Task<CloudResult<DesktopMergeResult>> MergeAsync(
        string accessToken, string licenseToken, Guid businessId, Guid mergeId, DesktopMergeMode mode,
        bool deviceIsMain, Stream snapshot, CancellationToken ct)
    {
        StreamContent content = new(snapshot);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/gzip");
        // mode is sent as the enum's integer value, and deviceIsMain as the lowercase literal true
        // or false.
        return await SendAsync<DesktopMergeResult>(
            HttpMethod.Post, $"/api/desktop-sync/businesses/{businessId}/merge?mergeId={mergeId}&mode={(int)mode}&deviceIsMain={(deviceIsMain ? "true" : "false")}",
            content, accessToken, licenseToken, ct, TimeSpan.FromMinutes(30));
    }

    public async Task<CloudResult<DesktopMergeResult>> PreviewMergeAsync(
        string accessToken, string licenseToken, Guid businessId, Stream snapshot, CancellationToken ct)
    {
        StreamContent content = new(snapshot);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/gzip");
        return await SendAsync<DesktopMergeResult>(
            HttpMethod.Post, $"/api/desktop-sync/businesses/{businessId}/merge/preview", content, accessToken, licenseToken, ct, TimeSpan.FromMinutes(30));
    }

    public Task<CloudResult<DesktopMergeStatus>> MergeStatusAsync(string accessToken, string licenseToken, Guid businessId, Guid mergeId, CancellationToken ct)
        => SendAsync<DesktopMergeStatus>(HttpMethod.Get, $"/api/desktop-sync/businesses/{businessId}/merges/{mergeId}", null, accessToken, licenseToken, ct, TimeSpan.FromSeconds(30));

    /// <summary>
    /// Table names are joined with commas and escaped as one value, so the commas travel as %2C. A
    /// null or empty collection adds no query string at all.
    /// </summary>
    public Task<CloudResult<List<DesktopTableSummary>>> SummaryAsync(
        string accessToken, string licenseToken, Guid businessId, CancellationToken ct,
        IReadOnlyCollection<string>? tables = null)
        => SendAsync<List<DesktopTableSummary>>(
            HttpMethod.Get, $"/api/desktop-sync/businesses/{businessId}/summary"
                + (tables is { Count: > 0 } ? "?tables=" + Uri.EscapeDataString(string.Join(',', tables)) : ""),
            null, accessToken, licenseToken, ct, TimeSpan.FromMinutes(2));

    public Task<CloudResult<object>> HeartbeatAsync(string accessToken, string licenseToken, Guid businessId, DesktopHeartbeatInput input, CancellationToken ct)
        => SendAsync<object>(HttpMethod.Post, $"/api/desktop-sync/businesses/{businessId}/heartbeat", Body(input), accessToken, licenseToken, ct, TimeSpan.FromSeconds(15));

    public Task<CloudResult<object>> UnlinkAsync(string accessToken, string licenseToken, Guid businessId, CancellationToken ct)
        => SendAsync<object>(HttpMethod.Post, $"/api/desktop-sync/unlink?businessId={businessId}", null, accessToken, licenseToken, ct);

    /// <summary>
    /// The page size is fixed at 500. For example, a null cursor with ifVersion 42 gives
    /// "...changes?limit=500&amp;cursor=&amp;ifVersion=42". Without ifVersion, that parameter is
    /// left off.
    /// </summary>
    public Task<CloudResult<DesktopChangePage>> ChangesAsync(string accessToken, string licenseToken, Guid businessId, string? cursor, CancellationToken ct, long? ifVersion = null)
        => SendAsync<DesktopChangePage>(
            HttpMethod.Get,
            $"/api/desktop-sync/businesses/{businessId}/changes?limit=500&cursor={Uri.EscapeDataString(cursor ?? "")}" + (ifVersion is { } v ? $"&ifVersion={v}" : ""),
            null, accessToken, licenseToken, ct);

    public Task<CloudResult<string>> DownloadSnapshotAsync(string accessToken, string licenseToken, Guid businessId, Stream destination, CancellationToken ct)
        => DownloadAsync($"/api/desktop-sync/businesses/{businessId}/snapshot", accessToken, licenseToken, destination, ct);

    public Task<CloudResult<string>> DownloadCopyAsync(string accessToken, string licenseToken, Guid businessId, Stream destination, CancellationToken ct)
        => DownloadAsync($"/api/desktop-sync/businesses/{businessId}/copy", accessToken, licenseToken, destination, ct);

    /// <summary>
    /// This path streams instead of going through SendAsync. The returned value is the sync cursor
    /// from the response header, not the file.
    /// </summary>
    private async Task<CloudResult<string>> DownloadAsync(string path, string accessToken, string licenseToken, Stream destination, CancellationToken ct)
    {
        try
        {
            using HttpRequestMessage request = Request(HttpMethod.Get, path, null, accessToken, licenseToken);
            using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 30-minute deadline covers both waiting for headers and copying the body, because
            // the same linked token is used for both.
            cts.CancelAfter(TimeSpan.FromMinutes(30));

            using HttpResponseMessage response = await _http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                // The error body is read with the caller's token only, so the 30-minute timer does
                // not bound it.
                return await Failure<string>(response, ct);
            }

            // destination is neither rewound nor disposed here. If the copy fails partway,
            // whatever was already written stays in it.
            await response.Content.CopyToAsync(destination, cts.Token);
            // The first value of the cursor header is used, or null when the server sent none.
            return new CloudResult<string>(
                response.Headers.TryGetValues("X-Cytanex-Sync-Cursor", out IEnumerable<string>? cursor)
                    ? cursor.FirstOrDefault() : null,
                response.StatusCode, null);
        }
        catch (Exception e) when (IsTransport(e, ct))
        {
            return CloudResult<string>.Unreachable(e.Message);
        }
    }

    /// <summary>
    /// This call allows only two seconds. If the timer fires, the result is unreachable rather than
    /// an exception.
    /// </summary>
    public Task<CloudResult<List<DesktopInvoiceLink>>> InvoiceLinksAsync(string accessToken, string licenseToken, DesktopInvoiceLinksInput input, CancellationToken ct)
        => SendAsync<List<DesktopInvoiceLink>>(HttpMethod.Post, "/api/desktop-sync/invoice-links", Body(input), accessToken, licenseToken, ct, TimeSpan.FromSeconds(2));

    public Task<CloudResult<object>> ReplayAsync(string accessToken, string licenseToken, DesktopSyncCommand command, CancellationToken ct)
        => SendAsync<object>(HttpMethod.Post, "/api/desktop-sync/replay", Body(command), accessToken, licenseToken, ct);

    /// <summary>Replays several desktop commands in one request. The outer
    /// result reports transport/gate failures; per-command rejections come
    /// back as failed inner results, which stop at the first answer whose
    /// command id does not match the command sent in its place.</summary>
    public async Task<CloudResult<IReadOnlyList<CloudResult<object>>>> ReplayBatchAsync(
        string accessToken,
        string licenseToken,
        IReadOnlyList<DesktopSyncCommand> commands,
        CancellationToken ct)
    {
        // One three-minute limit covers the whole batch, however many commands it holds.
        CloudResult<DesktopSyncBatchResult> result = await SendAsync<DesktopSyncBatchResult>(
            HttpMethod.Post, "/api/desktop-sync/replay-batch", Body(new DesktopSyncBatch(commands)), accessToken, licenseToken, ct, TimeSpan.FromMinutes(3));
        if (!result.Ok)
        {
            return new CloudResult<IReadOnlyList<CloudResult<object>>>(null, result.Status, result.Error, result.Offline, result.Title);
        }

        return new CloudResult<IReadOnlyList<CloudResult<object>>>(
            ItemResults(commands, result.Value), result.Status, null);
    }

    /// <summary>
    /// Pairs server answers with commands by position and stops at the first command id that
    /// differs, or when either list runs out. For example, sending A, B, C and getting answers for
    /// A, B, X yields two results. A null answer yields an empty list. Any command with no entry
    /// has no answer here.
    /// </summary>
    public static IReadOnlyList<CloudResult<object>> ItemResults(IReadOnlyList<DesktopSyncCommand> commands, DesktopSyncBatchResult? answer)
    {
        List<CloudResult<object>> results = new();
        IReadOnlyList<DesktopSyncBatchItemResult> items = answer?.Results ?? Array.Empty<DesktopSyncBatchItemResult>();
        for (int i = 0; i < items.Count && i < commands.Count; i++)
        {
            DesktopSyncBatchItemResult item = items[i];
            // A mismatch means answers after it cannot be tied to the commands sent, so nothing
            // past it is reported.
            if (item.CommandId != commands[i].CommandId)
            {
                break;
            }

            // Any 2xx status, such as 204, counts as success and clears detail and title. The
            // integer is cast to HttpStatusCode as it stands, even when it is not a named code.
            bool ok = item.Status is >= 200 and < 300;
            results.Add(new CloudResult<object>(
                null,
                (HttpStatusCode)item.Status,
                ok ? null : item.Detail,
                false,
                ok ? null : item.Title));
        }

        return results;
    }

    /// <summary>
    /// The body JSON is sent verbatim. The X-Business-Id header selects the tenant, and no license
    /// token is sent.
    /// </summary>
    public Task<CloudResult<JsonElement>> AddCloudMemberAsync(string accessToken, Guid businessId, string bodyJson, CancellationToken ct)
        => SendAsync<JsonElement>(HttpMethod.Post, "/api/members", RawBody(bodyJson), accessToken, null, ct, headers: Business(businessId));

    public Task<CloudResult<List<CloudMember>>> CloudMembersAsync(string accessToken, Guid businessId, CancellationToken ct)
        => SendAsync<List<CloudMember>>(HttpMethod.Get, "/api/members", null, accessToken, null, ct, headers: Business(businessId));

    public Task<CloudResult<object>> UpdateCloudMemberAsync(string accessToken, Guid businessId, Guid cloudMemberRowId, string bodyJson, CancellationToken ct)
        => SendAsync<object>(HttpMethod.Put, $"/api/members/{cloudMemberRowId}", RawBody(bodyJson), accessToken, null, ct, headers: Business(businessId));

    public Task<CloudResult<object>> RemoveCloudMemberAsync(string accessToken, Guid businessId, Guid cloudMemberRowId, CancellationToken ct)
        => SendAsync<object>(HttpMethod.Delete, $"/api/members/{cloudMemberRowId}", null, accessToken, null, ct, headers: Business(businessId));

    /// <summary>
    /// The caller chooses the content type. The stream is disposed along with the request, as in
    /// LinkAsync.
    /// </summary>
    public Task<CloudResult<object>> PutMediaAsync(string accessToken, string licenseToken, string key, Stream content, string contentType, CancellationToken ct)
    {
        StreamContent body = new(content);
        body.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        return SendAsync<object>(HttpMethod.Put, "/api/desktop-sync/media/" + EscapeKey(key), body, accessToken, licenseToken, ct, TimeSpan.FromMinutes(2));
    }

    public Task<CloudResult<object>> DeleteMediaAsync(string accessToken, string licenseToken, string key, CancellationToken ct)
        => SendAsync<object>(HttpMethod.Delete, "/api/desktop-sync/media/" + EscapeKey(key), null, accessToken, licenseToken, ct);

    public Task<CloudResult<object>> PostMediaAssetAsync(string accessToken, string licenseToken, DesktopMediaAssetInput asset, CancellationToken ct)
        => SendAsync<object>(HttpMethod.Post, "/api/desktop-sync/media-assets", Body(asset), accessToken, licenseToken, ct);

    /// <summary>Long-polls the tenant's change version past the one already
    /// seen, keyed by the tenant's X-Business-Id.</summary>
    public Task<CloudResult<ChangeVersion>> WaitForChangeAsync(string accessToken, Guid businessId, long seen, CancellationToken ct)
        => SendAsync<ChangeVersion>(
            HttpMethod.Get, $"/api/sync/wait?v={seen}", null, accessToken, null, ct,
            TimeSpan.FromSeconds(40), Business(businessId));

    /// <summary>
    /// Escapes each path segment but keeps the slashes. For example, "logos/my shop.png" becomes
    /// "logos/my%20shop.png", so the key keeps its folder structure in the URL.
    /// </summary>
    private static string EscapeKey(string key)
        => string.Join('/', key.Split('/').Select(Uri.EscapeDataString));

    /// <summary>
    /// A new dictionary is built on each call. SendAsync adds it to the request headers without
    /// validation.
    /// </summary>
    private static Dictionary<string, string> Business(Guid businessId)
        => new() { ["X-Business-Id"] = businessId.ToString() };

    public Task<CloudResult<SmsBalanceDto>> SmsBalanceAsync(string accessToken, CancellationToken ct)
        => SendAsync<SmsBalanceDto>(HttpMethod.Get, "/api/sms/balance", null, accessToken, null, ct);

    /// <summary>
    /// take and credits go into the query string exactly as given. Nothing here checks their range.
    /// </summary>
    public Task<CloudResult<List<SmsCreditEntryDto>>> SmsStatementAsync(string accessToken, int take, CancellationToken ct)
        => SendAsync<List<SmsCreditEntryDto>>(HttpMethod.Get, $"/api/sms/statement?take={take}", null, accessToken, null, ct);

    public Task<CloudResult<SmsTopUpQuoteDto>> SmsQuoteAsync(string accessToken, int credits, CancellationToken ct)
        => SendAsync<SmsTopUpQuoteDto>(HttpMethod.Get, $"/api/sms/quote?credits={credits}", null, accessToken, null, ct);

    public Task<CloudResult<List<SmsTopUpOrderDto>>> SmsTopUpsAsync(string accessToken, CancellationToken ct)
        => SendAsync<List<SmsTopUpOrderDto>>(HttpMethod.Get, "/api/sms/topups", null, accessToken, null, ct);

    public Task<CloudResult<SmsTopUpOrderDto>> SmsBuyAsync(string accessToken, SubmitSmsTopUp input, CancellationToken ct)
        => SendAsync<SmsTopUpOrderDto>(HttpMethod.Post, "/api/sms/topups", Body(input), accessToken, null, ct);

    /// <summary>Sends a batch of messages through the cloud's SMS relay,
    /// tagged with the given idempotency key.</summary>
    public Task<CloudResult<List<NotificationSendResult>>> SmsRelayAsync(
        string accessToken, string licenseToken, string idempotencyKey,
        IReadOnlyList<OutboundMessage> messages, CancellationToken ct)
        => SendAsync<List<NotificationSendResult>>(
            HttpMethod.Post, "/api/sms/relay",
            Body(new { messages = messages.Select(m => new { to = m.To, body = m.Body }) }),
            accessToken, licenseToken, ct, TimeSpan.FromSeconds(120),
            new Dictionary<string, string> { ["Idempotency-Key"] = idempotencyKey });

    public Task<CloudResult<PlatformPaymentInfoDto>> PaymentInfoAsync(string accessToken, CancellationToken ct)
        => SendAsync<PlatformPaymentInfoDto>(HttpMethod.Get, "/api/subscription/payment-info", null, accessToken, null, ct);

    /// <summary>A cloud-relative path (a branding asset) made absolute against
    /// the configured address; a full address passes through unchanged.</summary>
    public string Absolute(string? url)
        => !string.IsNullOrWhiteSpace(url) && url.StartsWith('/') && Configured
            ? new Uri(new Uri(_options.Value.CloudApiUrl), url).ToString()
            : url!;

    /// <summary>
    /// Every JSON call passes through here. Without a timeout the limit is 60 seconds, and any
    /// extra headers are added after Request has set authorization, license and user agent.
    /// </summary>
    private async Task<CloudResult<T>> SendAsync<T>(HttpMethod method, string path, HttpContent? content, string? accessToken, string? licenseToken, CancellationToken ct, TimeSpan? timeout = null, IReadOnlyDictionary<string, string>? headers = null)
    {
        // Returning early means no request is built, so content passed in (such as a snapshot
        // stream) is not disposed on this path.
        if (!Configured)
        {
            return CloudResult<T>.Unreachable("Cytanex Cloud is not configured for this build.");
        }

        try
        {
            using HttpRequestMessage request = Request(method, path, content, accessToken, licenseToken);
            // Headers go in without validation, so unusual names or values are accepted as given.
            // Null means none are added.
            foreach ((string name, string headerValue) in headers ?? new Dictionary<string, string>())
            {
                request.Headers.TryAddWithoutValidation(name, headerValue);
            }
            using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timer cancels the linked token. IsTransport later tells this timeout apart from
            // cancellation by the caller.
            cts.CancelAfter(timeout ?? TimeSpan.FromSeconds(60));

            using HttpResponseMessage response = await _http.SendAsync(request, cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                return await Failure<T>(response, ct);
            }

            T? value = default;
            // The body is read only when the status is not 204, T is not object, and
            // Content-Length is not zero. An unknown length (null) is still read, while a declared
            // zero leaves Value as default.
            if (response.StatusCode != HttpStatusCode.NoContent
                && typeof(T) != typeof(object)
                && response.Content.Headers.ContentLength != 0)
            {
                value = await response.Content.ReadFromJsonAsync<T>(Json, cts.Token);
            }

            return new CloudResult<T>(value, response.StatusCode, null);
        }
        catch (Exception e) when (IsTransport(e, ct))
        {
            // The exception message becomes the error text of the unreachable result.
            return CloudResult<T>.Unreachable(e.Message);
        }
    }

    private HttpRequestMessage Request(HttpMethod method, string path, HttpContent? content, string? accessToken, string? licenseToken)
    {
        // Resolving against the base means a path that starts with '/' replaces any path in
        // CloudApiUrl. A base with its own folder segment keeps only its scheme and host.
        HttpRequestMessage request = new(method, new Uri(new Uri(_options.Value.CloudApiUrl), path)) { Content = content };
        if (accessToken is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        if (licenseToken is not null)
        {
            // Headers.Add validates the value, unlike the extra headers in SendAsync.
            request.Headers.Add("X-Cytanex-License", licenseToken);
        }

        // ParseAdd throws on a value that is not a valid product token, so AppVersion must form
        // one.
        request.Headers.UserAgent.ParseAdd("CytanexDesktop/" + _options.Value.AppVersion);
        return request;
    }

    /// <summary>
    /// Builds the failed result from the response body. A JSON object supplies the detail and title
    /// strings, and plain text under 500 characters becomes the detail. Otherwise the reason phrase
    /// is used. For example, a 400 with {"title":"Invalid","detail":"Plan expired"} gives error
    /// "Plan expired" and title "Invalid". A long HTML 502 page gives "Bad Gateway".
    /// </summary>
    private static async Task<CloudResult<T>> Failure<T>(HttpResponseMessage response, CancellationToken ct)
    {
        string? detail = null;
        string? title = null;
        try
        {
            string raw = await response.Content.ReadAsStringAsync(ct);
            // Only a body whose first non-blank character is '{' is parsed. A JSON array or a
            // quoted string falls through to the plain-text branch.
            if (raw.Length > 0 && raw.TrimStart().StartsWith('{'))
            {
                using JsonDocument document = JsonDocument.Parse(raw);
                if (document.RootElement.TryGetProperty("detail", out JsonElement d) && d.ValueKind == JsonValueKind.String)
                {
                    detail = d.GetString();
                }

                if (document.RootElement.TryGetProperty("title", out JsonElement t) && t.ValueKind == JsonValueKind.String)
                {
                    title = t.GetString();
                }
            }
            else if (raw.Length is > 0 and < 500)
            {
                detail = raw;
            }
        }
        catch (JsonException)
        {
        }

        // Offline is false because the server did answer, and detail falls back to the reason
        // phrase.
        return new CloudResult<T>(default, response.StatusCode, detail ?? response.ReasonPhrase, false, title);
    }

    /// <summary>
    /// HttpRequestException and IOException always count as transport failures. Cancellation counts
    /// only when the caller's token is not cancelled, which means the timer fired. Cancellation by
    /// the caller is rethrown.
    /// </summary>
    private static bool IsTransport(Exception e, CancellationToken ct)
        => e is HttpRequestException or IOException
            || ((e is TaskCanceledException or OperationCanceledException) && !ct.IsCancellationRequested);

    /// <summary>
    /// Serializes with the shared web options, so property names go out in camelCase.
    /// </summary>
    private static JsonContent Body<T>(T value) => JsonContent.Create(value, options: Json);

    /// <summary>
    /// The text is sent unchanged as UTF-8 with an application/json content type and is not parsed
    /// first.
    /// </summary>
    private static StringContent RawBody(string json) => new(json, Encoding.UTF8, "application/json");
}
