// Stand-in for the BulkSMS BD HTTP gateway that BusinessPlatform.Sms's BulkSmsBdSender calls (settings
// Sms:BaseUrl, Sms:ApiKey, Sms:SenderId): POST/GET /api/smsapi (api_key, senderid, number as a
// comma-separated list, message), /api/smsapimany (api_key, senderid, messages = JSON [{to, message}])
// and GET /api/getBalanceApi?api_key=. It checks the key and sender id, validates the numbers,
// charges PricePerSegment per SMS segment from Balance, keeps what it accepted, and answers with
// the gateway's JSON: response_code 202 and a message_id, or the gateway's error codes.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BusinessPlatform.Stubs;

/// <summary>An SMS the gateway stand-in accepted; <see cref="Segments"/> is what it was charged for.</summary>
public sealed record SmsStubMessage(long MessageId, string SenderId, string To, string Message, int Segments);

public sealed class SmsGatewayStub(string apiKey, string senderId, decimal balance = 100m, int port = 0) : IDisposable
{
    private readonly object _gate = new();
    private long _nextId = 100000;
    private WebApplication? _app;

    public int Port { get; private set; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";
    public string ApiKey => apiKey;
    public string SenderId => senderId;

    /// <summary>What is left on the account; each accepted segment costs <see cref="PricePerSegment"/>.</summary>
    public decimal Balance
    {
        get { lock (_gate) return balance; }
        set { lock (_gate) balance = value; }
    }

    public decimal PricePerSegment { get; set; } = 1m;

    public Received<SmsStubMessage> Messages { get; } = new();

    /// <summary>The Sms settings that point BusinessPlatform.Sms at this stand-in (as configuration keys).</summary>
    public IReadOnlyDictionary<string, string?> Settings => new Dictionary<string, string?>
    {
        ["Sms:Provider"] = "bulksmsbd",
        ["Sms:BaseUrl"] = BaseUrl,
        ["Sms:ApiKey"] = apiKey,
        ["Sms:SenderId"] = senderId,
        ["Sms:DryRun"] = "false",
    };

    public SmsGatewayStub Start()
    {
        (_app, Port) = StubWeb.Start(port, https: false, app =>
        {
            app.Map("/api/smsapi", ctx => Answer(ctx, OneToMany));
            app.Map("/api/smsapimany", ctx => Answer(ctx, ManyToMany));
            app.Map("/api/getBalanceApi", ctx => Answer(ctx, form =>
                form("api_key") == apiKey ? new { balance = Balance } : Error(1011, "User Id Not found")));
        });
        return this;
    }

    public void Dispose() => _app?.DisposeAsync().AsTask().GetAwaiter().GetResult();

    private static async Task Answer(HttpContext ctx, Func<Func<string, string?>, object> handle)
    {
        IFormCollection? form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
        string? Field(string name) => form?[name].FirstOrDefault() ?? ctx.Request.Query[name].FirstOrDefault();
        await ctx.Response.WriteAsJsonAsync(handle(Field));
    }

    private object OneToMany(Func<string, string?> form)
    {
        string? message = form("message");
        string[] numbers = (form("number") ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (string.IsNullOrEmpty(message) || numbers.Length == 0) return Error(1003, "Please Required all fields");
        return Submit(form, numbers.Select(n => (n, message)).ToArray());
    }

    private object ManyToMany(Func<string, string?> form)
    {
        (string, string)[] items;
        try
        {
            items = JsonSerializer.Deserialize<JsonElement[]>(form("messages") ?? "")!
                .Select(e => (e.GetProperty("to").GetString() ?? "", e.GetProperty("message").GetString() ?? ""))
                .ToArray();
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or ArgumentNullException)
        {
            return Error(1003, "Please Required all fields");
        }
        if (items.Length == 0 || items.Any(i => i.Item2.Length == 0)) return Error(1003, "Please Required all fields");
        return Submit(form, items);
    }

    private object Submit(Func<string, string?> form, (string To, string Message)[] items)
    {
        if (form("api_key") != apiKey) return Error(1011, "User Id Not found");
        if (form("senderid") != senderId) return Error(1002, "Sender Id/Masking Not Found");
        if (items.Any(i => !ValidNumber(i.To))) return Error(1001, "Invalid Number");

        lock (_gate)
        {
            int segments = items.Sum(i => Segments(i.Message));
            if (segments * PricePerSegment > balance) return Error(1007, "Balance Insufficient");
            balance -= segments * PricePerSegment;
            long id = ++_nextId;
            foreach (var (to, message) in items)
                Messages.Add(new SmsStubMessage(id, senderId, to, message, Segments(message)));
            return new { response_code = 202, message_id = id, success_message = "SMS Submitted Successfully", error_message = "" };
        }
    }

    private static object Error(int code, string text)
        => new { response_code = code, success_message = "", error_message = text };

    /// <summary>A Bangladeshi mobile number, 8801XXXXXXXXX or 01XXXXXXXXX (operator digit 3-9).</summary>
    private static bool ValidNumber(string n)
    {
        string local = n.StartsWith("880", StringComparison.Ordinal) ? n[2..] : n;
        return local.Length == 11 && local.All(char.IsAsciiDigit) && local.StartsWith("01", StringComparison.Ordinal) && local[2] >= '3';
    }

    private const string Gsm7 = "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
    private const string Gsm7Extended = "\f^{}\\[~]|€";

    /// <summary>SMS segments: GSM-7 160 (153 per part when split), else UCS-2 70 (67).</summary>
    public static int Segments(string text)
    {
        bool gsm = text.All(c => Gsm7.Contains(c) || Gsm7Extended.Contains(c));
        int units = gsm ? text.Sum(c => Gsm7Extended.Contains(c) ? 2 : 1) : text.Length;
        int single = gsm ? 160 : 70, multi = gsm ? 153 : 67;
        return units <= single ? 1 : (units + multi - 1) / multi;
    }
}
