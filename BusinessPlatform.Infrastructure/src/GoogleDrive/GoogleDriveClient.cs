using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace BusinessPlatform.Infrastructure.GoogleDrive;

/// <summary>
/// Google's side of the link: signing the user in, keeping the connection alive, finding
/// the folder, and the files themselves.
///
/// Every call on files works on behalf of one account's <i>access</i> token, passed in by the
/// caller. The token lives for about an hour, so a caller running a long download or upload
/// should ask for a fresh one rather than reuse one fetched long before.
/// </summary>
public sealed class GoogleDriveClient(IHttpClientFactory http, GoogleDriveOptions options)
{
    /// <summary>
    /// The HttpClient is fetched from the factory by this name for every call, so the configuration
    /// registered under it applies throughout.
    /// </summary>
    public const string HttpClientName = "google-drive";

    // One scope, and only for files the app itself made: a backup of Cytanex cannot read,
    // list or touch anything else in the owner's Drive.
    public const string Scope = "https://www.googleapis.com/auth/drive.file";

    string AuthUrl   => options.AuthUrl;
    string TokenUrl  => options.TokenUrl;
    string RevokeUrl => options.RevokeUrl;
    string Api       => options.ApiUrl;
    string Upload    => options.UploadUrl;
    const string FolderMime = "application/vnd.google-apps.folder";
    const string FileFields = "id,name,size,createdTime,md5Checksum,appProperties,trashed";

    // How often a chunk puts itself back on the road before the upload gives up on it. A chunk
    // is eight megabytes, so a retry repeats a few seconds of sending and never the whole backup.
    const int ChunkRetries = 5;

    /// <summary>
    /// Because it is init-only, the delay is fixed when the client is built.
    /// </summary>
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(3);

    HttpClient Client() => http.CreateClient(HttpClientName);

    // Every form post to Google, for the same reason <c>Send</c> catches: a DNS slip, a TLS
    // handshake the network cuts short, or Google not answering at all, must come back as words
    // and not as the raw .NET exception.
    async Task<HttpResponseMessage> PostFormAsync(string url, HttpContent form, CancellationToken ct)
    {
        try
        {
            return await Client().PostAsync(url, form, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            throw new DriveException("Google could not be reached. Try again later.");
        }
    }

    // ---------------------------------------------------------------------
    //  Signing the account in
    // ---------------------------------------------------------------------

    /// <summary>
    /// Where the browser goes to let Google ask the owner — the request that can come back with
    /// a <i>refresh</i> token. 'Consent' is stated so the ask happens every time, not just the
    /// first: an account already connected would otherwise come back from this without the part
    /// that lets the app work later.
    /// </summary>
    public string AuthorizeUrl(string state)
    {
        var parameters = new Dictionary<string, string>
        {
            ["client_id"]     = options.ClientId ?? "",
            ["redirect_uri"]  = options.RedirectUri,
            ["response_type"] = "code",
            ["scope"]         = Scope,
            ["access_type"]   = "offline",
            ["prompt"]        = "consent",
            ["state"]         = state,
        };

        // Every value is escaped, so the state and the redirect address survive characters such as
        // '&' or '='.
        return AuthUrl + "?" + string.Join('&', parameters.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
    }

    /// <summary>
    /// The code Google handed the browser, traded for the account's two keys. The refresh key
    /// is what <c>AccessTokenAsync</c> uses from now on, for as long as the connection lasts.
    /// </summary>
    public async Task<Tokens> ExchangeCodeAsync(string code, CancellationToken ct)
    {
        using var res = await PostFormAsync(TokenUrl, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"]    = options.ClientId ?? "",
            ["client_secret"] = options.ClientSecret ?? "",
            ["code"]         = code,
            ["grant_type"]   = "authorization_code",
            ["redirect_uri"] = options.RedirectUri,
        }), ct);

        if (!res.IsSuccessStatusCode)
        {
            throw new DriveException("Google refused the sign-in. Try again.");
        }

        // The same message covers an empty body, so every failed exchange reads alike to the
        // owner.
        var body = await res.Content.ReadFromJsonAsync<TokenBody>(ct) ?? throw new DriveException("Google refused the sign-in. Try again.");

        return new Tokens(body.AccessToken ?? throw new DriveException("Google refused the sign-in. Try again."), body.RefreshToken!);
    }

    /// <summary>
    /// A current access token for this account, or a <see cref="DriveException"/> that says
    /// what to do next. A refresh token can simply stop working — the owner removed the link in
    /// their Google account, or the project's own grant expired — and that is the difference
    /// between <i>try again</i> and <i>connect again</i>.
    /// </summary>
    public async Task<string> AccessTokenAsync(string refreshToken, CancellationToken ct)
    {
        using var res = await PostFormAsync(TokenUrl, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"]     = options.ClientId ?? "",
            ["client_secret"] = options.ClientSecret ?? "",
            ["grant_type"]    = "refresh_token",
            ["refresh_token"] = refreshToken,
        }), ct);

        // 400 and 401 are read for a reason. Every other failure is reported by its status code
        // alone.
        if (res.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Unauthorized)
        {
            // Google says `invalid_grant` here, and means it: the token is dead and nothing a
            // retry can do will change that. Any other 400 is a bug in this app, and saying
            // it is permanent would strand an account that simply wants to try again.
            string? reason = null;
            // The body may not be JSON. In that case the reason stays null and the message falls
            // back to the status code.
            try { reason = (await res.Content.ReadFromJsonAsync<TokenBody>(ct))?.Error; }
            catch (System.Text.Json.JsonException) { /* not JSON — treat the code as the reason */ }

            // Only invalid_grant sets NeedsConsent, which sends the owner to connect again.
            if (reason == "invalid_grant")
            {
                throw new DriveException("Google Drive access was removed. Connect it again.", NeedsConsent: true);
            }

            throw new DriveException($"Google did not accept this app's request ({reason ?? ((int)res.StatusCode).ToString()}).");
        }

        if (!res.IsSuccessStatusCode)
        {
            throw new DriveException($"Google did not answer ({(int)res.StatusCode}).");
        }

        var body = await res.Content.ReadFromJsonAsync<TokenBody>(ct);
        return body?.AccessToken ?? throw new DriveException("Google did not answer.");
    }

    /// <summary>
    /// Cutting the link in Google as well. Best effort and silent: if Google cannot be
    /// reached, this returns all the same.
    /// </summary>
    public async Task RevokeAsync(string token, CancellationToken ct)
    {
        try
        {
            using var res = await Client().PostAsync(RevokeUrl,
                new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = token }), ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
    }

    /// <summary>
    /// The address signed in, for the settings page. Best effort: a missing name on that page
    /// is no reason to fail anything.
    /// </summary>
    public async Task<string?> EmailAsync(string access, CancellationToken ct)
    {
        try
        {
            using var res = await Send(HttpMethod.Get, Api + "/about?fields=user(emailAddress)", access, null, ct);
            if (!res.IsSuccessStatusCode)
            {
                return null;
            }
            // Any shape other than user.emailAddress yields null rather than an error.
            using var json = await System.Text.Json.JsonDocument.ParseAsync(await res.Content.ReadAsStreamAsync(ct), cancellationToken: ct);
            return json.RootElement.TryGetProperty("user", out var user) && user.TryGetProperty("emailAddress", out var mail)
                ? mail.GetString() : null;
        }
        catch (Exception ex) when (ex is DriveException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    // The id saved before wins only while the folder is still there and not in the bin. A
    // folder the owner removed must be found again or remade rather than written into —
    // otherwise the bin holds the backups and the list says there are none.
    public async Task<string> FolderIdAsync(string access, string? known, CancellationToken ct)
    {
        if (!string.IsNullOrEmpty(known))
        {
            // The saved id is escaped because it becomes part of the path.
            using var probe = await Send(HttpMethod.Get, Api + "/files/" + Uri.EscapeDataString(known) + "?fields=id,trashed", access, null, ct);
            if (probe.IsSuccessStatusCode && !(await probe.Content.ReadFromJsonAsync<FileBody>(ct))!.Trashed)
            {
                return known;
            }
        }

        // Looked up by name, so an existing folder is reused rather than a second folder of the
        // same name being made for the same owner.
        var q = $"name='{DriveRules.Quote("Cytanex Backups")}' and mimeType='{FolderMime}' and trashed=false";

        // The oldest match is chosen, so when two folders share the name, every call settles on
        // the same one.
        using var found = await Send(HttpMethod.Get, Api + "/files?q=" + Uri.EscapeDataString(q) + "&orderBy=createdTime&fields=files(id)&pageSize=1", access, null, ct);
        if (!found.IsSuccessStatusCode)
        {
            throw Failed("Could not read Google Drive", found);
        }

        var hit = (await found.Content.ReadFromJsonAsync<FileList>(ct))?.Files?.FirstOrDefault();
        if (hit is not null)
        {
            return hit.Id;
        }

        using var made = await Send(HttpMethod.Post, Api + "/files?fields=id", access, JsonContent.Create(new { name = "Cytanex Backups", mimeType = FolderMime }), ct);
        if (!made.IsSuccessStatusCode)
        {
            throw Failed("Could not make the backup folder on Google Drive", made);
        }
        return (await made.Content.ReadFromJsonAsync<FileBody>(ct))!.Id;
    }

    // One account, one shop: the query is scoped here to this shop's files.
    public async Task<IReadOnlyList<DriveFile>> ListAsync(string access, string folderId, Guid businessId, CancellationToken ct)
    {
        // The "N" format is 32 hex digits without hyphens. It must match what UploadAsync stores
        // in appProperties, or this shop's copies are not found.
        var q = $"'{DriveRules.Quote(folderId)}' in parents and trashed=false and appProperties has {{ key='cytanexBusiness' and value='{businessId:N}' }}";

        var files = new List<DriveFile>();
        string? page = null;
        do
        {
            var url = Api + "/files?q=" + Uri.EscapeDataString(q)
                    + "&orderBy=createdTime desc&pageSize=100&fields=nextPageToken,files(" + FileFields + ")"
                    + (page is null ? "" : "&pageToken=" + Uri.EscapeDataString(page));

            using var res = await Send(HttpMethod.Get, url, access, null, ct);
            if (!res.IsSuccessStatusCode)
            {
                throw Failed("Could not read Google Drive", res);
            }

            var body = await res.Content.ReadFromJsonAsync<FileList>(ct);
            files.AddRange((body?.Files ?? []).Select(ToFile));
            page = body?.NextPageToken;
        }
        while (page is not null && files.Count < 1000);

        return DriveRules.ForShop(files, businessId);
    }

    // 404 is an answer here, not a failure: it is what gone looks like.
    public async Task<DriveFile?> GetAsync(string access, string fileId, CancellationToken ct)
    {
        using var res = await Send(HttpMethod.Get, Api + "/files/" + Uri.EscapeDataString(fileId) + "?fields=" + FileFields, access, null, ct);
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }
        if (!res.IsSuccessStatusCode)
        {
            throw Failed("Could not read Google Drive", res);
        }
        var f = await res.Content.ReadFromJsonAsync<FileBody>(ct);
        return f is null || f.Trashed ? null : ToFile(f);
    }

    public async Task DeleteAsync(string access, string fileId, CancellationToken ct)
    {
        using var res = await Send(HttpMethod.Delete, Api + "/files/" + Uri.EscapeDataString(fileId), access, null, ct);
        // A 404 means the file is already gone, which is what deleting it was for.
        if (!res.IsSuccessStatusCode && res.StatusCode != System.Net.HttpStatusCode.NotFound)
        {
            throw Failed("Could not delete an old copy", res);
        }
    }

    /// <summary>
    /// Copies one backup down from Drive into <paramref name="destination"/> and returns the md5
    /// of the bytes written, for the caller to check against the checksum Drive recorded when it
    /// was uploaded. A body larger than <paramref name="maxBytes"/> stops the copy.
    /// </summary>
    public async Task<byte[]> DownloadAsync(string access, string fileId, Stream destination, long maxBytes, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, Api + "/files/" + Uri.EscapeDataString(fileId) + "?alt=media");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", access);

        // Reading only the headers first lets the body stream in 64 KiB pieces. A large copy is
        // then never held in memory, and the size limit can stop it early.
        using var res = await Client().SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!res.IsSuccessStatusCode)
        {
            throw Failed("Could not download the backup", res);
        }

        await using var body = await res.Content.ReadAsStreamAsync(ct);

        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        var buffer = new byte[64 * 1024];
        var total = 0L;
        int read;

        while ((read = await body.ReadAsync(buffer, ct)) > 0)
        {
            total += read;

            // This catches a body longer than a backup can be, whatever length was reported.
            if (total > maxBytes)
            {
                throw new DriveException("That copy is larger than a shop backup can be. It was not restored.");
            }

            md5.AppendData(buffer, 0, read);
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
        }

        // An MD5 hash is always 16 bytes.
        return md5.GetHashAndReset();
    }

    // ---------------------------------------------------------------------
    //  Upload — resumable, md5-verified
    // ---------------------------------------------------------------------

    /// <summary>
    /// Sends one backup, chunk by chunk, and proves the copy on Drive is the same bytes it was
    /// given, by md5.
    ///
    /// The file's md5 is computed *first*, on its own stream, before a single byte is sent. A
    /// copy whose checksum on Drive does not match is deleted again and the upload fails.
    /// </summary>
    public async Task<DriveFile> UploadAsync(string access, string folderId, Guid businessId, string name, Stream file, CancellationToken ct)
    {
        var size = file.Length;
        if (size == 0)
        {
            throw new DriveException("The backup file is empty.");
        }

        // Position is set to 0 because the stream may arrive already read. Hashing then leaves it
        // at the end, which the chunk loop corrects.
        file.Position = 0;

        // Hashing reads the whole file once before the session opens, so a file that cannot be
        // read fails before anything exists on Drive.
        var expected = await MD5.HashDataAsync(file, ct);

        using var start = await Send(HttpMethod.Post, Upload + "?uploadType=resumable&fields=" + FileFields, access,
            JsonContent.Create(new
            {
                name,
                parents       = new[] { folderId },
                mimeType      = "application/gzip",
                appProperties = new Dictionary<string, string> { ["cytanexBusiness"] = businessId.ToString("N") },
            }), ct,
            configure: req =>
            {
                req.Headers.Add("X-Upload-Content-Type", "application/gzip");
                // Google learns the total length up front. Each chunk's Content-Range total must
                // agree with it.
                req.Headers.Add("X-Upload-Content-Length", size.ToString());
            });

        if (!start.IsSuccessStatusCode || start.Headers.Location is null)
        {
            // A 403 at the start gets its own message, separate from other refusals, because a
            // full Drive or a refused file is something the owner can act on.
            throw start.StatusCode == System.Net.HttpStatusCode.Forbidden
                ? new DriveException("Google Drive is full or refused the file.")
                : Failed("Could not start the upload", start);
        }
        // The Location header is the session address. Every chunk and every probe is a PUT to it,
        // with no bearer token.
        var session = start.Headers.Location.ToString();

        // 8 MiB = 256 KiB × 32, Google's required chunk granularity.
        var chunk = new byte[(int)Math.Min(8 * 1024 * 1024, size)];
        long offset = 0, confirmed = 0;
        var slipped = 0;
        FileBody? complete = null;

        while (complete is null)
        {
            // Only the last chunk is shorter. For a 20 MiB file the pieces are 8 MiB, 8 MiB and 4
            // MiB.
            var take = (int)Math.Min(chunk.Length, size - offset);
            // The stream is moved back every pass, and not only after the hash. A retry or a
            // partial 308 re-reads the bytes from the confirmed offset, so the stream must be
            // seekable.
            file.Position = offset;
            await file.ReadExactlyAsync(chunk.AsMemory(0, take), ct);

            // One attempt of this chunk. A transport failure leaves no answer, and then the next
            // step is the same as after a failed answer: probe, then send again. The probe is what
            // makes the retry *resume* rather than restart — Google says how far it got, and the
            // chunk may well have been taken whole before its answer was lost.
            HttpResponseMessage? attempt = null;

            try
            {
                using var put = new HttpRequestMessage(HttpMethod.Put, session)
                {
                    Content = new ByteArrayContent(chunk, 0, take),
                };
                // Each chunk says where it sits in the whole file. The first 8 MiB of a 20 MiB
                // file is sent as bytes 0-8388607/20971520.
                put.Content.Headers.ContentRange = new System.Net.Http.Headers.ContentRangeHeaderValue(offset, offset + take - 1, size);
                attempt = await Client().SendAsync(put, ct);
            }
            catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
            {
            }

            // The using block accepts a null attempt, so one path handles both an answer and a
            // lost connection.
            using (attempt)
            {
                // 308 means 'more please' and carries how far Google got, which is the only
                // sane basis for continuing — the next chunk starts at the *confirmed* offset,
                // never at the end of the chunk that was sent.
                if (attempt is { StatusCode: System.Net.HttpStatusCode.PermanentRedirect })
                {
                    // The Range header of a 308 reports what Google already holds. The next PUT
                    // starts from this confirmed byte, even if Google kept only part of the chunk
                    // just sent.
                    confirmed = DriveRules.NextOffset(RangeOf(attempt));

                    // Progress the next chunk may start from resets the patience; an answer
                    // that moved nothing forward counts against the chunk.
                    slipped = confirmed > offset ? 0 : slipped + 1;
                    if (slipped > ChunkRetries)
                    {
                        throw new DriveException("The upload stopped. It will try again later.");
                    }
                    offset = confirmed;
                    continue;
                }

                if (attempt is { IsSuccessStatusCode: true })
                {
                    // A success whose body is empty leaves complete null. The loop is still left,
                    // and the check below turns that into a failure.
                    complete = await attempt.Content.ReadFromJsonAsync<FileBody>(ct);
                    break;
                }

                // Anything that is not 'more please' and not a clear no is this chunk's fault to
                // have: a 5xx or a 429, and the connection going again partway through. 4xx apart
                // from those is *this request* unable to succeed — wrong token, file over quota —
                // and another go at it will only say the same thing, so it stops here.
                if (attempt is not null && (int)attempt.StatusCode < 500 && attempt.StatusCode != System.Net.HttpStatusCode.TooManyRequests)
                {
                    throw Failed("The upload stopped", attempt);
                }
            }

            // This point is reached only after a lost connection (attempt is null), a 5xx or a
            // 429. Every other status has already continued, broken out or thrown.
            if (++slipped > ChunkRetries)
            {
                throw new DriveException("The upload stopped. It will try again later.");
            }

            // The wait between tries grows with each one — one-, two-, three-times the base — so
            // a link that is genuinely down is left alone longer each time.
            await Task.Delay(RetryDelay * slipped, ct);

            // Resume from where Google says it got, or take the file if the session had already
            // finished.
            var probe = await ProbeAsync(session, size, ct);
            // If the probe learns nothing, offset stays put and the same chunk is read and sent
            // again on the next pass.
            if (probe.Next is { } next)
            {
                offset = next;
            }
            else if (probe.File is { } landed)
            {
                complete = landed;
            }
        }

        // A finished session whose answer could not be read leaves nothing to check.
        if (complete is null)
        {
            throw new DriveException("The upload did not finish. It will try again later.");
        }

        // expected holds the raw hash of the local file, taken before any byte was sent. Drive's
        // md5Checksum is the checksum Drive computed itself.
        if (!DriveRules.Md5Matches(expected, complete.Md5Checksum))
        {
            // A failed delete is swallowed so that the mismatch remains the error the caller sees.
            try { await DeleteAsync(access, complete.Id, ct); } catch (DriveException) { /* a copy that matches nothing is the failure to report */ }
            throw new DriveException("The copy on Google Drive did not match. It will try again later.");
        }

        // The size Drive reports is preferred. The local length is used only when Drive's value is
        // missing or not a number.
        return ToFile(complete) with { Size = long.TryParse(complete.Size, out var n) ? n : size };
    }

    /// <summary>
    /// Asks an open resumable session how far it got — an empty PUT with Content-Range
    /// 'bytes */total', whose answer carries a Range header — and, for a session that turns
    /// out to have been *completed* by a response which then died, returns that file instead of
    /// sending the same bytes again.
    /// </summary>
    /// <returns>
    /// The byte to resume from when the session is open, or the finished file when the upload
    /// had actually landed; neither when nothing answered.
    /// </returns>
    async Task<(long? Next, FileBody? File)> ProbeAsync(string session, long size, CancellationToken ct)
    {
        try
        {
            using var probe = new HttpRequestMessage(HttpMethod.Put, session) { Content = new ByteArrayContent([]) };
            probe.Content.Headers.ContentRange = new System.Net.Http.Headers.ContentRangeHeaderValue(size);

            using var res = await Client().SendAsync(probe, ct);
            if (res.StatusCode == System.Net.HttpStatusCode.PermanentRedirect)
            {
                return (DriveRules.NextOffset(RangeOf(res)), null);
            }
            if (res.IsSuccessStatusCode)
            {
                return (null, await res.Content.ReadFromJsonAsync<FileBody>(ct));
            }
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // Nothing answered the question, so nothing is known: the caller gets (null, null).
        }
        // When a probe gets a status other than 308 or success, it returns the same (null, null)
        // as a probe that got no answer.
        return (null, null);
    }

    // ---------------------------------------------------------------------

    static string? RangeOf(HttpResponseMessage res)
        => res.Headers.TryGetValues("Range", out var v) ? v.FirstOrDefault() : null;

    /// <summary>
    /// Every authorized call to Google goes through here rather than to <c>HttpClient</c>
    /// directly, so a network that is down — a DNS slip, a TLS handshake the shop's connection
    /// cuts short — comes back as <see cref="DriveException"/> rather than a stack trace.
    /// </summary>
    async Task<HttpResponseMessage> Send(HttpMethod method, string url, string access, HttpContent? content, CancellationToken ct,
        Action<HttpRequestMessage>? configure = null)
    {
        // Disposing the request also disposes the content passed in, so a content object is good
        // for one call only.
        using var req = new HttpRequestMessage(method, url) { Content = content };
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", access);
        configure?.Invoke(req);

        try
        {
            return await Client().SendAsync(req, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            throw new DriveException("Google Drive could not be reached. It will try again later.");
        }
    }

    /// <summary>
    /// A 401 on any Drive call marks the account as needing to connect again. Every other status
    /// keeps its number in the message.
    /// </summary>
    static DriveException Failed(string what, HttpResponseMessage res)
        => new(res.StatusCode == System.Net.HttpStatusCode.Unauthorized
            ? "Google Drive access was removed. Connect it again."
            : $"{what} ({(int)res.StatusCode}).",
            NeedsConsent: res.StatusCode == System.Net.HttpStatusCode.Unauthorized);

    /// <summary>
    /// Missing fields get defaults: an empty name, a size of 0, the earliest possible date, and no
    /// shop id.
    /// </summary>
    static DriveFile ToFile(FileBody f) => new(
        f.Id,
        f.Name ?? "",
        long.TryParse(f.Size, out var n) ? n : 0,
        f.CreatedTime ?? DateTimeOffset.MinValue,
        f.AppProperties is not null && f.AppProperties.TryGetValue("cytanexBusiness", out var b) ? b : null,
        f.Md5Checksum);

    // ---------------------------------------------------------------------
    //  Wire shapes — Drive's own spellings
    // ---------------------------------------------------------------------

    // What a sign-in hands over. Both keys speak for this shop if they leak.
    public sealed record Tokens(string AccessToken, string RefreshToken);

    sealed record TokenBody(
        [property: JsonPropertyName("access_token")]  string? AccessToken,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken,
        [property: JsonPropertyName("error")]         string? Error);

    sealed record FileBody(
        [property: JsonPropertyName("id")]            string Id,
        [property: JsonPropertyName("name")]          string? Name,
        [property: JsonPropertyName("size")]          string? Size,
        [property: JsonPropertyName("createdTime")]   DateTimeOffset? CreatedTime,
        [property: JsonPropertyName("md5Checksum")]   string? Md5Checksum,
        [property: JsonPropertyName("appProperties")] Dictionary<string, string>? AppProperties,
        [property: JsonPropertyName("trashed")]       bool Trashed);

    sealed record FileList(
        [property: JsonPropertyName("files")]         List<FileBody>? Files,
        [property: JsonPropertyName("nextPageToken")] string? NextPageToken);
}
