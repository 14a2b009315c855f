// Stand-in for the SMTP submission server that BusinessPlatform.Email's SmtpEmailSender (MailKit) sends through
// (settings Email:Host, Email:Port, Email:UseSsl, Email:User, Email:Password). It speaks SMTP on
// 127.0.0.1 with STARTTLS (or implicit TLS when made with implicitTls), using the throwaway CA of
// StubCertificates; with a user set it requires AUTH PLAIN/LOGIN with that user and password.
// Every accepted message is kept in Messages.
using System.Buffers;
using System.Net;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Mail;
using SmtpServer.Net;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace BusinessPlatform.Stubs;

/// <summary>A message the SMTP stand-in accepted: the envelope, the signed-in user, and the parsed message.</summary>
public sealed record SmtpStubMessage(string? User, string MailFrom, IReadOnlyList<string> Recipients, MimeMessage Mime)
{
    public string Subject => Mime.Subject ?? "";
    public string? From => Mime.From.Mailboxes.FirstOrDefault()?.Address;
    public string? TextBody => Mime.TextBody;
    public string? HtmlBody => Mime.HtmlBody;
}

public sealed class SmtpStub : IDisposable
{
    private readonly string? _user;
    private readonly string? _password;
    private readonly bool _implicitTls;
    private readonly int _requestedPort;
    private global::SmtpServer.SmtpServer? _server;
    private readonly CancellationTokenSource _stop = new();

    /// <param name="user">When set, MAIL needs AUTH with this user and <paramref name="password"/> (after STARTTLS).</param>
    /// <param name="implicitTls">TLS from the first byte (Email:UseSsl=true) instead of STARTTLS.</param>
    /// <param name="port">0 takes a free port.</param>
    public SmtpStub(string? user = null, string? password = null, bool implicitTls = false, int port = 0)
    {
        (_user, _password, _implicitTls, _requestedPort) = (user, password, implicitTls, port);
    }

    public string Host => "127.0.0.1";
    public int Port { get; private set; }
    public Received<SmtpStubMessage> Messages { get; } = new();

    /// <summary>The Email settings that point BusinessPlatform.Email at this stand-in (as configuration keys).</summary>
    public IReadOnlyDictionary<string, string?> Settings => new Dictionary<string, string?>
    {
        ["Email:Host"] = Host,
        ["Email:Port"] = Port.ToString(),
        ["Email:UseSsl"] = _implicitTls ? "true" : "false",
        ["Email:User"] = _user ?? "",
        ["Email:Password"] = _password ?? "",
    };

    public SmtpStub Start()
    {
        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(e => e
                .Endpoint(new IPEndPoint(IPAddress.Loopback, _requestedPort))
                .IsSecure(_implicitTls)
                .Certificate(StubCertificates.Server)
                .AllowUnsecureAuthentication(false)
                .AuthenticationRequired(_user is not null))
            .Build();

        var started = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        var listeners = new EndpointListenerFactory();
        listeners.EndpointStarted += (_, e) => started.TrySetResult(((IPEndPoint)e.LocalEndPoint).Port);

        var services = new global::SmtpServer.ComponentModel.ServiceProvider();
        services.Add(listeners);
        services.Add(new Store(this));
        services.Add(new DelegatingUserAuthenticator((user, password) => user == _user && password == _password));

        _server = new global::SmtpServer.SmtpServer(options, services);
        Task running = _server.StartAsync(_stop.Token);
        if (Task.WhenAny(started.Task, running, Task.Delay(TimeSpan.FromSeconds(10))).GetAwaiter().GetResult() != started.Task)
        {
            running.GetAwaiter().GetResult();
            throw new TimeoutException("The SMTP stand-in did not start listening.");
        }
        Port = started.Task.Result;
        return this;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _server?.Shutdown();
        _stop.Dispose();
    }

    private sealed class Store(SmtpStub stub) : MessageStore
    {
        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            using var stream = new MemoryStream(buffer.ToArray());
            MimeMessage mime = await MimeMessage.LoadAsync(stream, cancellationToken);
            stub.Messages.Add(new SmtpStubMessage(
                context.Authentication.IsAuthenticated ? context.Authentication.User : null,
                Address(transaction.From),
                transaction.To.Select(Address).ToArray(),
                mime));
            return SmtpResponse.Ok;
        }

        private static string Address(IMailbox m) => m.User + (string.IsNullOrEmpty(m.Host) ? "" : "@" + m.Host);
    }
}
