// Stand-in for Google's OAuth 2.0 server and the Drive v3 API as BusinessPlatform.Infrastructure's GoogleDriveClient calls
// them (settings GoogleDrive:ClientId, ClientSecret, AuthUrl, TokenUrl, RevokeUrl, ApiUrl, UploadUrl).
// GET /o/oauth2/v2/auth is the consent step: for its own client id it sends the browser back to
// redirect_uri with a one-time code and the state. POST /token trades that code (authorization_code,
// same redirect_uri) or a refresh token (refresh_token) for an access token that lives an hour;
// POST /revoke ends a grant, its refresh token and the access tokens made from it. Under /drive/v3,
// only with a Bearer token it issued: GET about, GET files (q with name/mimeType/trashed, 'id' in
// parents and appProperties has {key, value}; orderBy, pageSize, pageToken), GET files/{id} (or
// alt=media for the bytes), POST files (a folder), DELETE files/{id}; every answer holds just the
// `fields` asked for. POST /upload/drive/v3/files?uploadType=resumable opens a session whose
// Location takes the bytes in PUT chunks (Content-Range, 308 with Range, "bytes */total" probes).
// It keeps the files it is given, with their size and md5Checksum.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.WebUtilities;

namespace BusinessPlatform.Stubs;

/// <summary>A file the Drive stand-in keeps; a folder has no <see cref="Content"/>.</summary>
public sealed record DriveStubFile(string Id, string Name, string MimeType, IReadOnlyList<string> Parents,
    IReadOnlyDictionary<string, string> AppProperties, DateTimeOffset CreatedTime, byte[]? Content)
{
    public const string FolderMime = "application/vnd.google-apps.folder";
    public string? Md5 => Content is null ? null : Convert.ToHexStringLower(MD5.HashData(Content));
}

public sealed class GoogleDriveStub(string clientId = "stub-client-id", string clientSecret = "stub-client-secret",
    string email = "owner@drive.test", int port = 0) : IDisposable
{
    private sealed class Grant(string scope)
    {
        public string Scope => scope;
        public bool Revoked { get; set; }
    }

    private sealed class Session(DriveStubFile meta, long total, string fields)
    {
        public DriveStubFile Meta => meta;
        public long Total => total;
        public string Fields => fields;
        public MemoryStream Bytes { get; } = new();
        public DriveStubFile? Done { get; set; }
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, (string RedirectUri, string Scope, DateTimeOffset Issued)> _codes = [];
    private readonly Dictionary<string, Grant> _refreshTokens = [];
    private readonly Dictionary<string, (Grant Grant, DateTimeOffset Expires)> _accessTokens = [];
    private readonly Dictionary<string, DriveStubFile> _files = [];
    private readonly Dictionary<string, Session> _sessions = [];
    private WebApplication? _app;

    public int Port { get; private set; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";
    public string ClientId => clientId;
    public string ClientSecret => clientSecret;
    public string Email => email;

    /// <summary>The files (and folders) it holds now.</summary>
    public IReadOnlyList<DriveStubFile> Files
    {
        get { lock (_gate) return _files.Values.ToList(); }
    }

    /// <summary>Each file an upload session completed.</summary>
    public Received<DriveStubFile> Uploads { get; } = new();

    /// <summary>Each refresh token a revoke ended.</summary>
    public Received<string> Revoked { get; } = new();

    /// <summary>The GoogleDrive settings that point BusinessPlatform.Infrastructure at this stand-in (as configuration keys).</summary>
    public IReadOnlyDictionary<string, string?> Settings => new Dictionary<string, string?>
    {
        ["GoogleDrive:ClientId"] = clientId,
        ["GoogleDrive:ClientSecret"] = clientSecret,
        ["GoogleDrive:AuthUrl"] = $"{BaseUrl}/o/oauth2/v2/auth",
        ["GoogleDrive:TokenUrl"] = $"{BaseUrl}/token",
        ["GoogleDrive:RevokeUrl"] = $"{BaseUrl}/revoke",
        ["GoogleDrive:ApiUrl"] = $"{BaseUrl}/drive/v3",
        ["GoogleDrive:UploadUrl"] = $"{BaseUrl}/upload/drive/v3/files",
    };

    public GoogleDriveStub Start()
    {
        (_app, Port) = StubWeb.Start(port, https: false, app =>
        {
            app.MapGet("/o/oauth2/v2/auth", Consent);
            app.MapPost("/token", TokenAsync);
            app.MapPost("/revoke", RevokeAsync);
            app.MapGet("/drive/v3/about", ctx => Api(ctx, () => Fields(ctx) is { } f
                ? Json(ctx, 200, Select(new() { ["kind"] = "drive#about", ["user"] = new Dictionary<string, object?>
                    { ["kind"] = "drive#user", ["emailAddress"] = email, ["displayName"] = email.Split('@')[0] } }, f))
                : Error(ctx, 400, "The 'fields' parameter is required for this method.")));
            app.MapGet("/drive/v3/files", ctx => Api(ctx, () => List(ctx)));
            app.MapPost("/drive/v3/files", ctx => Api(ctx, () => CreateAsync(ctx)));
            app.MapGet("/drive/v3/files/{id}", ctx => Api(ctx, () => Get(ctx, (string)ctx.Request.RouteValues["id"]!)));
            app.MapDelete("/drive/v3/files/{id}", ctx => Api(ctx, () => Delete(ctx, (string)ctx.Request.RouteValues["id"]!)));
            app.MapPost("/upload/drive/v3/files", ctx => Api(ctx, () => OpenSessionAsync(ctx)));
            app.MapPut("/upload/drive/v3/files", PutChunkAsync);
        });
        return this;
    }

    public void Dispose() => _app?.DisposeAsync().AsTask().GetAwaiter().GetResult();

    // ---- OAuth ------------------------------------------------------------------------------

    /// <summary>The owner says yes: back to the redirect address with a code and the state.</summary>
    private Task Consent(HttpContext ctx)
    {
        IQueryCollection q = ctx.Request.Query;
        string? redirect = q["redirect_uri"], scope = q["scope"], state = q["state"];
        if (q["client_id"] != clientId) return Page(ctx, 401, "Error 401: invalid_client. The OAuth client was not found.");
        // Any absolute redirect_uri is taken. Google instead answers a redirect_uri that is not
        // registered for the client with a redirect_uri_mismatch error and does not redirect.
        if (q["response_type"] != "code" || string.IsNullOrEmpty(scope) || !Uri.TryCreate(redirect, UriKind.Absolute, out _))
            return Page(ctx, 400, "Error 400: invalid_request.");

        // No consent screen is shown and the code is issued at once, whereas Google first asks the
        // signed-in user.
        string code = NewToken();
        lock (_gate) _codes[code] = (redirect!, scope, DateTimeOffset.UtcNow);
        var back = new Dictionary<string, string?> { ["code"] = code, ["scope"] = scope };
        if (state is not null) back["state"] = state;
        ctx.Response.Redirect(QueryHelpers.AddQueryString(redirect!, back));
        return Task.CompletedTask;
    }

    private async Task TokenAsync(HttpContext ctx)
    {
        IFormCollection form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : FormCollection.Empty;
        // The client id and secret are read only from form fields. A request that sends them by
        // HTTP Basic authentication gets invalid_client here, though Google's token endpoint
        // accepts that form.
        if (form["client_id"] != clientId || form["client_secret"] != clientSecret)
        {
            await Json(ctx, 401, new { error = "invalid_client", error_description = "The OAuth client was not found." });
            return;
        }

        object answer = new { error = "invalid_grant", error_description = "Token has been expired or revoked." };
        int status = 400;
        lock (_gate)
        {
            if (form["grant_type"] == "authorization_code")
            {
                string code = form["code"].ToString();
                if (_codes.Remove(code, out var c) && c.RedirectUri == form["redirect_uri"]
                    && DateTimeOffset.UtcNow - c.Issued < TimeSpan.FromMinutes(10))
                {
                    var grant = new Grant(c.Scope);
                    string refresh = NewToken();
                    _refreshTokens[refresh] = grant;
                    (status, answer) = (200, new { access_token = Access(grant), expires_in = 3599, refresh_token = refresh, scope = c.Scope, token_type = "Bearer" });
                }
            }
            else if (form["grant_type"] == "refresh_token")
            {
                if (_refreshTokens.TryGetValue(form["refresh_token"].ToString(), out Grant? grant) && !grant.Revoked)
                    (status, answer) = (200, new { access_token = Access(grant), expires_in = 3599, scope = grant.Scope, token_type = "Bearer" });
            }
            else
            {
                answer = new { error = "unsupported_grant_type", error_description = "Invalid grant_type." };
            }
        }
        await Json(ctx, status, answer);
    }

    private async Task RevokeAsync(HttpContext ctx)
    {
        // The token is read only from a form body. Google's revoke endpoint also takes it as a
        // query parameter, which here ends in invalid_token.
        IFormCollection form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : FormCollection.Empty;
        string token = form["token"].ToString();
        string? revokedRefresh = null;
        lock (_gate)
        {
            Grant? grant = _refreshTokens.GetValueOrDefault(token) ?? (_accessTokens.TryGetValue(token, out var a) ? a.Grant : null);
            if (grant is { Revoked: false })
            {
                grant.Revoked = true;
                revokedRefresh = _refreshTokens.First(r => r.Value == grant).Key;
            }
        }
        if (revokedRefresh is null)
        {
            await Json(ctx, 400, new { error = "invalid_token", error_description = "Token expired or revoked" });
            return;
        }
        Revoked.Add(revokedRefresh);
        await Json(ctx, 200, new { });
    }

    private string Access(Grant grant)
    {
        string token = NewToken();
        _accessTokens[token] = (grant, DateTimeOffset.UtcNow.AddHours(1));
        return token;
    }

    private static string NewToken() => WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(24));

    // ---- Drive ------------------------------------------------------------------------------

    /// <summary>Runs a Drive call only for an access token this stand-in issued and that still holds.</summary>
    private Task Api(HttpContext ctx, Func<Task> call)
    {
        string auth = ctx.Request.Headers.Authorization.ToString();
        bool known;
        lock (_gate)
            known = auth.StartsWith("Bearer ", StringComparison.Ordinal)
                    && _accessTokens.TryGetValue(auth[7..], out var a) && !a.Grant.Revoked && a.Expires > DateTimeOffset.UtcNow;
        return known ? call() : Error(ctx, 401, "Request had invalid authentication credentials.");
    }

    private Task List(HttpContext ctx)
    {
        IQueryCollection q = ctx.Request.Query;
        Func<DriveStubFile, bool> match;
        try
        {
            match = DriveQuery.Parse(q["q"].ToString());
        }
        catch (FormatException e)
        {
            return Error(ctx, 400, "Invalid Value: " + e.Message);
        }

        IEnumerable<DriveStubFile> found;
        lock (_gate) found = _files.Values.Where(match).ToList();
        IOrderedEnumerable<DriveStubFile>? ordered = null;
        foreach (string part in q["orderBy"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] words = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            bool desc = words.Length == 2 && words[1] == "desc";
            // Only createdTime, modifiedTime and name are taken, each with an optional desc.
            // Drive's other keys, such as folder or recency, give 400 here. modifiedTime sorts by
            // creation time, the only time a file here carries.
            Func<DriveStubFile, IComparable> key = words[0] switch
            {
                "createdTime" or "modifiedTime" => f => f.CreatedTime,
                "name" => f => f.Name,
                _ => null!,
            };
            if (key is null || words.Length > 2 || (words.Length == 2 && !desc)) return Error(ctx, 400, "Invalid orderBy: " + part);
            ordered = ordered is null
                ? (desc ? found.OrderByDescending(key) : found.OrderBy(key))
                : (desc ? ordered.ThenByDescending(key) : ordered.ThenBy(key));
        }
        List<DriveStubFile> all = (ordered ?? found).ToList();

        int size = q.ContainsKey("pageSize") ? int.TryParse(q["pageSize"], out int s) ? s : -1 : 100;
        int from = q.ContainsKey("pageToken") ? int.TryParse(q["pageToken"], out int t) ? t : -1 : 0;
        if (size is < 1 or > 1000 || from < 0) return Error(ctx, 400, "Invalid pageSize or pageToken.");
        var page = new Dictionary<string, object?>
        {
            ["kind"] = "drive#fileList",
            ["incompleteSearch"] = false,
            ["files"] = all.Skip(from).Take(size).Select(Resource).ToList(),
        };
        if (from + size < all.Count) page["nextPageToken"] = (from + size).ToString();
        return Json(ctx, 200, Select(page, Fields(ctx) ?? "nextPageToken,kind,incompleteSearch,files(kind,id,name,mimeType)"));
    }

    private Task Get(HttpContext ctx, string id)
    {
        DriveStubFile? file;
        lock (_gate) file = _files.GetValueOrDefault(id);
        if (file is null) return Error(ctx, 404, $"File not found: {id}.");
        if (ctx.Request.Query["alt"] != "media") return Json(ctx, 200, Select(Resource(file), Fields(ctx) ?? "kind,id,name,mimeType"));
        if (file.Content is null) return Error(ctx, 403, "Only files with binary content can be downloaded.");
        ctx.Response.ContentType = file.MimeType;
        ctx.Response.ContentLength = file.Content.Length;
        return ctx.Response.Body.WriteAsync(file.Content).AsTask();
    }

    private Task Delete(HttpContext ctx, string id)
    {
        lock (_gate)
        {
            // Only direct children go with a folder, so files in nested folders stay. Drive's
            // delete also removes every descendant the user owns.
            if (!_files.Remove(id)) return Error(ctx, 404, $"File not found: {id}.");
            // Deleting a folder deletes what is in it.
            foreach (string child in _files.Values.Where(f => f.Parents.Contains(id)).Select(f => f.Id).ToList()) _files.Remove(child);
        }
        ctx.Response.StatusCode = 204;
        return Task.CompletedTask;
    }

    /// <summary>A file without content: the client makes its folder this way.</summary>
    private async Task CreateAsync(HttpContext ctx)
    {
        DriveStubFile? meta = await MetadataAsync(ctx);
        if (meta is null) return;
        lock (_gate) _files[meta.Id] = meta;
        await Json(ctx, 200, Select(Resource(meta), Fields(ctx) ?? "kind,id,name,mimeType"));
    }

    private async Task OpenSessionAsync(HttpContext ctx)
    {
        // Drive also takes uploadType media and multipart on this address; here they get 400.
        if (ctx.Request.Query["uploadType"] != "resumable")
        {
            await Error(ctx, 400, "Only resumable uploads are taken here.");
            return;
        }
        // Drive lets X-Upload-Content-Length be left out, but this stub needs it because every
        // Content-Range is checked against the session's total.
        if (!long.TryParse(ctx.Request.Headers["X-Upload-Content-Length"], out long total) || total < 0)
        {
            await Error(ctx, 400, "X-Upload-Content-Length is required.");
            return;
        }
        DriveStubFile? meta = await MetadataAsync(ctx, ctx.Request.Headers["X-Upload-Content-Type"].FirstOrDefault());
        if (meta is null) return;
        string id = NewToken();
        lock (_gate) _sessions[id] = new Session(meta, total, Fields(ctx) ?? "kind,id,name,mimeType");
        ctx.Response.Headers.Location = $"{BaseUrl}/upload/drive/v3/files?uploadType=resumable&upload_id={id}";
        ctx.Response.StatusCode = 200;
    }

    /// <summary>One chunk of a session ("bytes a-b/total"), or a probe ("bytes */total"); the session address is the only key.</summary>
    private async Task PutChunkAsync(HttpContext ctx)
    {
        Session? session;
        lock (_gate) session = _sessions.GetValueOrDefault(ctx.Request.Query["upload_id"].ToString());
        if (session is null)
        {
            await Error(ctx, 404, "No such upload session.");
            return;
        }

        string range = ctx.Request.Headers.ContentRange.ToString();
        string[] parts = range.StartsWith("bytes ", StringComparison.Ordinal) ? range[6..].Split('/') : [];
        // A total of "*" in Content-Range is refused here, though Drive takes it while the full
        // length is not yet known.
        if (parts.Length != 2 || parts[1] != session.Total.ToString())
        {
            await Error(ctx, 400, "Content-Range does not match the session.");
            return;
        }
        using var body = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(body);

        DriveStubFile? done;
        lock (session)
        {
            if (parts[0] != "*" && session.Done is null)
            {
                string[] span = parts[0].Split('-');
                if (span.Length != 2 || !long.TryParse(span[0], out long first) || !long.TryParse(span[1], out long last)
                    || last < first || body.Length != last - first + 1
                    || (last + 1 < session.Total && body.Length % (256 * 1024) != 0) || last >= session.Total)
                {
                    ctx.Response.StatusCode = 400;
                    return;
                }
                // A chunk that does not start where the session stands is not taken; the 308 says where that is.
                if (first == session.Bytes.Length)
                {
                    body.Position = 0;
                    body.CopyTo(session.Bytes);
                }
                if (session.Bytes.Length == session.Total)
                {
                    session.Done = session.Meta with { CreatedTime = DateTimeOffset.UtcNow, Content = session.Bytes.ToArray() };
                    lock (_gate) _files[session.Done.Id] = session.Done;
                    Uploads.Add(session.Done);
                }
            }
            done = session.Done;
            if (done is null)
            {
                ctx.Response.StatusCode = 308;
                if (session.Bytes.Length > 0) ctx.Response.Headers["Range"] = $"bytes=0-{session.Bytes.Length - 1}";
                return;
            }
        }
        await Json(ctx, 200, Select(Resource(done), session.Fields));
    }

    /// <summary>The JSON body of a create: name, mimeType, parents (folders it holds), appProperties.</summary>
    private async Task<DriveStubFile?> MetadataAsync(HttpContext ctx, string? uploadType = null)
    {
        try
        {
            using JsonDocument doc = await JsonDocument.ParseAsync(ctx.Request.Body);
            JsonElement m = doc.RootElement;
            string? S(string name) => m.TryGetProperty(name, out JsonElement v) ? v.GetString() : null;
            var parents = m.TryGetProperty("parents", out JsonElement p) ? p.EnumerateArray().Select(e => e.GetString()!).ToList() : [];
            var appProperties = m.TryGetProperty("appProperties", out JsonElement a)
                ? a.EnumerateObject().ToDictionary(x => x.Name, x => x.Value.GetString() ?? "") : [];
            string? missing;
            lock (_gate) missing = parents.FirstOrDefault(id => _files.GetValueOrDefault(id)?.MimeType != DriveStubFile.FolderMime);
            if (missing is not null)
            {
                await Error(ctx, 404, $"File not found: {missing}.");
                return null;
            }
            return new DriveStubFile(NewToken(), S("name") ?? "Untitled", S("mimeType") ?? uploadType ?? "application/octet-stream",
                parents, appProperties, DateTimeOffset.UtcNow, null);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            await Error(ctx, 400, "Invalid JSON payload received.");
            return null;
        }
    }

    private static Dictionary<string, object?> Resource(DriveStubFile f)
    {
        var r = new Dictionary<string, object?>
        {
            ["kind"] = "drive#file",
            ["id"] = f.Id,
            ["name"] = f.Name,
            ["mimeType"] = f.MimeType,
            ["parents"] = f.Parents,
            ["createdTime"] = f.CreatedTime.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
            ["trashed"] = false,
        };
        if (f.AppProperties.Count > 0) r["appProperties"] = f.AppProperties;
        if (f.Content is not null)
        {
            r["size"] = f.Content.Length.ToString();
            r["md5Checksum"] = f.Md5;
        }
        return r;
    }

    private static string? Fields(HttpContext ctx) => ctx.Request.Query["fields"].FirstOrDefault();

    /// <summary>Only the members a `fields` selector names, e.g. "nextPageToken,files(id,name)".</summary>
    private static Dictionary<string, object?> Select(Dictionary<string, object?> from, string fields)
    {
        // A selector of "*" gives an empty object here, since no member is named "*". Slash paths
        // such as "files/id" match nothing either. Drive answers "*" with every field and reads
        // slashes as nesting.
        var result = new Dictionary<string, object?>();
        int depth = 0, start = 0;
        for (int i = 0; i <= fields.Length; i++)
        {
            if (i < fields.Length && fields[i] == '(') depth++;
            if (i < fields.Length && fields[i] == ')') depth--;
            if (i < fields.Length && (fields[i] != ',' || depth > 0)) continue;
            string item = fields[start..i].Trim();
            start = i + 1;
            int open = item.IndexOf('(');
            string name = open < 0 ? item : item[..open];
            if (!from.TryGetValue(name, out object? value) || value is null) continue;
            string? inner = open < 0 ? null : item[(open + 1)..^1];
            result[name] = (inner, value) switch
            {
                (null, _) => value,
                (_, Dictionary<string, object?> one) => Select(one, inner),
                (_, List<Dictionary<string, object?>> many) => many.Select(d => Select(d, inner)).ToList(),
                _ => value,
            };
        }
        return result;
    }

    private static Task Json(HttpContext ctx, int status, object body)
    {
        ctx.Response.StatusCode = status;
        return ctx.Response.WriteAsJsonAsync(body);
    }

    private static Task Error(HttpContext ctx, int status, string message)
        => Json(ctx, status, new { error = new { code = status, message, errors = new[] { new { message, domain = "global" } } } });

    private static Task Page(HttpContext ctx, int status, string text)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "text/plain; charset=utf-8";
        return ctx.Response.WriteAsync(text);
    }

    /// <summary>
    /// The part of Drive's search language the client writes: terms joined by "and", each one of
    /// name/mimeType = or != 'text', trashed = true|false, 'id' in parents, and
    /// appProperties has { key='k' and value='v' }.
    /// </summary>
    private static class DriveQuery
    {
        public static Func<DriveStubFile, bool> Parse(string q)
        {
            List<string> t = Tokens(q);
            int i = 0;
            string Next() => i < t.Count ? t[i++] : throw new FormatException("the query ends too soon");
            void Expect(string word) { if (Next() != word) throw new FormatException($"expected {word}"); }
            static string Text(string token) => token.StartsWith('\'') ? token[1..] : throw new FormatException("expected a quoted value");

            var terms = new List<Func<DriveStubFile, bool>>();
            if (t.Count == 0) return _ => true;
            while (true)
            {
                string first = Next();
                if (first.StartsWith('\''))
                {
                    string parent = first[1..];
                    Expect("in");
                    Expect("parents");
                    terms.Add(f => f.Parents.Contains(parent));
                }
                else if (first is "appProperties")
                {
                    Expect("has"); Expect("{"); Expect("key"); Expect("=");
                    string key = Text(Next());
                    Expect("and"); Expect("value"); Expect("=");
                    string value = Text(Next());
                    Expect("}");
                    terms.Add(f => f.AppProperties.TryGetValue(key, out string? v) && v == value);
                }
                else if (first is "name" or "mimeType" or "trashed")
                {
                    string op = Next();
                    if (op is not ("=" or "!=")) throw new FormatException($"unknown operator {op}");
                    string operand = Next();
                    if (first == "trashed" ? operand is not ("true" or "false") : !operand.StartsWith('\''))
                        throw new FormatException($"{first} cannot take {operand}");
                    // Nothing here is ever in the bin.
                    Func<DriveStubFile, bool> eq = first switch
                    {
                        "name" => f => f.Name == operand[1..],
                        "mimeType" => f => f.MimeType == operand[1..],
                        _ => _ => operand == "false",
                    };
                    terms.Add(op == "=" ? eq : f => !eq(f));
                }
                else
                {
                    throw new FormatException($"unknown term {first}");
                }
                if (i == t.Count) break;
                Expect("and");
            }
            return f => terms.All(term => term(f));
        }

        /// <summary>Words, = != { }, and quoted values (kept as ' + the unescaped text).</summary>
        private static List<string> Tokens(string q)
        {
            var tokens = new List<string>();
            for (int i = 0; i < q.Length;)
            {
                char c = q[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '\'')
                {
                    var text = new StringBuilder("'");
                    for (i++; ; i++)
                    {
                        if (i >= q.Length) throw new FormatException("an unclosed quote");
                        if (q[i] == '\\' && i + 1 < q.Length) { text.Append(q[++i]); continue; }
                        if (q[i] == '\'') { i++; break; }
                        text.Append(q[i]);
                    }
                    tokens.Add(text.ToString());
                }
                else if (c is '{' or '}' or '=') { tokens.Add(c.ToString()); i++; }
                else if (c == '!' && i + 1 < q.Length && q[i + 1] == '=') { tokens.Add("!="); i += 2; }
                else
                {
                    int start = i;
                    while (i < q.Length && (char.IsLetterOrDigit(q[i]) || q[i] is '_' or '.')) i++;
                    if (i == start) throw new FormatException($"unexpected {c}");
                    tokens.Add(q[start..i]);
                }
            }
            return tokens;
        }
    }
}
