/*
 * Sends each conversion event as a JSON POST to the configured https forwarder address, signing
 * the exact body bytes with HMAC-SHA256 under the shared secret so the receiver can check them.
 * The settings are read once in the constructor. IsConfigured gates SendAsync. Failures of the
 * HTTP send other than cancellation come back as an (ok, detail) pair; cancellation propagates to
 * the caller.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BusinessPlatform.Application.Marketing;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Forwards every conversion event, as JSON, to the https address an operator set in the tracking
/// settings. Each body is signed with the shared secret (HMAC-SHA256, hex, in
/// <c>X-Cytanex-Signature: sha256=…</c>) so the receiver can verify the event came from us.
/// </summary>
public sealed class ServerForwarderClient : IConversionDestination
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly IHttpClientFactory _http;
    private readonly TrackingSettings _settings;
    private readonly ILogger<ServerForwarderClient> _log;

    public ServerForwarderClient(IHttpClientFactory http, ITrackingSettings settings, ILogger<ServerForwarderClient> log)
    {
        _http = http;
        // Effective is read once here, and IsConfigured and SendAsync use this object rather than
        // asking the settings again.
        _settings = settings.Effective;
        _log = log;
    }

    public string Name => "Forwarder";

    /// <summary>
    /// All three must hold: the forwarder is enabled, the URL is absolute https (an http or
    /// relative address counts as unconfigured), and the secret is not blank; the last check is why
    /// SendAsync can apply ! to ForwarderSecret.
    /// </summary>
    public bool IsConfigured =>
        _settings.ForwarderEnabled
        && Uri.TryCreate(_settings.ForwarderUrl, UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps
        && !string.IsNullOrWhiteSpace(_settings.ForwarderSecret);

    public async Task<(bool ok, string detail)> SendAsync(ConversionEvent conversion, CancellationToken ct)
    {
        if (!IsConfigured) return (false, "The forwarder is not configured.");

        // Serialized once to bytes, so the signature covers exactly the bytes that are sent;
        // serializing again for the request could produce different bytes.
        var body = JsonSerializer.SerializeToUtf8Bytes(conversion, Json);
        // The key is the secret's UTF-8 bytes and the 32-byte hash becomes 64 lower-case hex
        // characters.
        var signature = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(_settings.ForwarderSecret!), body));
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _settings.ForwarderUrl)
            {
                Content = new ByteArrayContent(body) { Headers = { ContentType = new("application/json") } },
            };
            request.Headers.Add("X-Cytanex-Signature", "sha256=" + signature);
            using var res = await _http.CreateClient(nameof(ServerForwarderClient)).SendAsync(request, ct);
            // Any non-success status is reported with its code, e.g. (false, "HTTP 500"); the
            // response body is not read.
            return res.IsSuccessStatusCode ? (true, "") : (false, $"HTTP {(int)res.StatusCode}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Forwarding {Event} failed.", conversion.EventName);
            // Only the exception's type name goes back as detail; the full exception goes to the
            // log.
            return (false, ex.GetType().Name);
        }
    }
}
