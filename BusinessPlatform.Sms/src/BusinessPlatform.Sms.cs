/*
 * Sends SMS through the BulkSMS BD HTTP gateway and registers an SMS sender for dependency
 * injection. SendBatchAsync splits the messages into chunks of MaxRecipientsPerRequest. A chunk
 * goes to the one-to-many endpoint when all its bodies match and to the many-to-many endpoint
 * otherwise. PostAsync turns the HTTP status and the parsed gateway code into an SmsSendResult,
 * and codes in ConfigurationFaultCodes mark the result as a configuration fault.
 * AddBusinessPlatformSms binds SmsOptions and chooses BulkSmsBdSender or NullSmsSender from the
 * options read at registration time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Sms;

public readonly record struct SmsMessage(string To, string Body);

/// <summary>
/// Outcome of one send. ErrorCode holds either an HTTP status or a gateway response code as text,
/// and IsConfigurationFault is set only by Fail callers that pass configuration: true.
/// </summary>
public readonly record struct SmsSendResult(
    bool Success,
    string? MessageId,
    string? Error,
    string? ErrorCode = null,
    bool IsConfigurationFault = false)
{
    public static SmsSendResult Ok(string? messageId) => new(true, messageId, null);

    /// <summary>
    /// Failures never carry a message id, so MessageId is null on every failed result.
    /// </summary>
    public static SmsSendResult Fail(string error, string? code = null, bool configuration = false)
        => new(false, null, error, code, configuration);
}

public sealed class BulkSmsBdSender : ISmsSender
{
    /// <summary>
    /// The gateway's success code. Any other parsed code, or no code at all, makes the send a
    /// failure.
    /// </summary>
    private const int AcceptedCode = 202;

    private readonly HttpClient _http;
    private readonly SmsOptions _options;
    private readonly ILogger<BulkSmsBdSender> _log;

    public BulkSmsBdSender(HttpClient http, IOptions<SmsOptions> options, ILogger<BulkSmsBdSender> log)
    {
        _http = http;
        _options = options.Value;
        _log = log;
    }

    public bool IsConfigured => _options.IsConfigured;

    public string ProviderName => "BulkSMS BD";

    public string SenderId => _options.SenderId;

    /// <summary>
    /// Wraps the message in a one-item batch. A non-empty batch yields exactly one result per
    /// input, so index 0 always exists.
    /// </summary>
    public async Task<SmsSendResult> SendAsync(SmsMessage message, CancellationToken ct = default)
        => (await SendBatchAsync([message], ct))[0];

    /// <summary>
    /// Returns one result per input message, in input order. Every message in the same chunk gets
    /// the identical result, because the gateway answers once per request.
    /// </summary>
    public async Task<IReadOnlyList<SmsSendResult>> SendBatchAsync(IReadOnlyList<SmsMessage> messages, CancellationToken ct = default)
    {
        if (messages.Count == 0)
        {
            return [];
        }

        if (!IsConfigured)
        {
            // Without configuration, nothing is posted, and every message gets the same failure
            // flagged as a configuration fault.
            return Enumerable.Repeat(
                SmsSendResult.Fail("SMS gateway is not configured (API key / sender ID missing).", configuration: true),
                messages.Count).ToArray();
        }

        // In dry-run mode, each message is only logged with its recipient passed through
        // Msisdn.Mask. Each one succeeds with a fresh DRYRUN-prefixed id.
        if (_options.DryRun)
        {
            foreach (var unused in messages)
            {
                _log.LogInformation("[SMS dry-run] -> {To}: {Body}", Msisdn.Mask(unused.To), unused.Body);
            }

            return messages.Select(_ => SmsSendResult.Ok($"DRYRUN-{Guid.NewGuid():N}")).ToArray();
        }

        var results = new SmsSendResult[messages.Count];
        // Clamped to at least 1 so that a zero or negative setting cannot stall the loop. For
        // example, 5 messages with a limit of 2 give chunks of 2, 2 and 1.
        var chunkSize = Math.Max(1, _options.MaxRecipientsPerRequest);
        var offset = 0;

        while (offset < messages.Count)
        {
            var chunk = messages.Skip(offset).Take(chunkSize).ToArray();
            // The comparison is ordinal, so bodies that differ only by case or Unicode
            // normalisation use the many-to-many endpoint.
            var allSameBody = chunk.All(m => string.Equals(m.Body, chunk[0].Body, StringComparison.Ordinal));

            var outcome = allSameBody
                ? await PostOneToManyAsync(chunk, ct)
                : await PostManyToManyAsync(chunk, ct);

            for (var i = 0; i < chunk.Length; i++)
            {
                // Copies the chunk's single outcome into the chunk's slots, so a failed request
                // marks all of its recipients as failed.
                results[offset + i] = outcome;
            }

            // This can overshoot Count on the last chunk, which ends the loop. Take has already
            // limited that chunk to the remaining messages.
            offset += chunkSize;
        }

        return results;
    }

    // https://bulksmsbd.net/doc-api-sms-one-to-many.php
    // Every recipient receives the same Message on a single request.
    private Task<SmsSendResult> PostOneToManyAsync(IReadOnlyList<SmsMessage> chunk, CancellationToken ct)
    {
        // The callers guarantee the chunk is non-empty, so chunk[0] exists. Recipients are
        // comma-joined into one number field.
        var form = new Dictionary<string, string>
        {
            ["api_key"] = _options.ApiKey,
            ["senderid"] = _options.SenderId,
            ["number"] = string.Join(',', chunk.Select(m => m.To)),
            ["message"] = chunk[0].Body,
        };

        return PostAsync("/api/smsapi", form, chunk.Count, ct);
    }

    // https://bulksmsbd.net/doc-api-sms-many-to-many.php
    private Task<SmsSendResult> PostManyToManyAsync(IReadOnlyList<SmsMessage> chunk, CancellationToken ct)
    {
        // Each message becomes a { to, message } object, and the array is sent as a JSON string
        // inside the form field.
        var payload = chunk.Select(m => new { to = m.To, message = m.Body }).ToArray();

        var form = new Dictionary<string, string>
        {
            ["api_key"] = _options.ApiKey,
            ["senderid"] = _options.SenderId,
            ["messages"] = JsonSerializer.Serialize(payload),
        };

        return PostAsync("/api/smsapimany", form, chunk.Count, ct);
    }

    private async Task<SmsSendResult> PostAsync(string path, Dictionary<string, string> form, int recipients, CancellationToken ct)
    {
        // Trimming the trailing slash keeps a BaseUrl ending in "/" from producing a double slash
        // before the path.
        var url = _options.BaseUrl.TrimEnd('/') + path;

        try
        {
            using var content = new FormUrlEncodedContent(form!);
            using var response = await _http.PostAsync(url, content, ct);
            var raw = await response.Content.ReadAsStringAsync(ct);

            // A non-2xx status fails with the numeric status as ErrorCode, and it is never treated
            // as a configuration fault.
            if (!response.IsSuccessStatusCode)
            {
                _log.LogError("BulkSMS BD {Path} returned HTTP {Status} for {Count} recipient(s): {Body}",
                    path, (int)response.StatusCode, recipients, Truncate(raw));

                return SmsSendResult.Fail(
                    $"SMS gateway returned HTTP {(int)response.StatusCode}.",
                    ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture));
            }

            var (code, messageId, rejection) = ParseResponse(raw);

            if (code == AcceptedCode)
            {
                _log.LogInformation("BulkSMS BD accepted {Count} message(s) via {Path} (id {MessageId}).",
                    recipients, path, messageId ?? "-");
                return SmsSendResult.Ok(messageId);
            }

            // A known code uses the fixed table text. An unknown or missing code falls back to the
            // gateway's own message, then to a generic sentence.
            var meaning = code is { } c && CodeMeanings.TryGetValue(c, out var known)
                ? known
                : rejection ?? "The SMS gateway rejected the request.";

            // Only codes in ConfigurationFaultCodes set the flag. For example, 1005 is an internal
            // gateway error, so it logs a warning and stays retryable.
            var configuration = code is { } cfg && ConfigurationFaultCodes.Contains(cfg);

            if (configuration)
            {
                _log.LogError("BulkSMS BD refused {Count} message(s): [{Code}] {Meaning}", recipients, code, meaning);
            }
            else
            {
                _log.LogWarning("BulkSMS BD refused {Count} message(s): [{Code}] {Meaning}", recipients, code, meaning);
            }

            return SmsSendResult.Fail(meaning, code?.ToString(CultureInfo.InvariantCulture), configuration);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Rethrows only when the caller's token was cancelled. An HttpClient timeout raises a
            // cancellation with that token untouched, so it falls through and is reported as a
            // failure.
            throw;
        }
        catch (Exception exception)
        {
            _log.LogError(exception, "BulkSMS BD {Path} failed for {Count} recipient(s).", path, recipients);
            // Network errors, timeouts and other exceptions become a plain failure without a code
            // or configuration flag.
            return SmsSendResult.Fail("Could not reach the SMS gateway. Please try again.");
        }
    }

    /// <summary>
    /// Returns null when unconfigured, on a non-2xx status, on an empty body, or when no balance
    /// can be read. Exceptions other than caller cancellation are logged and also give null.
    /// </summary>
    public async Task<decimal?> GetProviderBalanceAsync(CancellationToken ct = default)
    {
        if (!IsConfigured)
        {
            return null;
        }

        // The API key is escaped because it travels in the query string.
        var url = _options.BaseUrl.TrimEnd('/') + "/api/getBalanceApi?api_key="
            + Uri.EscapeDataString(_options.ApiKey);

        try
        {
            using var response = await _http.GetAsync(url, ct);

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var raw = await response.Content.ReadAsStringAsync(ct);

            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            // A JSON object must carry "balance" as a number or a numeric string. Otherwise the
            // result is null, and the bare-number fallback is not tried.
            if (TryReadJson(raw, out var json))
            {
                if (json.TryGetProperty("balance", out var balance))
                {
                    if (balance.ValueKind == JsonValueKind.Number && balance.TryGetDecimal(out var asNumber))
                    {
                        return asNumber;
                    }

                    if (balance.ValueKind == JsonValueKind.String
                        && decimal.TryParse(balance.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var asText))
                    {
                        return asText;
                    }
                }

                return null;
            }

            // A non-JSON body is read as a bare invariant-culture number, so " 12.50 " yields
            // 12.50.
            return decimal.TryParse(raw.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var bare) ? bare : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            _log.LogWarning(exception, "Could not read the BulkSMS BD account balance.");
            return null;
        }
    }

    /// <returns>The gateway's response code, the provider message id and any error text.</returns>
    internal static (int? Code, string? MessageId, string? Rejection) ParseResponse(string raw)
    {
        // An empty body gives no code, so PostAsync reports its text as the failure meaning.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return (null, null, "The SMS gateway returned an empty response.");
        }

        if (TryReadJson(raw, out var json))
        {
            int? code = null;

            // response_code is accepted either as a JSON number or as a numeric string, so 202 and
            // "202" both count as success.
            if (json.TryGetProperty("response_code", out var rawCode))
            {
                if (rawCode.ValueKind == JsonValueKind.Number && rawCode.TryGetInt32(out var asNumber))
                {
                    code = asNumber;
                }
                else if (rawCode.ValueKind == JsonValueKind.String && int.TryParse(rawCode.GetString(), out var asText))
                {
                    code = asText;
                }
            }

            string? messageId = null;

            if (json.TryGetProperty("message_id", out var rawId))
            {
                // A numeric id keeps its exact JSON text instead of being converted.
                messageId = rawId.ValueKind == JsonValueKind.Number ? rawId.GetRawText() : rawId.GetString();
            }

            // error_message takes precedence over success_message. Blank text is reported as null
            // so that PostAsync's generic fallback applies.
            var rejection = At(json, "error_message") ?? At(json, "success_message");
            return (code, messageId, string.IsNullOrWhiteSpace(rejection) ? null : rejection);
        }

        var text = raw.Trim();

        // A plain-text body such as "1007" is read as the response code. Any other text becomes
        // the rejection message, truncated.
        if (int.TryParse(text, out var bare))
        {
            return (bare, null, null);
        }

        return (null, null, Truncate(text));
    }

    private static bool TryReadJson(string raw, out JsonElement root)
    {
        // Only bodies starting with "{" after leading whitespace are parsed, so JSON arrays and
        // plain text are rejected without an exception.
        var trimmed = raw.TrimStart();

        if (trimmed.Length == 0 || trimmed[0] != '{')
        {
            root = default;
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(raw);
            // The element is cloned because the JsonDocument is disposed when this method returns.
            root = document.RootElement.Clone();
            return true;
        }
        catch (JsonException)
        {
            root = default;
            return false;
        }
    }

    /// <summary>
    /// Caps logged and returned gateway text at 300 characters plus an ellipsis.
    /// </summary>
    private static string Truncate(string value) => value.Length <= 300 ? value : value[..300] + "…";

    // Documented response codes (doc.bulksmsbd.net).
    private static readonly Dictionary<int, string> CodeMeanings = new()
    {
        [202] = "SMS submitted successfully.",
        [1002] = "Sender ID is not correct, or has been disabled by the provider.",
        [1003] = "The gateway rejected the request as incomplete — contact the provider.",
        [1005] = "The gateway reported an internal error. Try again shortly.",
        [1006] = "The provider account has no balance validity.",
        [1007] = "The provider account is out of balance — top it up to keep sending.",
        [1011] = "The gateway did not recognise the user id for this API key.",
        [1012] = "A masked sender ID may only send Bangla text on this account.",
        [1013] = "No gateway is attached to this sender ID for this API key.",
        [1014] = "The sender type is not configured for this sender ID.",
        [1015] = "No valid gateway was found for this sender ID.",
        [1016] = "No active price is configured for this sender ID.",
        [1017] = "No price information is configured for this sender ID.",
        [1018] = "The provider account owning this sender ID is disabled.",
        [1019] = "The price for this sender type is disabled on the provider account.",
        [1020] = "The parent of this provider account was not found.",
        [1021] = "The parent account has no active price for this sender type.",
    };

    // Codes that mean the deployment configuration is wrong, not a glitch in one request.
    private static readonly HashSet<int> ConfigurationFaultCodes =
    [
        1002, 1003, 1006, 1007, 1011, 1012, 1013, 1014, 1015, 1016, 1017, 1018, 1019, 1020, 1021,
    ];

    /// <summary>
    /// Returns the property only when it is a JSON string. Numbers, objects and absent properties
    /// all give null.
    /// </summary>
    internal static string? At(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}

public static class DependencyInjection
{
    /// <summary>
    /// Binds SmsOptions from the named section and registers ISmsSender. The sender type is chosen
    /// once, from the values present at registration.
    /// </summary>
    public static IServiceCollection AddBusinessPlatformSms(
        this IServiceCollection services,
        IConfiguration config,
        string sectionName = "Sms")
    {
        services.Configure<SmsOptions>(config.GetSection(sectionName));

        // A missing section falls back to default options, so the null sender is chosen.
        var options = config.GetSection(sectionName).Get<SmsOptions>() ?? new SmsOptions();
        // An absent/blank provider keeps the BulkSMS BD default.
        var provider = (options.Provider ?? string.Empty).Trim();
        // The provider match ignores case, so "BulkSmsBd" and " bulksmsbd " both select this
        // gateway.
        var vendorIsConfigured = provider.Length == 0
            || provider.Equals("bulksmsbd", StringComparison.OrdinalIgnoreCase);

        if (options.IsConfigured && vendorIsConfigured)
        {
            services.AddHttpClient<ISmsSender, BulkSmsBdSender>(http =>
            {
                // TimeoutSeconds is clamped to 3–60 seconds, so 0 becomes 3 and 120 becomes 60.
                http.Timeout = TimeSpan.FromSeconds(Math.Clamp(options.TimeoutSeconds, 3, 60));
            })
            .SetHandlerLifetime(TimeSpan.FromMinutes(5));
        }
        else
        {
            // Any other provider, or incomplete options, registers NullSmsSender as a singleton.
            services.AddSingleton<ISmsSender, NullSmsSender>();
        }
        return services;
    }
}
